namespace SwitchKeep.Core.Updates;

// SKELETON: to be written (issue 6).
public sealed class UpdateNotice
{
    public string Text { get; init; } = "";
    public UpdateNoticeKind Kind { get; init; }
    public string? ReleaseNotesUrl { get; init; }
    public bool OfferAddToRatchet { get; init; }
}

public sealed class UpdateCheckResult
{
}

public sealed class UpdateNoticeModel
{
    public static UpdateNoticeModel ForProduct(string version) => throw new NotImplementedException();
    public bool MessagesOff => throw new NotImplementedException();
    public void SetMessages(bool on) => throw new NotImplementedException();
    public Task<UpdateCheckResult?> CheckAsync(CancellationToken ct) => throw new NotImplementedException();
    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? result) => throw new NotImplementedException();
    public void SkipVersion(UpdateNotice notice) => throw new NotImplementedException();
    public Task<(bool Added, string Message)> AddToRatchetAsync(CancellationToken ct) => throw new NotImplementedException();
    public void ReminderShown() => throw new NotImplementedException();
    public void DontShowReminderAgain() => throw new NotImplementedException();
    public static IEnumerable<(int Start, int Length, string Url)> LinksIn(string text) => throw new NotImplementedException();
    public static bool IsWebLink(string? url) => throw new NotImplementedException();
}
