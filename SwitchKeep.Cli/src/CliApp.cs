/*
 * Runs the SwitchKeep command line: RunAsync takes the first word as a command and hands the
 * remaining arguments to one handler per command, which returns the process exit code. Each
 * handler parses its options with Parse, naming the options it accepts so that any other option is
 * an error. Most handlers then load the settings, find a device, and save the settings again after
 * any change. The error writer is stored in an AsyncLocal before any handler runs, so settings
 * warnings and search failures reach the right caller. ArgumentException, file-system and
 * decryption failures thrown anywhere below become a message and exit code 2.
 */
using System.Security.Cryptography;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using SwitchKeep.Core.Licensing;

namespace SwitchKeep.Cli;

/// <summary>Everything the command line does. SwitchKeep never changes a
/// device: it only runs show commands and saves their output.</summary>
public static class CliApp
{
    /// <summary>The text shown by help (and as a hint on any usage error).
    /// Kept in text form so it can be checked without running the CLI.</summary>
    public const string Usage = """
        SwitchKeep command line

          switchkeep-cli add --name <label> --host <host> --vendor cisco|aruba|fortinet [--protocol ssh|telnet] [--port <n>] --user <login>
                             --password-env <VAR> [--enable-password-env <VAR>] [--group <text>]
                             [--time HH:mm] [--day daily|mon|tue|wed|thu|fri|sat|sun]
              Every device has its own backup time (default: the next free 5-minute slot from 02:00).
          switchkeep-cli set --device <name> [--time HH:mm] [--day daily|mon|...|sun]
          switchkeep-cli settings [--retention all|last:N|days:N]
              Shows or sets how many versions a paid edition keeps per device (the newest is always kept; the free
              edition keeps only the newest). Default: all.
          switchkeep-cli list
          switchkeep-cli backup [--device <name> | --all] [--no-alert-mail]
              No option: backs up the devices whose time has come (run it every few minutes, for example from Task
              Scheduler; each device runs once per day or week). --device backs up one device, --all every device,
              whatever the time. Exit code 0 = no change, 10 = changed, 3 = a backup failed,
              4 = a device was skipped (over the plan's device limit; 3 wins over 4, 4 over 10).
          switchkeep-cli versions --device <name>
          switchkeep-cli diff --device <name> [--from <versionId>] [--to <versionId>] [--show-secrets]
          switchkeep-cli show --device <name> [--version <versionId>] [--show-secrets]
          switchkeep-cli search <text> [--regex] [--show-secrets]
          switchkeep-cli remove --device <name> [--delete-history | --keep-history]
              Saved versions are kept unless --delete-history is given (never asks, so it is safe in scheduled runs).
          switchkeep-cli license status | trial <email> | activate <key> <email>

        SwitchKeep never changes a device: it only runs show commands.
        """;

    // Where 'search' writes its failures (a damaged saved history at
    // least), AsyncLocal so a CLI host in the same process never mixes
    // two callers' output.
    private static readonly AsyncLocal<TextWriter?> ErrorWriter = new();

    /// <summary>
    /// Returns the exit code for one command line. Only the backup handler receives the
    /// cancellation token.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct = default)
    {
        // Help needs no licence or settings, so it is answered before anything else is touched.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            // An empty command line is a usage error (2), while an explicit help request succeeds
            // (0).
            return args.Length == 0 ? 2 : 0;
        }

        // Set before the try so that LoadSettings and Search, which have no error parameter, write
        // to this caller's error stream.
        ErrorWriter.Value = error;
        try
        {
            // The licence state the paid features depend on.
            AppLicense.Initialize();
            // Backup and search depend on the licence: check it again when due.
            if (args[0].ToLowerInvariant() is "backup" or "search")
                await AppLicense.RevalidateIfDueAsync();
            // args[1..] drops the command word. With only the command given, it is an empty array,
            // so each handler still gets a valid argument list.
            return args[0].ToLowerInvariant() switch
            {
                "add" => Add(args[1..], output),
                "set" => Set(args[1..], output),
                "settings" => SettingsCmd(args[1..], output),
                "list" => List(args[1..], output),
                "backup" => await BackupAsync(args[1..], output, error, ct),
                "versions" => Versions(args[1..], output),
                "diff" => Diff(args[1..], output),
                "show" => Show(args[1..], output),
                "search" => Search(args[1..], output),
                "remove" => Remove(args[1..], output),
                "license" => await LicenseAsync(args[1..], output, error),
                _ => Fail(error, $"Unknown command '{args[0]}'."),
            };
        }
        catch (ArgumentException ex) { return Fail(error, ex.Message); }
        // The data folder is locked or missing, or the saved passwords are
        // encrypted for an account that cannot read them: say so plainly
        // instead of dumping a stack trace, so a scheduled run's email or
        // log line means something.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The data folder path is included so the message shows which folder failed, even in
            // an unattended run.
            return Fail(error, "SwitchKeep cannot read or write its data folder ("
                + Paths.Root + "): " + ex.Message
                + " Check the folder's permissions and free space, or set SWITCHKEEP_DATA to a folder you can write to.");
        }
        catch (CryptographicException)
        {
            // Caught separately from IOException because this failure needs a different remedy:
            // running as the Windows user who saved the passwords.
            return Fail(error, "The saved passwords cannot be read in this session: they are encrypted for the Windows user "
                + "who entered them. Run the command as that user, in a session with the user profile loaded "
                + "(Task Scheduler: 'Run only when user is logged on', or 'Run whether user is logged on or not' "
                + "with the password saved).");
        }
    }

    /// <summary>What the CLI uses: the loaded settings, reporting an
    /// unreadable file instead of quietly working with an empty list.</summary>
    private static AppSettings LoadSettings()
    {
        // LoadChecked yields the settings together with an optional problem text. The settings are
        // returned even when there is a problem, so the command continues after the warning.
        var load = SettingsStore.LoadChecked();
        // Nothing is written when RunAsync has not set a writer for this flow.
        if (load.Problem != null) ErrorWriter.Value?.WriteLine("Warning: " + load.Problem);
        return load.Settings;
    }

    /// <summary>
    /// Every usage failure ends here, so it always returns exit code 2 and always adds the pointer
    /// to help.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine("Run 'switchkeep-cli help' for the commands.");
        return 2;
    }

    // Options whose presence alone means yes (no value follows them).
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
        { "regex", "show-secrets", "no-alert-mail", "delete-history", "keep-history", "all" };

    /// <summary>Splits "--name value" pairs from the plain words. Everything
    /// written after "--" is kept as plain words even when it starts with
    /// "--".</summary>
    internal static (Dictionary<string, string> Options, List<string> Words) Parse(string[] args, params string[]? allowed)
    {
        // Option names are matched case-insensitively, so --Device and --device fill the same key.
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var words = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // Everything after a bare "--" is taken literally. For example, `search -- --all`
            // searches for the text "--all".
            if (args[i] == "--")
            {
                words.AddRange(args[(i + 1)..]);
                break;
            }
            // Any argument not starting with "--" is a plain word. A single-dash "-x" counts as a
            // word too.
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) { words.Add(args[i]); continue; }
            // Strips the two leading dashes. "--device" is stored under "device".
            var name = args[i][2..];
            // A call with no allowed names (as List makes) passes an empty array, not null, so
            // every option is rejected there. Only an explicit null would accept every option.
            if (allowed != null && !allowed.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Unknown option --{name}.");
            // A flag is stored as "1" and takes no value. It must still be in the caller's allowed
            // list, because that check runs first.
            if (Flags.Contains(name)) { options[name] = "1"; continue; }
            // A value-taking option as the last argument has nothing to read, so it is an error
            // rather than an empty value.
            if (i + 1 >= args.Length) throw new ArgumentException($"--{name} needs a value.");
            // The next argument is taken as the value even if it starts with "--". A repeated
            // option keeps its last value. For example, ["--device","sw1","--all"] gives
            // device=sw1 and all=1.
            options[name] = args[++i];
        }
        return (options, words);
    }

    /// <summary>
    /// Lower-cased first, so "Cisco", "IOS" and "ios" all select CiscoIos.
    /// </summary>
    internal static Vendor ParseVendor(string text) => text.ToLowerInvariant() switch
    {
        "cisco" or "ciscoios" or "ios" => Vendor.CiscoIos,
        "aruba" or "procurve" or "hp" or "arubaosswitch" => Vendor.ArubaOsSwitch,
        "fortinet" or "fortigate" => Vendor.Fortinet,
        _ => throw new ArgumentException($"Unknown vendor '{text}'. Use cisco, aruba or fortinet."),
    };

    // The device to work with: its name (the label), its host address, or the GUI's id.
    private static DeviceConfig Find(AppSettings s, string? name) =>
        string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("--device is required.")
        : s.Devices.FirstOrDefault(d => d.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)
            || d.Host.Equals(name, StringComparison.OrdinalIgnoreCase) || d.Id == name)
          ?? throw new ArgumentException($"No device named '{name}'. 'switchkeep-cli list' shows them.");

    /// <summary>
    /// Builds the device, checks everything that can refuse, then stores the credentials and saves.
    /// A refusal therefore leaves nothing behind.
    /// </summary>
    private static int Add(string[] args, TextWriter output)
    {
        // Only these options are accepted. A typo such as --hostname fails in Parse instead of
        // being ignored.
        var (o, _) = Parse(args, "name", "host", "vendor", "protocol", "port",
            "user", "password-env", "enable-password-env", "group", "time", "day");
        // A required option that is missing or only whitespace is an error.
        string Need(string k) => o.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v : throw new ArgumentException($"--{k} is required.");
        var device = new DeviceConfig
        {
            Name = Need("name"), Host = Need("host"), Vendor = ParseVendor(Need("vendor")),
            User = Need("user"),
            Group = o.GetValueOrDefault("group", ""),
        };
        // Only "telnet" (any case) chooses Telnet. Any other value, or none, gives SSH.
        device.Protocol = o.GetValueOrDefault("protocol", "ssh").Equals("telnet", StringComparison.OrdinalIgnoreCase)
            ? DeviceProtocol.Telnet : DeviceProtocol.Ssh;
        // With no --port, the port follows the chosen protocol. A given port must parse as 1 to
        // 65535. For example, "0" or "70000" is refused with the value quoted.
        device.Port = o.TryGetValue("port", out var p)
            ? (int.TryParse(p, out var n) && n is > 0 and < 65536 ? n
                   : throw new ArgumentException($"--port must be a number from 1 to 65535 (got '{p}')."))
            : DeviceConfig.DefaultPort(device.Protocol);
        // The schedule is parsed before the settings are loaded, so a bad --time or --day fails
        // without reading any files.
        var (at, day) = ParseSchedule(o);

        // Passwords come from named environment variables, never from the command line itself. The
        // option names the variable to read.
        var passwordVar = Need("password-env");
        var password = Environment.GetEnvironmentVariable(passwordVar);
        // An unset variable and an empty one are refused alike.
        if (string.IsNullOrEmpty(password)) throw new ArgumentException($"The environment variable {passwordVar} is empty or not set.");
        // Everything that can refuse is checked before anything is saved.
        var settings = LoadSettings();
        // The name clash is checked against the loaded device list before any credential is
        // written.
        if (DeviceNames.Conflict(settings.Devices, device) != null)
            throw new ArgumentException($"A device named '{device.DisplayName}' already exists.");
        // Stays null when no enable password is asked for. In that case no ":enable" credential is
        // stored and UsesEnablePassword stays at its default.
        string? enablePassword = null;
        if (o.TryGetValue("enable-password-env", out var enableVar))
        {
            enablePassword = Environment.GetEnvironmentVariable(enableVar);
            if (string.IsNullOrEmpty(enablePassword)) throw new ArgumentException($"The environment variable {enableVar} is empty or not set.");
            device.UsesEnablePassword = true;
        }

        // The backup time given with --time/--day, if any.
        device.BackupAt = at;
        // Both are null when not given. InitializeNew runs after them, so it sees exactly what the
        // user asked for.
        device.BackupDay = day;
        // Given the whole settings and the current local time, not just the device.
        DeviceSchedule.InitializeNew(settings, device, DateTime.Now);
        // Credentials are keyed by the device Id. The enable password uses "<Id>:enable", the same
        // key Remove deletes.
        CredentialStore.Set(device.Id, password);
        if (enablePassword != null) CredentialStore.Set($"{device.Id}:enable", enablePassword);
        // The device is added to the list only after its credentials are stored, then saved in one
        // write below.
        settings.Devices.Add(device);

        SettingsStore.Save(settings);
        // The confirmation reads the schedule back through Describe, so it shows the time
        // InitializeNew settled on.
        output.WriteLine($"Added {device.DisplayName} ({VendorProfile.For(device.Vendor).DisplayName}, {device.Protocol} port {device.Port}), backup time {DeviceSchedule.Describe(settings, device)}.");
        if (device.Protocol == DeviceProtocol.Telnet)
            output.WriteLine("Note: telnet sends the login and the configuration in clear text. Use SSH where the device allows it.");
        return 0;
    }

    /// <summary>
    /// Prints the retention line, then one row per device: status, last success, version count and
    /// schedule.
    /// </summary>
    private static int List(string[] args, TextWriter output)
    {
        // Called only to reject options. Stray words are ignored.
        Parse(args);
        var s = LoadSettings();
        var store = new ConfigStore(Paths.ConfigDir);
        // The two checks split the empty and non-empty cases. The retention line appears only when
        // there are devices to apply it to.
        if (s.Devices.Count == 0) output.WriteLine("No devices yet. Add one with 'switchkeep-cli add' or in the window.");
        if (s.Devices.Count > 0)
            output.WriteLine("Retention: " + RetentionPolicy.FromSettings(s).Describe()
                + " (paid editions; the free edition keeps only the newest).");
        foreach (var d in s.Devices)
        {
            var status = store.LoadStatus(d.Id);
            // Fixed-width columns keep the rows aligned. A device with no successful backup shows
            // "never".
            output.WriteLine($"{d.DisplayName,-24} {d.Host,-20} {VendorProfile.For(d.Vendor).DisplayName,-24} {status.LastResult,-10} {status.LastSuccessUtc?.ToLocalTime().ToString("g") ?? "never"}  versions: {store.List(d.Id).Count}  time: {DeviceSchedule.Describe(s, d)}");
        }
        return 0;
    }

    /// <summary>
    /// Chooses the devices, shows and records any licence notice, runs the backups, pins new host
    /// keys, and sends alerts. It then folds all outcomes into one exit code.
    /// </summary>
    private static async Task<int> BackupAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        // --device takes a value, while --no-alert-mail and --all are flags.
        var (o, _) = Parse(args, "device", "no-alert-mail", "all");
        if (o.ContainsKey("device") && o.ContainsKey("all")) throw new ArgumentException("Use either --device or --all, not both.");
        var settings = LoadSettings();
        // An empty device list is a usage error (2), not "no change" (0), in every mode.
        if (settings.Devices.Count == 0) { error.WriteLine("No devices to back up."); return 2; }
        // No option: the devices whose backup time has come (the automatic
        // backup). --device and --all keep doing what their names say: one
        // device whatever the time, or all of them at once.
        var due = !o.ContainsKey("device") && !o.ContainsKey("all");
        // --device picks one device, whatever its schedule. Otherwise the due devices are used in
        // scheduled mode, and a copy of the whole list for --all.
        var devices = o.TryGetValue("device", out var which) ? new List<DeviceConfig> { Find(settings, which) }
            : due ? DeviceSchedule.Due(settings, DateTime.Now) : settings.Devices.ToList();
        // A missing trial-days value is passed as int.MaxValue, so it never looks like a trial
        // about to end.
        var notice = LicenseNotices.Next(settings, AppLicense.IsPaidEdition,
            AppLicense.Core.IsTrialActive, AppLicense.Core.TrialDaysRemaining ?? int.MaxValue);
        if (notice is not null) output.WriteLine("Notice: " + notice);
        // Only the scheduled mode records run times. --device and --all leave the schedule
        // untouched.
        if (due)
        {
            if (devices.Count == 0)
            {
                // A notice just shown must be remembered too, or every
                // idle run shows it all over again.
                if (notice is not null) SettingsStore.Save(settings);
                output.WriteLine("No device is due now.");
                return 0;
            }
            // So the next check does not run them again, and so a second run
            // started now does not pick the same handful up a second time.
            // Saved before anything connects.
            DeviceSchedule.MarkRun(devices, DateTime.Now);
            SettingsStore.Save(settings);
        }
        else if (notice is not null) SettingsStore.Save(settings);
        // The credential callback only reports whether a key exists. The licence and retention
        // lambdas are read when the runner calls them, not fixed here.
        var runner = new BackupRunner(new BackupService(new ConfigStore(Paths.ConfigDir), new DefaultChannelFactory(),
            key => CredentialStore.TryGet(key, out _)),
            () => AppLicense.IsPaidEdition,
            DevicePlan.Current,
            () => RetentionPolicy.FromSettings(settings));
        // Spacing between starts is set only for a scheduled run with more than one device. A
        // single device or a manual run starts without it.
        if (due && devices.Count > 1) runner.StartSpacing = DeviceSchedule.CatchUpSpacing;
        // Each outcome is printed as it arrives. The full device list is passed alongside the
        // devices to run.
        var outcomes = await runner.RunAsync(devices, outcome =>
            output.WriteLine($"{outcome.Device.DisplayName,-24} {outcome.Status,-9} {outcome.Message}"), ct, settings.Devices);

        // Host keys seen for the first time are pinned to their devices.
        bool pinned = false;
        // A key is pinned only when the backup reported one and the device had none. An existing
        // pin is never replaced here.
        foreach (var outcome in outcomes.Where(o => o.HostKeySha256.Length > 0 && o.Device.HostKeySha256.Length == 0))
        {
            // The key is written to the settings entry with the same Id, which is what gets saved
            // below.
            settings.Devices.First(d => d.Id == outcome.Device.Id).HostKeySha256 = outcome.HostKeySha256;
            pinned = true;
        }
        // Saved only if something was pinned, so a run with no new keys does not rewrite the
        // settings.
        if (pinned) SettingsStore.Save(settings);

        // Alert mail goes out only on a paid edition and only without --no-alert-mail.
        if (!o.ContainsKey("no-alert-mail") && AppLicense.IsPaidEdition)
        {
            var alerted = await Alerts.SendAsync(new SmtpMailSender(), settings.Alerts,
                CredentialStore.TryGet("smtp", out _), outcomes, ct,
                new PendingAlerts(Paths.PendingAlertsFile));
            // A non-null result is a message about sending the alerts. It goes to the error stream
            // without changing the exit code.
            if (alerted != null) error.WriteLine(alerted);
        }
        // Precedence is Failed (3), then Skipped (4), then Changed (10). For example, one Failed
        // and two Changed outcomes give 3.
        if (outcomes.Any(o => o.Status == BackupStatus.Failed)) return 3;
        if (outcomes.Any(o => o.Status == BackupStatus.Skipped)) return 4;
        return outcomes.Any(o => o.Status == BackupStatus.Changed) ? 10 : 0;
    }

    private static int Versions(string[] args, TextWriter output)
    {
        var (o, _) = Parse(args, "device"); var device = Find(LoadSettings(), o.GetValueOrDefault("device"));
        // Printed in reverse of the store's order. Diff treats the last entry in that order as the
        // default --to.
        foreach (var v in new ConfigStore(Paths.ConfigDir).List(device.Id).AsEnumerable().Reverse())
            output.WriteLine($"{v.Id}  {v.CapturedUtc.ToLocalTime():g}  {v.Lines} lines" + (v.ChangedBy.Length > 0 ? $"  changed by {v.ChangedBy}" : ""));
        return 0;
    }

    private static int Diff(string[] args, TextWriter output)
    {
        var (o, _) = Parse(args, "device", "from", "to", "show-secrets");
        var device = Find(LoadSettings(), o.GetValueOrDefault("device"));
        var store = new ConfigStore(Paths.ConfigDir);
        var versions = store.List(device.Id);
        // Without --from, two versions are needed for the default pair. With --from, a single
        // saved version can be compared.
        if (versions.Count < 2 && !o.ContainsKey("from")) throw new ArgumentException("This device has fewer than two saved versions.");
        // --to defaults to the last listed version. An Id not in the list is an error, not an
        // empty comparison.
        var to = o.TryGetValue("to", out var toId) ? versions.FirstOrDefault(v => v.Id == toId) ?? throw new ArgumentException("Unknown --to version.") : versions[^1];
        // --from defaults to the one before it. For example, with v1, v2, v3 listed, the default
        // diff is v2 -> v3.
        var from = o.TryGetValue("from", out var fromId) ? versions.FirstOrDefault(v => v.Id == fromId) ?? throw new ArgumentException("Unknown --from version.") : versions[^2];
        var diff = ConfigDiff.Compute(store.Read(device.Id, from.Id), store.Read(device.Id, to.Id));
        output.WriteLine($"{device.DisplayName}: {from.Id} -> {to.Id}: {diff.Added} added, {diff.Removed} removed" + (to.ChangedBy.Length > 0 ? $", changed by {to.ChangedBy}" : ""));
        // Secret lines in the diff are masked unless --show-secrets is given.
        output.Write(ConfigDiff.ToUnified(diff, mask: !o.ContainsKey("show-secrets")));
        return 0;
    }

    private static int Show(string[] args, TextWriter output)
    {
        var (o, _) = Parse(args, "device", "version", "show-secrets");
        var device = Find(LoadSettings(), o.GetValueOrDefault("device"));
        var store = new ConfigStore(Paths.ConfigDir);
        // --version must name one of the device's listed versions. Without it, the latest is
        // shown, and a device with no backup is an error.
        var info = o.TryGetValue("version", out var id) ? store.List(device.Id).FirstOrDefault(v => v.Id == id) ?? throw new ArgumentException("Unknown --version.") : store.Latest(device.Id) ?? throw new ArgumentException("No backup yet.");
        var text = store.Read(device.Id, info.Id);
        // Secrets stay masked unless --show-secrets is given.
        output.Write(o.ContainsKey("show-secrets") ? text : SecretMasker.MaskText(text));
        return 0;
    }

    /// <summary>
    /// Searches every device's stored configurations for a text or regular expression. This is a
    /// paid feature.
    /// </summary>
    private static int Search(string[] args, TextWriter output)
    {
        var (o, words) = Parse(args, "regex", "show-secrets");
        // All plain words are the search text. Options are not part of it.
        if (words.Count == 0) throw new ArgumentException("Give the text to search for.");
        // Joined with single spaces, so `search ip  route` and `search "ip route"` look for the
        // same text.
        string text = string.Join(' ', words);
        // An invalid pattern fails here, before anything stored is read:
        // the user gets the pattern error, not a misleading device error.
        if (o.ContainsKey("regex"))
        {
            var error = ConfigSearch.RegexError(text);
            if (error != null) throw new ArgumentException("That is not a valid regular expression: " + error);
        }
        // Settings are loaded before the licence check, so a settings warning is still printed on
        // the free edition.
        var s = LoadSettings();
        // The free edition gets exit code 2 here, after the pattern has already been validated.
        if (!AppLicense.IsPaidEdition)
        {
            output.WriteLine("Search across configurations needs a license or the free trial.");
            return 2;
        }
        // Failures met while reading stored history go to the caller's error stream through the
        // notice callback. The hits still go to output.
        var hits = ConfigSearch.Search(new ConfigStore(Paths.ConfigDir), s.Devices,
            text, o.ContainsKey("regex"), maskSecrets: !o.ContainsKey("show-secrets"),
            notice: msg => ErrorWriter.Value?.WriteLine(msg));
        // Each hit is printed as device:line: text, with secrets masked unless --show-secrets was
        // given.
        foreach (var h in hits) output.WriteLine($"{h.Device.DisplayName}:{h.LineNo}: {h.Text}");
        output.WriteLine($"{hits.Count} match(es).");
        return 0;
    }

    /// <summary>
    /// A null in the result means the option was not given. It does not mean "clear".
    /// </summary>
    private static (string? At, DayOfWeek? Day) ParseSchedule(Dictionary<string, string> o)
    {
        string? at = null;
        DayOfWeek? day = null;
        if (o.TryGetValue("time", out var t))
            at = DeviceSchedule.NormalizeTime(t) ?? throw new ArgumentException($"--time must be a time of day as HH:mm, for example 02:30 (got '{t}').");
        // An unreadable --day is an error. When --day is absent, day stays null.
        if (o.TryGetValue("day", out var d) && !DeviceSchedule.TryParseDay(d, out day))
            throw new ArgumentException($"--day must be daily or a weekday such as mon or friday (got '{d}').");
        return (at, day);
    }

    private static int Set(string[] args, TextWriter output)
    {
        var (o, _) = Parse(args, "device", "time", "day");
        // At least one of the two must be given. A bare `set --device x` changes nothing and is
        // refused.
        if (!o.ContainsKey("time") && !o.ContainsKey("day")) throw new ArgumentException("Give --time HH:mm and/or --day.");
        var (at, day) = ParseSchedule(o);
        var settings = LoadSettings();
        var device = Find(settings, o.GetValueOrDefault("device"));
        // Only what was given changes: a time without --day keeps the day, and
        // --day without --time keeps the time.
        DeviceSchedule.SetSchedule(settings, device, at ?? device.BackupAt,
            o.ContainsKey("day") ? day : device.BackupDay, DateTime.Now);
        // Saved after SetSchedule, so the line printed below shows the stored schedule.
        SettingsStore.Save(settings);
        output.WriteLine(device.DisplayName + ": backup time " + DeviceSchedule.Describe(settings, device) + ".");
        return 0;
    }

    private static int SettingsCmd(string[] args, TextWriter output)
    {
        // Without --retention, this only prints the current policy.
        var (o, _) = Parse(args, "retention");
        var settings = LoadSettings();
        if (o.TryGetValue("retention", out var text))
        {
            // The text must parse as all, last:N or days:N. N's upper bound comes from
            // RetentionPolicy.MaxValue.
            if (!RetentionPolicy.TryParse(text, out var policy))
                throw new ArgumentException($"--retention must be all, last:N or days:N with N from 1 to {RetentionPolicy.MaxValue} (got '{text}').");
            // Stored as the parsed policy's ToString(), not the user's raw text.
            settings.Retention = policy.ToString();
            SettingsStore.Save(settings);
        }
        // Printed whether or not anything changed. After a change, it shows the policy just saved.
        output.WriteLine("Retention: " + RetentionPolicy.FromSettings(settings).Describe()
            + ". Paid editions only; the newest version is always kept, and the free edition keeps only the newest.");
        return 0;
    }

    /// <summary>Removes a device. Its saved version history is deleted along
    /// with it only when asked (<c>--delete-history</c>), because history of a
    /// decommissioned device is often the last record of what it was; the
    /// credentials go either way. A command never asks, so a scheduled run
    /// stays safe: the history survives unless the flag says otherwise.</summary>
    private static int Remove(string[] args, TextWriter output)
    {
        var (o, _) = Parse(args, "device", "delete-history", "keep-history");
        // --keep-history is already the default and only conflicts with --delete-history.
        if (o.ContainsKey("delete-history") && o.ContainsKey("keep-history"))
            throw new ArgumentException("Use either --delete-history or --keep-history, not both.");
        var settings = LoadSettings();
        var device = Find(settings, o.GetValueOrDefault("device"));

        // The device leaves the settings first. Its credentials and history are handled after the
        // save.
        settings.Devices.Remove(device);
        SettingsStore.Save(settings);
        // Both credential keys written by Add are removed, whether or not the device used an
        // enable password.
        CredentialStore.Remove(device.Id);
        CredentialStore.Remove($"{device.Id}:enable");

        if (o.ContainsKey("delete-history"))
        {
            // DeleteHistory returns a message when something goes wrong and null on success.
            // Either way the device is already removed and the exit code stays 0.
            var error = new ConfigStore(Paths.ConfigDir).DeleteHistory(device.Id, device.DisplayName,
                new PendingAlerts(Paths.PendingAlertsFile), Paths.ReportDir);
            output.WriteLine("Removed " + device.DisplayName + ". " + (error ?? "Its saved configuration history was deleted."));
        }
        else
        {
            // The kept history lies in a folder named by the device Id under the config folder.
            var folder = Path.Combine(Paths.ConfigDir, device.Id);
            output.WriteLine($"Removed {device.DisplayName}. Its saved history was kept in {folder}; add --delete-history to delete it.");
        }
        return 0;
    }

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        // A missing subcommand gives null, which falls through to the usage message.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                output.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : "Free edition: manual backup of 3 devices, newest version only.");
                return 0;
            // The trial takes exactly one argument, the email. Any other count falls to the usage
            // message.
            case "trial" when args.Length == 2:
                var (trialOk, trialMessage) = await AppLicense.StartTrialAsync(args[1], msg => output.WriteLine(msg));
                if (!trialOk) { error.WriteLine(trialMessage); return 2; }
                break;
            // Activation takes exactly a key and an email, in that order.
            case "activate" when args.Length == 3:
                var (ok, message) = await AppLicense.ActivateAsync(args[1], args[2], msg => output.WriteLine(msg));
                if (!ok) { error.WriteLine(message); return 2; }
                break;
            default: return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
        }
        // Reached only after a successful trial or activation, to show the licence state that
        // results.
        output.WriteLine(AppLicense.StatusText());
        return 0;
    }
}
