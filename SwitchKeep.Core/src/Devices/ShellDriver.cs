using System.Text;
using System.Text.RegularExpressions;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// Walks a vendor's CLI over an <see cref="IShellChannel"/>. The channel only reports whether bytes
/// arrived or the connection died; everything about <i>what</i> to say and how to recognise the end
/// of an answer lives here, identical for SSH and telnet.
/// </summary>
public sealed class ShellDriver(
    TimeSpan? idle = null,
    TimeSpan? commandTimeout = null,
    TimeSpan? firstWait = null,
    TimeSpan? loginTimeout = null,
    TimeSpan? pokeAfter = null)
{
    // A short quiet spell means the switch stopped talking.
    private readonly TimeSpan _idle = idle ?? TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Applies to each command separately, counted from when its reading starts.
    /// </summary>
    private readonly TimeSpan _commandTimeout = commandTimeout ?? TimeSpan.FromSeconds(180);
    // How long to listen before sending the first Enter: some devices print the prompt by themselves,
    // and an answer to a prompt that is already on screen only adds an empty line to the capture.
    private readonly TimeSpan _firstWait = firstWait ?? TimeSpan.FromSeconds(3);
    private readonly TimeSpan _loginTimeout = loginTimeout ?? TimeSpan.FromSeconds(45);
    // How long a silent stretch before the user prompt counts as "nothing at all is coming".
    private readonly TimeSpan _pokeAfter = pokeAfter ?? TimeSpan.FromSeconds(8);
    /// <summary>A device that never shows a prompt again (a wedged reader, a command that reprints) would otherwise buffer forever.</summary>
    public const int MaxOutputChars = 32_000_000;

    /// <summary>
    /// 4096 characters is the part of the buffer searched for prompts and pager text.
    /// </summary>
    private const int TailChars = 4096;

    // Prompts that recur while a command is still running.
    private static readonly Regex Pager = new(
        @"(--\s*more\s*--|-- MORE --|\(q\)uit|Press any key to continue|<--- More --->)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches only at the end of the line, so "Username:" counts but a banner sentence that merely
    /// contains "user" does not.
    /// </summary>
    private static readonly Regex UserPrompt = new(
        @"(login(?: name)?|user ?name|user ?id|user|account)\s*:\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PasswordPrompt = new(
        @"password\s*:\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyKey = new(
        @"press any key|press enter|hit return", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// 1 to 100 characters on one line ending in #, &gt; or $, with at most one trailing space. For
    /// example "core-sw1#" or "fw01 $".
    /// </summary>
    private static readonly Regex GenericPrompt = new(@"^[^\r\n]{1,100}[#>$]\s?$", RegexOptions.Compiled);
    // Terminal control sequences for cursor moves and colours.
    private static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]|\x1B[@-Z\\-_]", RegexOptions.Compiled);

    /// <summary>
    /// Logs in, removes the device's paging, and pulls its complete configuration.
    /// </summary>
    public async Task<Capture> RunAsync(
        IShellChannel ch,
        DeviceConfig device,
        string password,
        string? enablePassword,
        CancellationToken ct)
    {
        // Throws ArgumentOutOfRangeException for a vendor without a row in VendorProfile.
        var profile = VendorProfile.For(device.Vendor);

        // A telnet switch that is only opened often sends no banner and no prompt by itself, it just waits in
        // case a login name comes. An Enter is answered with the user name prompt, and LoginAsync carries on
        // from what it has already read.
        var prompt = await LoginAsync(ch, device, password, ct);

        // A '#' prompt is already privileged, so only a '>' prompt goes through enable.
        if (profile.SupportsEnable && prompt.EndsWith('>'))
        {
            // Checked before sending, so a device marked as using an enable password fails with a
            // clear message instead of a timeout.
            if (string.IsNullOrEmpty(enablePassword) && device.UsesEnablePassword)
                throw new DeviceException("The device asks for an enable password but none is stored. Edit the device and enter it.");
            await ch.SendAsync("enable\r", ct);
            // Stops at a password prompt, a user prompt or any shell prompt, within 15 seconds.
            var reply = await ReadAsync(ch, static b => PasswordPrompt.IsMatch(LastLine(b)) || UserPrompt.IsMatch(LastLine(b)) || PromptAt(b, null), ct, TimeSpan.FromSeconds(15));
            // A device that asks for a user name after `enable` as well has a separate enable login. There is
            // then no single password this driver can send, so it must stop with the explanation instead of
            // reporting a wrong password.
            if (UserPrompt.IsMatch(LastLine(reply)))
                throw new DeviceException("The device asks for a user name after 'enable' (separate enable login). SwitchKeep supports an enable password only: give this login privilege level 15 so no enable step is needed.");
            if (PasswordPrompt.IsMatch(LastLine(reply)))
            {
                if (string.IsNullOrEmpty(enablePassword))
                    throw new DeviceException("The device asks for an enable password but none is stored. Edit the device and enter it.");
                await ch.SendAsync(enablePassword + "\r", ct);
                reply = await ReadAsync(ch, static b => PromptAt(b, null) || PasswordPrompt.IsMatch(LastLine(b)), ct, TimeSpan.FromSeconds(15));
                // A second password prompt means the password was refused.
                if (PasswordPrompt.IsMatch(LastLine(reply)))
                    throw new DeviceException("The enable password was refused.");
            }
            // From here on, every command is finished when exactly this prompt (for example
            // "sw1#") appears again.
            prompt = LastLine(reply).Trim();
        }

        // Their output is read to the prompt and then dropped.
        foreach (var cmd in profile.PreCommands)
            await RunCommandAsync(ch, cmd, prompt, ct);
        var raw = await RunCommandAsync(ch, profile.ConfigCommand, prompt, ct);
        // A normal configuration runs to far more than a handful of lines. Almost nothing usually means a
        // login that passed authentication but is not allowed to read the whole configuration, which
        // otherwise comes back as an empty file instead of an error.
        const int MinConfigLines = 3;
        // For example, an answer of two non-blank lines throws, while three or more are accepted.
        if (raw.Split('\n').Count(l => l.Trim().Length > 0) < MinConfigLines)
            throw new DeviceException("The device returned almost nothing for the configuration command (" + profile.ConfigCommand + "). The login may lack the privilege to show it."
                + (device.Vendor == Vendor.Fortinet ? " On a FortiGate with several VDOMs the login also needs the super_admin profile and global access." : ""));

        var audit = new StringBuilder();
        foreach (var cmd in profile.AuditCommands)
        {
            // Each audit command's cleaned output is appended in profile order.
            try { audit.Append(await RunCommandAsync(ch, cmd, prompt, ct)); }
            catch (DeviceException) { /* An optional extra page, missing on some releases, is not a reason to lose a good capture. */ }
        }
        // Best effort: the configuration has been read, and an error while logging out must not discard it.
        try
        {
            foreach (var cmd in profile.PostCommands)
                await ch.SendAsync(cmd + "\r", ct);
        }
        catch (Exception) { /* The device may have closed the connection already. */ }

        return new Capture(raw, audit.ToString().Trim(), ch.HostKeySha256);
    }

    private async Task<string> LoginAsync(IShellChannel ch, DeviceConfig device, string password, CancellationToken ct)
    {
        // A banner can make the device ask for the name before it has printed its login prompt; SSH devices
        // that wait in silence need the Enter first. So what arrives first is answered to, and its text
        // (banner included) remembered for the prompt recognition that follows.
        var sentUser = false;
        var sentPassword = false;
        var poked = false;
        var buf = "";
        // If nothing arrives within _firstWait, one Enter is sent. Any text that did arrive is fed
        // into the first read below.
        var pending = await ch.ReceiveAsync(_firstWait, ct);
        if (pending.Length == 0)
            await ch.SendAsync("\r", ct);

        // Bounded on the clock, not only on the number of rounds: each silent spell waits one _pokeAfter,
        // so a fixed count alone could still take minutes before the timeout message finally appears.
        var loginDeadline = DateTime.UtcNow + _loginTimeout;
        // Ends after 30 rounds or at the login deadline, whichever comes first, with the "no
        // prompt" error.
        for (var round = 0; round < 30; round++)
        {
            if (DateTime.UtcNow > loginDeadline)
                break;
            try
            {
                // Each round reads until at least one character has arrived after a quiet window,
                // starting from any text carried over.
                buf = await ReadAsync(ch, static b => b.Length > 0, ct, TimeSpan.FromSeconds(15), initial: pending);
            }
            catch (DeviceException e) when (sentPassword && e.Message.Contains("closed", StringComparison.OrdinalIgnoreCase))
            {
                // A switch that refuses the login details may simply drop the connection: report a refused
                // login instead of a device that stopped communicating.
                throw new DeviceException("The login was refused (wrong user name or password): the device closed the connection after it.", e);
            }
            // Cleared so carried-over text is not added twice. Each round's buf holds only what
            // was read in that round.
            pending = "";
            var last = LastLine(buf);
            if (PasswordPrompt.IsMatch(last))
            {
                // Two password prompts in a row means the first password was refused.
                if (sentPassword)
                    throw new DeviceException("The login was refused (wrong user name or password).");
                await ch.SendAsync(password + "\r", ct);
                sentPassword = true;
            }
            else if (UserPrompt.IsMatch(last))
            {
                // Both prompts back means the login (or the password) was refused after sending them once
                // each; carrying on would loop to the wrong "no prompt" message.
                if (sentUser && sentPassword)
                    throw new DeviceException("The login was refused (wrong user name or password).");
                await ch.SendAsync(device.User + "\r", ct);
                sentUser = true;
            }
            else if (AnyKey.IsMatch(buf) && !PromptAt(buf, null))
            {
                // A pause screen ("Press any key"), for example before a device shows its login page.
                await ch.SendAsync("\r", ct);
            }
            else
            {
                if (PromptAt(buf, null))
                {
                    // Extra Enters sent while waiting may still be answered with more prompts; let those finish
                    // before the first command goes in, or they end up inside the configuration.
                    if (poked)
                        await DrainAsync(ch, ct);
                    // Trimmed, because later prompts are compared with exact equality after
                    // trimming.
                    return last.Trim();
                }

                // After a bare Enter a banner page can stay quiet for a while and then name the user by
                // itself; sending another Enter straight away would put a second one before the prompt.
                if (string.IsNullOrWhiteSpace(buf) || LooksLikeBannerArt(last))
                {
                    // Waits once for up to _pokeAfter. If text arrives, it is added to this
                    // round's text and checked again before any Enter is sent.
                    var waited = await ch.ReceiveAsync(_pokeAfter, ct);
                    if (waited.Length > 0)
                    {
                        pending = buf + waited;
                        continue;
                    }
                }

                await ch.SendAsync("\r", ct);
                poked = true;
            }
        }
        throw new DeviceException("Could not get a command prompt from the device.");
    }

    /// <summary>Receives until the stream has stayed quiet for two <see cref="_idle"/> windows in a row.</summary>
    private async Task DrainAsync(IShellChannel ch, CancellationToken ct)
    {
        // Two empty receives in a row, with the default settings about 800 ms of silence.
        var quiet = 0;
        while (quiet < 2)
        {
            string got;
            // A connection error simply ends the drain; the next send or read will report it.
            try { got = await ch.ReceiveAsync(_idle, ct); }
            catch (DeviceException) { break; }
            quiet = got.Length == 0 ? quiet + 1 : 0;
        }
    }

    private async Task<string> RunCommandAsync(IShellChannel ch, string command, string prompt, CancellationToken ct)
    {
        await ch.SendAsync(command + "\r", ct);
        // Completion needs the exact login prompt, so a prompt-like line inside the configuration
        // does not end the read.
        return Clean(await ReadAsync(ch, b => PromptAt(b, prompt), ct, _commandTimeout, answerPager: true), command, prompt);
    }

    private async Task<string> ReadAsync(IShellChannel ch, Func<string, bool> done, CancellationToken ct, TimeSpan timeout, bool answerPager = false, string initial = "")
    {
        var sb = new StringBuilder(initial);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            string got;
            try
            {
                // An empty result means one _idle window passed with no text.
                got = await ch.ReceiveAsync(_idle, ct);
            }
            catch (DeviceException) when (sb.Length > 0 && done(sb.ToString()))
            {
                // The connection ended with a finished answer in hand: keep the text instead of throwing it away.
                break;
            }
            // After appending, the next checks run in this order. Pager text is answered only when
            // new text came in, so one pause gets one space. The done test runs only after a quiet
            // window. The deadline is checked last, and not in a round where a pager was answered.
            sb.Append(got);
            // Checked as it grows, not only at the end: a device that reprints rather than pausing would
            // otherwise keep buffering until the whole command timeout ran out.
            if (sb.Length > MaxOutputChars)
                throw new DeviceException("The device sent too much text (more than "
                    + (MaxOutputChars / 1_000_000) + " million characters) without finishing the command, so SwitchKeep stopped reading. The device may be misbehaving or the output is not a configuration.");
            // The buffer can be large; only the end is needed to recognise the conditions.
            var tail = sb.Length <= TailChars ? sb.ToString() : sb.ToString(sb.Length - TailChars, TailChars);

            // Even with paging switched off a device may page: a space moves on, and the pause text stays
            // out of the capture because PromptAt does not recognise it as a prompt.
            if (answerPager && got.Length > 0 && Pager.IsMatch(LastLine(tail)))
                await ch.SendAsync(" ", ct);
            else if (got.Length == 0 && done(tail))
                break;
            else if (DateTime.UtcNow > deadline)
                throw new DeviceException("The device did not finish answering in " + (int)timeout.TotalSeconds + " seconds.");
        }
        return sb.ToString();
    }

    private static bool PromptAt(string buffer, string? prompt)
    {
        var last = LastLine(buffer);
        if (last.Length == 0)
            return false;
        // With a known prompt the match is exact after trimming. Without one, any shell-looking
        // line that is not a login prompt or banner art counts.
        if (prompt is { Length: > 0 })
            return last.Trim() == prompt;
        // The login screens must not be mistaken for a shell, and neither must the text that ends with a
        // # inside a block of ASCII art.
        return GenericPrompt.IsMatch(last) && !PasswordPrompt.IsMatch(last) && !UserPrompt.IsMatch(last)
            && !LooksLikeBannerArt(last);
    }

    /// <summary>True when the line is blank or made of symbols only (the "####" wall of a printed banner).</summary>
    private static bool LooksLikeBannerArt(string line)
    {
        var trimmed = line.Trim();
        // For example, "" and "#####" count as banner art, but "sw1#" does not.
        return trimmed.Length == 0 || !trimmed.Any(char.IsLetterOrDigit);
    }

    /// <summary>Last line of what has been received so far, stripped of cursor-control text.</summary>
    public static string LastLine(string text)
    {
        // Only '\n' is trimmed. Text ending in "\r\n" keeps its '\r', which becomes the cut, so
        // the last line comes out empty.
        var t = text.TrimEnd('\n');
        // A bare '\r' counts as a line start too, so text overprinted after a carriage return is
        // what gets checked.
        var cut = Math.Max(t.LastIndexOf('\n'), t.LastIndexOf('\r'));
        return StripControl(cut >= 0 ? t[(cut + 1)..] : t);
    }

    /// <summary>
    /// Backspaces are dropped, not applied. Render applies them when cleaning.
    /// </summary>
    private static string StripControl(string s) => Ansi.Replace(s, "").Replace("\b", "");

    /// <summary>Removes the echoed command line at the top and the prompt left at the bottom, keeps every line intact.</summary>
    public static string Clean(string raw, string command, string prompt)
    {
        // Escape sequences are removed before rendering, so they take up no columns.
        var text = Render(Ansi.Replace(raw, ""));
        text = Pager.Replace(text, "");
        var lines = text.Split('\n').Select(l => l.TrimEnd()).ToList();
        // The echo is removed only when the first line contains the command, ignoring case.
        if (lines.Count > 0 && lines[0].Contains(command, StringComparison.OrdinalIgnoreCase))
            lines.RemoveAt(0);
        // Trailing blank lines and lines equal to the prompt are dropped; blank lines inside the
        // text stay.
        while (lines.Count > 0 && (lines[^1].Trim().Length == 0 || lines[^1].Trim() == prompt))
            lines.RemoveAt(lines.Count - 1);
        // The result always ends in exactly one "\n". An empty capture comes back as "\n".
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// What the text would look like on a terminal: a device that redraws its prompt moves the cursor back
    /// and overprints, and without the overprinting a repeated prompt would survive cleaning and sit inside
    /// the saved configuration.
    /// </summary>
    public static string Render(string s)
    {
        var output = new StringBuilder();
        var line = new List<char>();
        var col = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            switch (c)
            {
                // NUL characters are dropped and take up no column.
                case '\0':
                    break;
                case '\n':
                    output.Append(new string(line.ToArray())).Append('\n');
                    line.Clear();
                    col = 0;
                    break;
                case '\r':
                    // "\r\n" counts as one line end. A lone '\r' goes back to column 0, so
                    // "abc\rX\n" renders as "Xbc".
                    if (i + 1 < s.Length && s[i + 1] == '\n')
                        break;
                    col = 0;
                    break;
                case '\b':
                    // Moves left without erasing; the next character overwrites. "ab\bX" renders
                    // as "aX".
                    if (col > 0)
                        col--;
                    break;
                default:
                    if (col < line.Count)
                        line[col] = c;
                    else
                        line.Add(c);
                    col++;
                    break;
            }
        }
        // A last line with no trailing newline is still kept.
        output.Append(new string(line.ToArray()));
        return output.ToString();
    }
}
