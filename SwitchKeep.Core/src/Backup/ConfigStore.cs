using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Backup;

/// <summary>
/// The metadata of one saved configuration version. The content itself is NOT here; it is
/// kept in its own file and read with <see cref="ConfigStore.Read"/>.
/// </summary>
public sealed class VersionInfo
{
    public string Id { get; set; } = "";
    public DateTime CapturedUtc { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Counts '\n' characters, so a last line without one is not counted: "a\nb" gives 1.
    /// </summary>
    public int Lines { get; set; }

    /// <summary>Who made the change, as the device reports it; "" if the device will not say.</summary>
    public string ChangedBy { get; set; } = "";

    /// <summary>When the device says it happened, in its own clock; "" if it will not say.</summary>
    /// <remarks>
    /// The device's clock, stored as what it is. Parsing it would invite converting it to local time,
    /// and a skewed clock would then produce a confident wrong time, which is worse than a raw one.
    /// </remarks>
    public string ChangedAtText { get; set; } = "";

    /// <summary>The parts of the device's own log that concern this configuration.</summary>
    public string AuditText { get; set; } = "";
}

/// <summary>
/// Stored as status.json in the device folder. List skips that name for this reason.
/// </summary>
public sealed class DeviceStatus
{
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public string LastResult { get; set; } = ""; // "ok", "unchanged", "failed", "skipped"
    public string LastError { get; set; } = "";
}

/// <summary>
/// Versioned, change-only history of device configurations on disk.
/// </summary>
/// <remarks>
/// <para>
/// A version is the pair <c>{id}.cfg</c> and <c>{id}.json</c>. The content goes first and the
/// metadata second: the content file is created exclusively with <see cref="FileShare.None"/> and
/// the metadata is written atomically, so a reader never sees a version whose content is not there.
/// A crash between the two leaves a content file with no metadata, which every reader ignores.
/// </para>
/// <para>
/// <see cref="Save"/> deliberately does not dedupe: whether a configuration changed is the
/// caller's decision, made with a diff, and the hash here is for integrity, not bookkeeping.
/// </para>
/// </remarks>
public sealed class ConfigStore
{
    public ConfigStore(string root) => Root = root;

    /// <summary>The folder the store lives under, one subfolder per device.</summary>
    public string Root { get; }

    /// <summary>
    /// Only letters, digits, '-' and '_' are allowed. Empty ids are rejected too, so no id can
    /// reach outside Root.
    /// </summary>
    private string Dir(string deviceId)
    {
        // The id goes into a path, so check it rather than trust it.
        if (deviceId.Length == 0 || deviceId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException("Bad device id.", nameof(deviceId));
        return Path.Combine(Root, deviceId);
    }

    /// <summary>SHA-256 of the exact bytes; the text is UTF-8 throughout.</summary>
    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Orders correctly as text, which matters: <see cref="Save"/> moves past an existing id
    /// rather than writing a second version under the same name.
    /// </summary>
    public static string NewId(DateTime utc) => utc.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Writes a new version. The caller decides whether the text is actually new.</summary>
    /// <param name="capturedUtc">When the configuration was read off the device.</param>
    public VersionInfo Save(string deviceId, string text, DateTime capturedUtc, string changedBy = "", string changedAtText = "", string auditText = "")
    {
        var folder = Dir(deviceId);
        Directory.CreateDirectory(folder);

        // Keep the new id ahead of the newest existing file: a version named in the past
        // would sort as older than what is already stored. Then attempt the atomic create
        // and step forward 1 ms on a collision, since CreateNew either wins the name or throws.
        var latest = Directory.EnumerateFiles(folder, "*.cfg")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .OrderBy(n => n, StringComparer.Ordinal)
            .LastOrDefault();
        // Only an id that is not strictly later than the newest stored one is moved. A capture 5
        // ms older than the newest is saved 1 ms after it. A .cfg file whose name is not in id
        // form is not moved past.
        if (latest is not null && string.CompareOrdinal(NewId(capturedUtc), latest) <= 0
            && DateTime.TryParseExact(latest, "yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var newestUtc))
            capturedUtc = newestUtc.AddMilliseconds(1);

        string id;
        while (true)
        {
            id = NewId(capturedUtc);
            var created = false;
            try
            {
                using var fs = new FileStream(Path.Combine(folder, id + ".cfg"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                created = true;
                // UTF-8 without a byte-order mark, so the file bytes are the same bytes Hash
                // covers.
                fs.Write(new UTF8Encoding(false).GetBytes(text));
                break;
            }
            catch (IOException) when (!created && File.Exists(Path.Combine(folder, id + ".cfg")))
            {
                // Only a name that was already taken is stepped past. Any other IOException, such
                // as a full disk while writing the file this Save created, is not caught and ends
                // the save.
                capturedUtc = capturedUtc.AddMilliseconds(1); // already taken: a concurrent Save won it
            }
        }

        // CapturedUtc is the possibly shifted time, so it always matches the id.
        var meta = new VersionInfo
        {
            Id = id,
            CapturedUtc = capturedUtc,
            Sha256 = Hash(text),
            Lines = text.Count(c => c == '\n'),
            ChangedBy = changedBy,
            ChangedAtText = changedAtText,
            AuditText = auditText,
        };
        // Content written above, metadata LAST.
        WriteAtomic(Path.Combine(folder, id + ".json"), JsonSerializer.Serialize(meta, Json));
        return meta;
    }

    /// <summary>All versions for a device, oldest first, without their bodies.</summary>
    /// <remarks>
    /// Missing metadata or missing content file means the version is not there: either a crash
    /// mid-save or an operator deleting a single file by hand. Both leave an orphan that is
    /// skipped rather than shown.
    /// </remarks>
    public List<VersionInfo> List(string deviceId)
    {
        var folder = Dir(deviceId);
        var all = new List<VersionInfo>();
        // A device never saved has an empty history, not an error.
        if (!Directory.Exists(folder)) return all;

        // Ordinal order IS chronological: the id is its own creation time in a fixed-width format.
        foreach (var json in Directory.EnumerateFiles(folder, "*.json")
                                      .Where(f => !Path.GetFileName(f).Equals("status.json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var meta = JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(json));
                // The .cfg is looked up beside the .json file, not by the Id stored inside it.
                if (meta is { Id.Length: > 0 } && File.Exists(Path.ChangeExtension(json, ".cfg")))
                    all.Add(meta);
            }
            catch (Exception ex) when (ex is JsonException or IOException) { /* unreadable: ignore */ }
        }
        return all.OrderBy(v => v.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Newest version, or null when the device has no history yet.</summary>
    public VersionInfo? Latest(string deviceId) => List(deviceId).LastOrDefault();

    /// <summary>The saved text of one version.</summary>
    public string Read(string deviceId, string versionId)
    {
        if (versionId.Any(c => !char.IsLetterOrDigit(c)))
            throw new ArgumentException("Bad version id.", nameof(versionId));
        return File.ReadAllText(Path.Combine(Dir(deviceId), versionId + ".cfg"));
    }

    /// <summary>
    /// Keeps the newest <paramref name="keep"/> versions and removes the rest, content and
    /// metadata together. Returns how many were removed.
    /// </summary>
    public int Prune(string deviceId, int keep)
    {
        var all = List(deviceId);
        // A keep below 1 counts as 1, so the newest version is never pruned. With 10 versions,
        // keep 3 removes 7 and keep 0 removes 9.
        var stale = all.Take(Math.Max(0, all.Count - Math.Max(1, keep))).ToList();
        foreach (var v in stale)
        {
            var folder = Dir(deviceId);
            // Either file left behind alone is an orphan that List ignores. The count returned
            // includes versions whose files could not be removed.
            TryDelete(Path.Combine(folder, v.Id + ".cfg"));
            TryDelete(Path.Combine(folder, v.Id + ".json"));
        }
        return stale.Count;
    }

    /// <summary>Removes one saved version; after a restore this makes the previous one again
    /// the newest, and so the next backup measures changes against it. Best effort.</summary>
    public bool DeleteVersion(string deviceId, string versionId)
    {
        if (string.IsNullOrEmpty(versionId) || versionId.Any(c => !char.IsLetterOrDigit(c)))
            throw new ArgumentException("Bad version id.", nameof(versionId));
        try
        { var dir = Dir(deviceId); File.Delete(Path.Combine(dir, versionId + ".json")); File.Delete(Path.Combine(dir, versionId + ".cfg")); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Removes every stored version and the status file for one device.</summary>
    public void DeleteDevice(string deviceId)
    {
        var folder = Dir(deviceId);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>A name safe as a file name; shared by the e-mail archive and the HTML exports,
    /// so both strip the same characters.</summary>
    public static string SafeFileName(string name)
        => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Deletes everything saved for one device, its pending e-mails and its saved change reports.
    /// Returns null on success, else a message for the user.
    /// </summary>
    /// <remarks>
    /// The pending e-mails and reports are only removed when the device folder was deleted, so a
    /// half-deleted device cannot be left looking like it never existed at all.
    /// </remarks>
    public string? DeleteHistory(string deviceId, string? displayName = null, PendingAlerts? pending = null, string? reportDir = null)
    {
        try
        {
            var folder = Path.GetFullPath(Dir(deviceId));
            // Separators are trimmed so the root matches GetDirectoryName of a direct subfolder.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Only ever delete a direct subfolder of the data folder.
            if (!string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Device folder is outside the data folder.", nameof(deviceId));
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);

            // Pending e-mails and reports are matched by display name, so without one only the
            // device folder is removed.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                pending?.RemoveDevice(displayName!);

                // The saved change reports too: the .html files are a second copy of what that
                // configuration said, under a name built from this device. Exact name-prefix
                // match on the SafeFileName of the report name.
                if (reportDir is not null && Directory.Exists(reportDir))
                {
                    // The name is escaped, so characters such as '.' or '+' match literally. The
                    // date-shaped tail keeps "Core" from also matching the reports of "Core-2".
                    // "Core/1" matches "SwitchKeep-Core_1-yyyy-MM-dd.html" and its " (2)" copies.
                    var rx = new Regex("^" + Regex.Escape(SafeFileName("SwitchKeep-" + displayName + "-")) + @"\d{4}-\d{2}-\d{2}( \(\d+\))?\.html$", RegexOptions.IgnoreCase);
                    foreach (var f in Directory.EnumerateFiles(reportDir, "*.html", SearchOption.TopDirectoryOnly)
                                               .Where(f => rx.IsMatch(Path.GetFileName(f))))
                        File.Delete(f);
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The ArgumentException caught here also covers a bad id and the outside-folder check,
            // so both come back as a message, not an exception.
            Serilog.Log.Warning(ex, "Saved history of {Device} could not be fully deleted", displayName ?? deviceId);
            return $"The saved history of {displayName ?? deviceId} could not be fully deleted: {ex.Message}";
        }
    }

    /// <summary>The most recent backup outcome for a device, for the tray status view.</summary>
    public DeviceStatus LoadStatus(string deviceId)
    {
        try
        {
            var path = Path.Combine(Dir(deviceId), "status.json");
            // A missing file or a JSON null gives an empty status.
            return File.Exists(path) ? JsonSerializer.Deserialize<DeviceStatus>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void SaveStatus(string deviceId, DeviceStatus status)
    {
        Directory.CreateDirectory(Dir(deviceId));
        WriteAtomic(Path.Combine(Dir(deviceId), "status.json"), JsonSerializer.Serialize(status, Json));
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* best effort */ }
    }

    /// <summary>Writes to a temporary file beside the target, then replaces the target with it.</summary>
    private static void WriteAtomic(string path, string text)
    {
        // A random suffix per write, so two writers to the same target never share a temporary
        // file.
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            AtomicFile.Replace(tmp, path);
        }
        finally
        {
            // This also runs when the write or the replace fails, so a failed write leaves no
            // temporary file behind where it can be deleted.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (IOException) { /* best effort */ }
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
