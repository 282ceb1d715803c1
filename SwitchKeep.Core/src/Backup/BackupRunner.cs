using SwitchKeep.Core.Config;
using SwitchKeep.Core.Licensing;

namespace SwitchKeep.Core.Backup;

/// <summary>
/// Runs many devices one after the other — used for Backup All in the main window and by the unattended agent.
/// Existing device limit: the first devices (in the saved order) are backed up, all additional ones report
/// "over the limit" without even having a connection established.
/// </summary>
public sealed class BackupRunner
{
    private readonly BackupService _service;
    private readonly Func<bool> _isPaid;
    private readonly Func<int?> _deviceLimit;
    private readonly Func<RetentionPolicy>? _retention;

    public BackupRunner(BackupService service, Func<bool> isPaid, Func<int?> deviceLimit, Func<RetentionPolicy>? retention = null)
    {
        _service = service; _isPaid = isPaid; _deviceLimit = deviceLimit; _retention = retention;
    }

    /// <summary>How many devices are backed up at the same time. Parallel is faster and safe because each device gets its own connection. Default 4.</summary>
    public int MaxParallel { get; set; } = 4;

    /// <summary>Delay before each start, one after the other, across all workers (default: 0). Only useful for an unattended run started on a schedule — all devices that are due at the same full hour would otherwise hit the same firewall within the same second and be dropped as an (apparent) DoS. The first device is never delayed.</summary>
    public TimeSpan StartSpacing { get; set; } = TimeSpan.Zero;

    public async Task<List<BackupOutcome>> RunAsync(IReadOnlyList<DeviceConfig> devices, Action<BackupOutcome>? progress, CancellationToken ct,
        IReadOnlyList<DeviceConfig>? allDevices = null)
    {
        var paid = _isPaid();
        var limit = _deviceLimit();
        var results = new List<BackupOutcome>();
        // Math.Max stops a MaxParallel of 0 or less from creating a semaphore that no worker could
        // ever enter.
        var gate = new SemaphoreSlim(Math.Max(1, MaxParallel));
        var retention = _retention?.Invoke() ?? RetentionPolicy.All;

        // Start slots are handed out one after another across all workers.
        // Start slot reserved under the lock, the delay itself outside it.
        var spacing = StartSpacing;
        var startLock = new object();
        var nextStart = DateTime.UtcNow;

        // ToList starts every task at once. All devices then queue on the gate, and only
        // MaxParallel of them proceed.
        var tasks = devices.Select(async (d, index) =>
        {
            // The limit applies to the first N of the whole list, not just to this run's batch.
            var position = index;
            if (allDevices is not null)
            {
                position = -1;
                for (var p = 0; p < allDevices.Count; p++)
                    if (allDevices[p].Id == d.Id) { position = p; break; }
                // A device that is not in allDevices falls back to its index in this batch.
                if (position < 0) position = index;
            }
            // Over-limit devices return before the gate, so they never take a slot or open a
            // connection.
            if (limit is { } cap && position >= cap)
            {
                return new BackupOutcome { Device = d, Status = BackupStatus.Skipped, Message = DevicePlan.Problem(limit, allDevices?.Count ?? devices.Count, paid) ?? "Over the plan's device limit." };
            }

            // Wait for a slot: no additional device is opened before a slot is free.
            await gate.WaitAsync(ct);
            try
            {
                if (spacing > TimeSpan.Zero)
                {
                    TimeSpan wait;
                    lock (startLock)
                    {
                        // With spacing 10 s and three workers arriving together, the slots are
                        // now, now+10 s and now+20 s. After an idle gap the slot resets to the
                        // current time and there is no wait.
                        var slot = nextStart > DateTime.UtcNow ? nextStart : DateTime.UtcNow;
                        wait = slot - DateTime.UtcNow;
                        nextStart = slot + spacing;
                    }
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);   // outside of the guard so other workers are not held up
                }
                // paid is passed as keepHistory, so an unpaid run keeps only the newest version.
                return await _service.BackupAsync(d, paid, ct, retention);
            }
            finally { gate.Release(); }
        }).ToList();

        // Results are collected in the order of the list; progress is reported as each one is awaited.
        foreach (var t in tasks)
        {
            // Awaiting in list order means a slow early device holds back the progress reports of
            // devices that have already finished.
            var outcome = await t;
            lock (results) results.Add(outcome);
            progress?.Invoke(outcome);
        }
        return results;
    }
}
