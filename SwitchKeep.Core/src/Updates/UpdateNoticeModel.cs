using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Updates;

/// <summary>One message above the main window's tabs.</summary>
public sealed class UpdateNotice
{
    public string Text { get; init; } = "";
    public UpdateNoticeKind Kind { get; init; }
    /// <summary>The newer version the notice is about; Skip this version remembers it.</summary>
    public string Version { get; init; } = "";
    public string? ReleaseNotesUrl { get; init; }
    public bool OfferAddToRatchet { get; init; }
}

/// <summary>The Ratchet service's answer: the newest version and where to read about it.</summary>
public sealed class UpdateCheckResult
{
    public string Version { get; set; } = "";
    public DateTime ReleasedUtc { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>Whether the service takes licences into Ratchet (the Add to Ratchet button).</summary>
    public bool AddToRatchet { get; set; }
}

/// <summary>
/// The update check and the person's answers to its notices. The check asks SOLMEVIO's Ratchet service
/// (address: the SWITCHKEEP_RATCHET_URL environment variable) whether a newer version exists, sending
/// the version number only. The DisableUpdateChecks policy, SWITCHKEEP_DISABLE_UPDATE_CHECKS=1 in the
/// environment (set machine-wide by an administrator), turns the check off. The choices are kept in
/// update-notices.json in the data folder.
/// </summary>
public sealed class UpdateNoticeModel
{
    /// <summary>How long Remind me later keeps the licence reminder away.</summary>
    public static readonly TimeSpan RemindAfter = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private readonly string _version;
    private readonly Func<DateTime?> _updatesUntilUtc;
    private readonly Choices _choices;

    /// <param name="version">The running version.</param>
    /// <param name="updatesUntilUtc">The licence's view: the last release date its updates cover, null for any.</param>
    public UpdateNoticeModel(string version, Func<DateTime?> updatesUntilUtc)
    {
        _version = version;
        _updatesUntilUtc = updatesUntilUtc;
        _choices = Load();
    }

    /// <summary>
    /// The model the window uses. The licensing client tells of no update period (its stand-in never
    /// holds a licence, and the free edition runs every version), so a newer version counts as covered.
    /// </summary>
    public static UpdateNoticeModel ForProduct(string version) => new(version, () => null);

    private static bool PolicyDisabled =>
        Environment.GetEnvironmentVariable("SWITCHKEEP_DISABLE_UPDATE_CHECKS")?.Trim().ToLowerInvariant() is "1" or "true";

    private static string? ServiceUrl =>
        Environment.GetEnvironmentVariable("SWITCHKEEP_RATCHET_URL") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : null;

    private static string StateFile => Path.Combine(Paths.Root, "update-notices.json");

    public bool MessagesOff => _choices.MessagesOff;

    public void SetMessages(bool on) => Save(() => _choices.MessagesOff = !on);

    /// <summary>Null when the policy, the person or a missing address turns the check off, or the service can't be reached.</summary>
    public async Task<UpdateCheckResult?> CheckAsync(CancellationToken ct)
    {
        if (PolicyDisabled || MessagesOff || ServiceUrl is not { } url)
            return null;
        try
        {
            var answer = await AskAsync(url + "check?version=" + Uri.EscapeDataString(_version), ct);
            return JsonSerializer.Deserialize<UpdateCheckResult>(answer, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Update check failed");
            return null;
        }
    }

    /// <summary>
    /// NewVersion when the newer version works with the licence, unless skipped; Ratchet when the
    /// licence's update period ended before it came out, unless put off or dismissed.
    /// </summary>
    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? result)
    {
        if (result is null || MessagesOff || !IsNewer(result.Version, _version))
            return [];
        if (_updatesUntilUtc() is { } until && result.ReleasedUtc > until)
        {
            if (_choices.ReminderOff || DateTime.UtcNow - _choices.ReminderShownUtc < RemindAfter)
                return [];
            return [new UpdateNotice
            {
                Kind = UpdateNoticeKind.Ratchet,
                Version = result.Version,
                Text = $"SwitchKeep {result.Version} is out, but your license covers the updates released until {until:yyyy-MM-dd}. Renew it to use the new version.",
                OfferAddToRatchet = result.AddToRatchet,
            }];
        }
        if (_choices.SkippedVersion == result.Version)
            return [];
        return [new UpdateNotice
        {
            Kind = UpdateNoticeKind.NewVersion,
            Version = result.Version,
            Text = $"SwitchKeep {result.Version} is available (you have {_version})."
                + (IsWebLink(result.DownloadUrl) ? " Download: " + result.DownloadUrl : ""),
            ReleaseNotesUrl = IsWebLink(result.ReleaseNotesUrl) ? result.ReleaseNotesUrl : null,
        }];
    }

    public void SkipVersion(UpdateNotice notice) => Save(() => _choices.SkippedVersion = notice.Version);

    /// <summary>Asks the Ratchet service to take the licence in; its answer is shown as it comes.</summary>
    public async Task<(bool Added, string Message)> AddToRatchetAsync(CancellationToken ct)
    {
        if (ServiceUrl is not { } url)
            return (false, "The Ratchet service is not set up (SWITCHKEEP_RATCHET_URL).");
        try
        {
            var answer = JsonSerializer.Deserialize<AddAnswer>(
                await AskAsync(url + "add?version=" + Uri.EscapeDataString(_version), ct), Json);
            return (answer?.Added == true, answer?.Message ?? "The Ratchet service gave no answer.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Add to Ratchet failed");
            return (false, "The Ratchet service could not be reached: " + ex.Message);
        }
    }

    public void ReminderShown() => Save(() => _choices.ReminderShownUtc = DateTime.UtcNow);

    public void DontShowReminderAgain() => Save(() => _choices.ReminderOff = true);

    /// <summary>The web addresses in a notice's text, without the punctuation that ends a sentence.</summary>
    public static IEnumerable<(int Start, int Length, string Url)> LinksIn(string text)
    {
        foreach (Match m in Regex.Matches(text, @"https?://[^\s<>""]+"))
        {
            var url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '\'');
            if (IsWebLink(url))
                yield return (m.Index, url.Length, url);
        }
    }

    /// <summary>Only absolute http and https addresses are opened.</summary>
    public static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static async Task<string> AskAsync(string url, CancellationToken ct)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var answer = await client.GetAsync(url, ct);
        answer.EnsureSuccessStatusCode();
        return await answer.Content.ReadAsStringAsync();
    }

    /// <summary>Versions compare by their numbers; a text that isn't one is never newer.</summary>
    private static bool IsNewer(string offered, string current) =>
        System.Version.TryParse(offered.Split('-', '+')[0], out var a)
        && (!System.Version.TryParse(current.Split('-', '+')[0], out var b) || a > b);

    private static Choices Load()
    {
        try
        {
            return File.Exists(StateFile) ? JsonSerializer.Deserialize<Choices>(File.ReadAllText(StateFile), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable choices fall back to the defaults: the notices show again.
            Log.Warning(ex, "Update notice choices could not be read");
            return new();
        }
    }

    private void Save(Action change)
    {
        change();
        try
        {
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(StateFile, JsonSerializer.Serialize(_choices, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Update notice choices could not be saved");
        }
    }

    private sealed class Choices
    {
        public bool MessagesOff { get; set; }
        public string? SkippedVersion { get; set; }
        public DateTime ReminderShownUtc { get; set; }
        public bool ReminderOff { get; set; }
    }

    private sealed class AddAnswer
    {
        public bool Added { get; set; }
        public string? Message { get; set; }
    }
}
