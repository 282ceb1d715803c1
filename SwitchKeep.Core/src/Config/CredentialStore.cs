using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SwitchKeep.Core.Config;

/// <summary>
/// Device passwords in one DPAPI-protected file (current-user scope). Plain text is never stored;
/// the file alone is useless on any other Windows account or machine.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Must stay byte for byte the same. Any change makes every existing file fail to unprotect
    /// with a CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SwitchKeep.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        // Keys ignore case, so device names that differ only in case share one password.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
            return map;
        var protectedBytes = File.ReadAllBytes(path);
        // Throws CryptographicException when the file was protected for another user or machine.
        // Set moves such a file aside, and TryGet turns it into a message.
        var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(clear) ?? new())
                map[key] = value;
        }
        finally
        {
            // Wiped even when the JSON does not parse.
            CryptographicOperations.ZeroMemory(clear);
        }
        return map;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var clear = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // A unique temp name beside the target, so two writers never share a temp file and the
            // move stays on one volume.
            var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            try
            {
                var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temp, protectedBytes);
                AtomicFile.Replace(temp, path);
            }
            finally
            {
                // The temp file only remains if protecting, writing or replacing failed. A failed
                // cleanup is ignored so it cannot hide that first exception.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    private static T Locked<T>(string path, Func<T> body)
    {
        Mutex? gate = null;
        bool held = false;
        try
        {
            // Hashing the lower-cased full path gives one gate per file, whatever spelling or case
            // the caller used. 24 hex characters are the first 12 bytes of the hash.
            var name = "SwitchKeep.Cred." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())))[..24];
            gate = new Mutex(initiallyOwned: false, name);
            // After 10 seconds held stays false and the body runs without the gate. An abandoned
            // mutex passes ownership to this thread, so it counts as held.
            try { held = gate.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { held = true; }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // The named gate cannot be opened or waited on: carry on without it. The atomic replace still
            // keeps the file whole; only a concurrent change could be lost.
        }
        try
        {
            return body();
        }
        finally
        {
            // Released only when owned, because ReleaseMutex on a mutex this thread does not own
            // throws.
            if (held) gate!.ReleaseMutex();
            gate?.Dispose();
        }
    }

    /// <summary>Adds or replaces one device's password, re-reading the file so concurrent instances do not overwrite each other.</summary>
    public static void Set(string key, string password, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Locked(path, () =>
        {
            Dictionary<string, string> map;
            try
            {
                // Re-read inside the gate, so an entry another instance saved meanwhile is kept.
                map = Load(path);
            }
            catch (CryptographicException)
            {
                // No longer readable by this Windows user (roaming profile onto another machine, a restore
                // from backup): start afresh instead of failing the save, keeping the unreadable copy aside.
                MoveAside(path);
                map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            map[key] = password;
            Save(map, path);
            return 0;
        });
    }

    /// <summary>
    /// Moves a credential file this user can no longer read out of the way, next to it, so the live store
    /// can be started afresh and the file survives for recovery. Returns where the file went.
    /// </summary>
    public static string? MoveAside(string path)
    {
        if (!File.Exists(path)) return null;
        var parked = path + ".unreadable";
        // The first free name wins: ".unreadable", then ".unreadable2", ".unreadable3" and so on.
        var attempt = 2;
        while (File.Exists(parked)) parked = path + ".unreadable" + (attempt++);
        File.Move(path, parked);
        return parked;
    }

    public static void Remove(string key, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Locked(path, () =>
        {
            // An unreadable file throws here, unlike in Set. The file is only rewritten when the
            // key existed.
            var map = Load(path);
            if (map.Remove(key))
                Save(map, path);
            return 0;
        });
    }

    /// <summary>The device's password, or null with <paramref name="error"/> saying plainly what to do.</summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // An empty stored password is treated like a missing one.
            if (Load(path).TryGetValue(key, out var pw) && pw.Length > 0)
                return pw;
            error = "No password is stored for this device. Edit the device and enter it.";
        }
        catch (Exception e) when (e is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            error = "The stored passwords could not be read (they belong to another Windows user or computer). Edit the device and enter the password again.";
        }
        return null;
    }
}
