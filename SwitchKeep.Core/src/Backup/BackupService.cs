using System.Collections.Concurrent;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core.Backup;

/// <summary>Result of a single device backup.</summary>
public sealed class BackupOutcome
{
    public required DeviceConfig Device { get; init; }
    public BackupStatus Status { get; init; }
    public VersionInfo? Version { get; init; }          // saved version (on NoChange: the unchanged one)
    public VersionInfo? Previous { get; init; }         // the last version saved before this run
    public DiffResult? Diff { get; init; }              // which lines are new and which have fallen away (ConfigDiff)
    public string Message { get; set; } = "";
    public string HostKeySha256 { get; init; } = "";    // the device's SSH fingerprint as seen on this connection
}

/// <summary>
/// One complete check per device (<see cref="BackupAsync"/>): read the configuration, normalize, hash-compare
/// with the last version, and save only when something has actually changed. This is also what the unattended
/// agent calls directly, without the user interface.
/// </summary>
public sealed class BackupService
{
    private readonly ConfigStore _store;
    private readonly IChannelFactory _factory;
    private readonly Func<string, string?> _passwords;
    private readonly TimeProvider _time;
    /// <summary>
    /// The dictionary is static, so every BackupService in the process shares one lock per device
    /// id. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DeviceLocks = new();

    public BackupService(ConfigStore store, IChannelFactory factory, Func<string, string?> passwords, TimeProvider? time = null)
    {
        _store = store; _factory = factory; _passwords = passwords; _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The enable password is stored under the device id plus ":enable", so it never collides with
    /// the login password entry.
    /// </summary>
    public string EnableKey(DeviceConfig d) => d.Id + ":enable";

    /// <summary>
    /// One device to one new version: log in, read with the vendor driver, normalize, compare hash, save (if deviating).
    /// With <paramref name="keepHistory"/> false (free edition) exactly one version per device is kept; otherwise the retention policy applies.
    /// Two checks of the same device at the same time (for example a manual backup while the agent passes through) queue behind one another.
    /// </summary>
    public async Task<BackupOutcome> BackupAsync(DeviceConfig device, bool keepHistory, CancellationToken ct, RetentionPolicy? retention = null)
    {
        var gate = DeviceLocks.GetOrAdd(device.Id, _ => new SemaphoreSlim(1, 1));
        // The wait happens before the try. If it is cancelled, Release is not called, because the
        // gate was never taken.
        await gate.WaitAsync(ct);
        try { return await BackupCoreAsync(device, keepHistory, ct, retention ?? RetentionPolicy.All); }
        finally { gate.Release(); }
    }

    private async Task<BackupOutcome> BackupCoreAsync(DeviceConfig device, bool keepHistory, CancellationToken ct, RetentionPolicy retention)
    {
        // One timestamp serves the whole run, so the saved version, the attempt time and the
        // success time match.
        var now = _time.GetUtcNow().UtcDateTime;

        var status = _store.LoadStatus(device.Id);
        // This change is only in memory. It is persisted by SaveStatus, either on success or in
        // Fail.
        status.LastAttemptUtc = now;
        try
        {
            var password = _passwords(device.Id);
            if (string.IsNullOrEmpty(password))
                throw new DeviceException("No password is stored for this device, or the saved passwords cannot be read here (they are encrypted for the Windows user who entered them). Edit the device and enter the password again.", null);
            // The enable password may be null and is passed to the driver as it is.
            var enable = _passwords(EnableKey(device));

            Capture capture;
            // The channel is disposed as soon as the capture is done, so the device session is not
            // held open during normalizing and saving.
            await using (var channel = await _factory.OpenAsync(device, password, ct))
                capture = await new ShellDriver().RunAsync(channel, device, password, enable, ct);

            var normalized = ConfigNormalizer.Normalize(device.Vendor, capture.Config);
            var latest = _store.Latest(device.Id);
            // The hash is taken over the normalized text, so differences removed by normalization
            // never produce a new version.
            var hash = ConfigStore.Hash(normalized.Text);

            BackupOutcome outcome;
            if (latest is null)
            {
                var v = _store.Save(device.Id, normalized.Text, now, normalized.ChangedBy, normalized.ChangedAtText, capture.AuditText);
                outcome = new BackupOutcome { Device = device, Status = BackupStatus.First, Version = v, Message = $"First backup saved ({v.Lines} lines).", HostKeySha256 = capture.HostKeySha256 };
            }
            else if (latest.Sha256 == hash)
                // Unchanged: nothing new is saved.
                outcome = new BackupOutcome { Device = device, Status = BackupStatus.Unchanged, Version = latest, Previous = latest, Message = "No change.", HostKeySha256 = capture.HostKeySha256 };
            else
            {
                // The diff is computed before Save, against the stored text of the previous latest
                // version.
                var diff = ConfigDiff.Compute(_store.Read(device.Id, latest.Id), normalized.Text);
                var v2 = _store.Save(device.Id, normalized.Text, now, normalized.ChangedBy, normalized.ChangedAtText, capture.AuditText);
                outcome = new BackupOutcome
                {
                    Device = device,
                    Status = BackupStatus.Changed,
                    Version = v2,
                    Previous = latest,
                    Diff = diff,
                    HostKeySha256 = capture.HostKeySha256,
                    Message = $"Changed: {diff.Added} line(s) added, {diff.Removed} removed"
                              + (v2.ChangedBy.Length > 0 ? ", changed by " + v2.ChangedBy : "") + "."
                };
            }

            if (!keepHistory)
            {
                // Keeping 1 leaves the version just saved, or the unchanged latest one.
                if (_store.Prune(device.Id, 1) > 0)
                    outcome.Message += " Older versions were removed (the free edition keeps only the newest).";
            }
            else
                _store.ApplyRetention(device.Id, retention, now);

            // Status is only recorded as success after pruning or retention has finished. An IO
            // error there reports the run as failed even though the version was already saved.
            status.LastSuccessUtc = now;
            status.LastResult = outcome.Status.ToString();
            status.LastError = "";
            _store.SaveStatus(device.Id, status);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the status is not written, so LastAttemptUtc set above is not
            // persisted.
            throw;
        }
        catch (DeviceException ex)
        {
            // Missing password, rejected key, denied privileged mode, command timed out: keep the description — it goes back onto the dashboard.
            Serilog.Log.Warning(ex, "Backup of {Device} failed: {Reason}", device.DisplayName, ex.Message);
            return Fail(device, status, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Saving is the part that fails on a full disk or a lock.
            Serilog.Log.Error(ex, "Backup.StoreWrite failed");
            return Fail(device, status, "The backup could not be saved to disk: " + ex.Message);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Backup.Unexpected failed");
            return Fail(device, status, "Unexpected error: " + ex.Message + " (reported to SOLMEVIO).");
        }
    }

    private BackupOutcome Fail(DeviceConfig device, DeviceStatus status, string message)
    {
        status.LastResult = BackupStatus.Failed.ToString();
        status.LastError = message;
        // A status write that fails for the same reason (a full disk, a folder that refuses writes) is
        // swallowed so the original failure message still reaches the caller.
        try { _store.SaveStatus(device.Id, status); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new BackupOutcome { Device = device, Status = BackupStatus.Failed, Message = message };
    }
}
