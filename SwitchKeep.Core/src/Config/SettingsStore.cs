using System.Text.Json;

namespace SwitchKeep.Core.Config;

public sealed class AppSettings
{
    /// <summary>Local HH:mm time for the one daily backup of every enabled device. Empty/garbled uses the 02:00 default.</summary>
    public string BackupAtLocal { get; set; } = "02:00";

    /// <summary>Whether devices are polled automatically while SwitchKeep is running.</summary>
    public bool ScheduledBackups { get; set; } = true;

    public DateTime? LastScheduledRunLocal { get; set; }

    /// <summary>Retention policy. Only "all" is supported, and old versions are never removed.</summary>
    public string Retention { get; set; } = "all";
    public List<DeviceConfig> Devices { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();
    /// <summary>Notices the user has already seen.</summary>
    public List<string> NoticesShown { get; set; } = new();
}

/// <summary>
/// The settings read, with enough information to know whether the file on disk was understood. A missing file is normal and reports no problem. An unreadable or damaged file is not the same as an empty list, since the document may still be recoverable and must not be overwritten.
/// </summary>
public sealed record SettingsLoad(AppSettings Settings, string? Problem);

/// <summary>
/// Loads and saves the registry as a small JSON document.
/// Changes made by other running instances are folded in by SaveMerged.
/// </summary>
public static class SettingsStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load(string? path = null) => LoadChecked(path).Settings;

    public static SettingsLoad LoadChecked(string? path = null)
    {
        // A null path means the application's default settings file.
        path ??= Paths.SettingsFile;
        try
        {
            if (!File.Exists(path))
                return new SettingsLoad(new AppSettings(), null);

            // A JSON document that is just "null" deserializes to null and becomes fresh settings.
            var s = JsonSerializer.Deserialize<AppSettings>(ReadWithRetry(path), Options) ?? new AppSettings();
            // An explicit null in the JSON overrides the property initializers, so the collections
            // are rebuilt here. Null entries are dropped so later code can use every device
            // without a null check.
            s.Devices = (s.Devices ?? new List<DeviceConfig>()).Where(d => d != null).ToList();
            s.Alerts ??= new AlertSettings();
            s.NoticesShown ??= new List<string>();
            if (string.IsNullOrWhiteSpace(s.Retention))
                s.Retention = "all";
            // Only a blank time is replaced here. A time that is present is kept as written.
            if (string.IsNullOrWhiteSpace(s.BackupAtLocal))
                s.BackupAtLocal = "02:00";
            return new SettingsLoad(s, null);
        }
        catch (IOException e)
        {
            // This also covers a read that still fails after ReadWithRetry's last attempt. The
            // file is not moved, since a locked file is not a damaged one.
            return new SettingsLoad(new AppSettings(), "The settings file is locked or unreadable right now (" + e.Message + "). SwitchKeep started with an empty device list for this run and left the file alone.");
        }
        catch (UnauthorizedAccessException e)
        {
            return new SettingsLoad(new AppSettings(), "The settings file cannot be read (" + e.Message + "). SwitchKeep started with an empty device list for this run and left the file alone.");
        }
        catch (JsonException)
        {
            // A damaged file is set aside, so saving an empty list never overwrites a possibly recoverable document.
            var aside = path + ".damaged";
            // This takes the first free name (.damaged, .damaged2, .damaged3, …) so an earlier
            // set-aside copy is never overwritten.
            for (var n = 2; File.Exists(aside); n++)
                aside = path + ".damaged" + n;
            try
            {
                File.Move(path, aside);
                return new SettingsLoad(new AppSettings(), "The settings file could not be read (it is damaged) and was kept as " + aside + ". SwitchKeep started with an empty device list: copy the good parts back from that file, or add the devices again.");
            }
            catch (IOException)
            {
                return new SettingsLoad(new AppSettings(), "The settings file could not be read (it is damaged) and could not be set aside. SwitchKeep started with an empty device list; saving would overwrite " + path + ", so make a copy of it first.");
            }
        }
    }

    /// <summary>
    /// Reads a file another application may still hold open, with a few short retries. A file that stays unreadable is reported by the caller instead of being quarantined as corrupt, because a locked file is usually about to be free again.
    /// </summary>
    static string ReadWithRetry(string path)
    {
        // Attempts 0 to 4 make five reads with four 150 ms pauses, about 0.6 s. The fifth failure
        // propagates to LoadChecked.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 4)
            {
                Thread.Sleep(150);
            }
        }
    }

    /// <summary>Writes the registry to a unique sibling file, then replaces the target in one guarded operation.</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each call gets its own name, so two instances saving at once never write into the same
        // temporary file.
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
            // The target is not touched until the whole document has been written to the temporary
            // file.
            AtomicFile.Replace(tmp, path);
        }
        finally
        {
            // A sibling file left behind is only clutter.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Writes the registry after folding in changes made by other SwitchKeep instances since this one last wrote, so one instance cannot throw away what another just added. A device this instance knew about but which is gone from the file was removed by whichever instance wrote last, and stays removed.
    /// </summary>
    public static void SaveMerged(AppSettings mine, ISet<string> knownIds, string? path = null, ISet<string>? clearedKeyIds = null)
    {
        // Another instance saving at the same moment could read before this one writes and then
        // overwrite it, so the read and the write happen while this instance holds a lock on a
        // sibling file. The lock goes with the handle, even when the process dies.
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var gate = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        while (true)
        {
            try { gate.Lock(0, 1); break; }
            // Only a lock held elsewhere (ERROR_LOCK_VIOLATION) is waited out; any other failure ends the save.
            catch (IOException e) when (e.HResult == unchecked((int)0x80070021)) { Thread.Sleep(50); }
        }
        // The file is read fresh. If it has a Problem, merging is skipped and this instance's
        // settings are written as they are.
        var disk = LoadChecked(path);
        if (disk.Problem == null)
            Merge(mine, disk.Settings, knownIds, clearedKeyIds);
        Save(mine, path);
        // knownIds becomes exactly what was just written, so the next merge can tell additions
        // elsewhere from removals elsewhere.
        knownIds.Clear();
        foreach (var d in mine.Devices)
            knownIds.Add(d.Id);
    }

    /// <summary>
    /// This changes mine in place. It returns true when a device was added or removed or a host key
    /// was adopted. Adopting a later backup time does not count.
    /// </summary>
    public static bool Merge(AppSettings mine, AppSettings disk, ISet<string> knownIds, ISet<string>? clearedKeyIds = null)
    {
        var changed = false;

        // A device on disk this instance has never seen was added elsewhere, so it is added here too.
        foreach (var d in disk.Devices.Where(d => !knownIds.Contains(d.Id) && mine.Devices.All(m => m.Id != d.Id)))
        {
            mine.Devices.Add(d);
            changed = true;
        }

        // A device this instance knew about, but which is gone from disk, was removed by whichever instance wrote the file last.
        foreach (var m in mine.Devices.Where(m => knownIds.Contains(m.Id) && disk.Devices.All(d => d.Id != m.Id)).ToList())
        {
            mine.Devices.Remove(m);
            changed = true;
        }

        // A pinned host key from another instance is adopted rather than overwritten, unless this instance cleared the key on purpose.
        foreach (var m in mine.Devices.Where(m => m.HostKeySha256.Length == 0 && clearedKeyIds?.Contains(m.Id) != true))
        {
            var d = disk.Devices.FirstOrDefault(d => d.Id == m.Id);
            if (d != null && d.HostKeySha256 is { Length: > 0 })
            {
                m.HostKeySha256 = d.HostKeySha256;
                changed = true;
            }
        }

        // The later of the two backup-run times is kept, so a device another instance just backed up is not backed up again here.
        foreach (var m in mine.Devices)
        {
            var d = disk.Devices.FirstOrDefault(d => d.Id == m.Id);
            // A device missing from disk, or with no run time there, keeps its own value.
            if (d?.LastBackupRunLocal is not { } theirs)
                continue;
            // For example, with mine at 02:00 and theirs at 02:05, 02:05 is taken. With theirs at
            // 01:55, 02:00 stays.
            if (m.LastBackupRunLocal is { } mineNow && theirs <= mineNow)
                continue;
            m.LastBackupRunLocal = theirs;
        }

        return changed;
    }
}
