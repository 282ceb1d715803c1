/*
 * Main window of the program. It builds the tabs for devices, version history and diffs, search,
 * settings, license and about, and keeps a single AppSettings object that the handlers change in
 * place and save through PersistSettings under _saveLock. A one-minute timer merges settings
 * written by another instance, refreshes the license, shows notices and starts due scheduled
 * backups. Manual and scheduled runs both go through BackupAsync and BackupRunner; their outcomes
 * then pin new host keys, write a summary line and send alerts. Closing the window hides it to the
 * tray while paid scheduled backups are on, and otherwise shuts the timer and tray icon down.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Serilog;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;
using SwitchKeep.Core;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using SwitchKeep.Core.Licensing;
using SwitchKeep.Core.Scheduling;
using SwitchKeep.Core.Updates;
using WinTimer = System.Windows.Forms.Timer;

namespace SwitchKeep.UI;

/// <summary>
/// The form holds the settings, the backup service and runner, and every control as fields, so all
/// handlers share one state; async continuations resume on the UI thread through the form's
/// synchronization context.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1031:Do not catch general exception types",
    Justification = "UI handlers report problems to the user rather than crash the form")]
[SuppressMessage(
    "Performance",
    "CA1849:Call async methods when in an async method",
    Justification = "GUI code blocks for short local file operations and status updates")]
[SuppressMessage(
    "Naming",
    "CA1707:Identifiers should not contain underscores",
    Justification = "Hungarian-style UI control names are the established convention in this codebase")]
[SuppressMessage(
    "Globalization",
    "CA1305:Specify IFormatProvider",
    Justification = "Date and number formatting uses the current culture whose output can be embedded in UI strings or file names")]
[SuppressMessage(
    "Reliability",
    "CA2000:Dispose objects before losing scope",
    Justification = "Controls are owned by the form control tree, which disposes the form and all child controls")]
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "The form is the UI composition root that wires all subsystems")]
internal sealed class MainForm : Form
{
    /// <summary>
    /// One store rooted at the configuration directory serves version lists, version text,
    /// per-device status and history deletion, and is also handed to the BackupService built in the
    /// constructor.
    /// </summary>
    private readonly ConfigStore _store = new(Paths.ConfigDir);
    /// <summary>
    /// Field initializers run before the constructor body, so the settings are read from disk
    /// before any control is built; a Problem found here is shown once the window appears.
    /// </summary>
    private readonly SettingsLoad _loaded = SettingsStore.LoadChecked();
    /// <summary>
    /// The one settings object the whole form works on; merges from other instances are applied
    /// into it rather than replacing it, so the runner's retention lambda and every handler keep
    /// seeing the same instance.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Device ids whose pinned host key was emptied in the edit dialog since the last save; passed
    /// to SaveMerged and emptied only after that call returns, so a failed save keeps them for the
    /// next one.
    /// </summary>
    private readonly HashSet<string> _clearedKeyIds = [];
    /// <summary>
    /// Ids of the devices this instance already holds, seeded from the loaded settings, passed to
    /// every merge and rebuilt from the device list after an external merge changed something.
    /// </summary>
    private readonly HashSet<string> _knownIds = [];
    /// <summary>
    /// Last-write time (UTC) of the settings file as of this instance's last save or merge;
    /// PullExternalChanges compares the file against it and skips the reread when nothing new was
    /// written. It stays default when no file existed at startup.
    /// </summary>
    private DateTime _settingsStamp;
    /// <summary>
    /// Serializes settings saves and merges.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Created in the constructor from the store, a channel factory and a credential lookup.
    /// </summary>
    private readonly BackupService _service;
    /// <summary>
    /// Performs the actual runs for BackupAsync; its StartSpacing is changed only around scheduled
    /// catch-up runs.
    /// </summary>
    private readonly BackupRunner _runner;
    /// <summary>
    /// True from the start to the end of BackupAsync; it rejects a second run, stops
    /// ScheduledTickAsync from starting one, and keeps RefreshAll from overwriting the run's status
    /// text.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Exists only while a run is in progress, so the Stop button does nothing between runs.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, AccessibleName = "Sections" };
    /// <summary>
    /// Each row's Tag holds the device Id, which SelectedDevice reads to find the device again.
    /// </summary>
    private readonly ListView _devices = new()
    {
        AccessibleName = "Devices",
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
    };
    private readonly Label _status = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        Padding = new Padding(8, 6, 8, 6),
    };
    /// <summary>
    /// Marquee bar shown only while BackupAsync runs.
    /// </summary>
    private readonly ProgressBar _progress = new()
    {
        Dock = DockStyle.Bottom,
        Style = ProgressBarStyle.Marquee,
        Visible = false,
        Height = 6,
    };
    /// <summary>
    /// Strip above the tabs holding one row per update notice; it is hidden whenever it has no
    /// rows.
    /// </summary>
    private readonly FlowLayoutPanel _updates = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Visible = false,
        Padding = new Padding(8, 4, 8, 4),
    };

    // History tab
    private readonly ComboBox _pick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    /// <summary>
    /// Rows are listed newest first and tagged with the version Id; multi-select lets two versions
    /// be compared.
    /// </summary>
    private readonly ListView _versions = new()
    {
        AccessibleName = "Saved versions",
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = true,
    };
    private readonly RichTextBox _diff = new()
    {
        AccessibleName = "Changes",
        Dock = DockStyle.Fill,
        ReadOnly = true,
        Font = new Font("Consolas", 9f),
        WordWrap = false,
        BackColor = Color.White,
    };
    /// <summary>
    /// Also decides whether search results are masked, so it affects the Search tab as well as the
    /// diff.
    /// </summary>
    private readonly CheckBox _hideSecrets = new()
    {
        Text = "Hide passwords and keys",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(12, 8, 0, 0),
    };
    /// <summary>
    /// When checked, unchanged lines are shown as well, still under the MaxDiffLinesShown cap.
    /// </summary>
    private readonly CheckBox _fullText = new()
    {
        Text = "Show the whole configuration",
        AutoSize = true,
        Margin = new Padding(12, 8, 0, 0),
    };

    // Search tab
    private readonly TextBox _query = new() { Width = 300 };
    private readonly CheckBox _regex = new()
    {
        Text = "Regular expression",
        AutoSize = true,
        Margin = new Padding(8, 8, 0, 0),
    };
    private readonly ListView _hits = new()
    {
        AccessibleName = "Search results",
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
    };

    // Settings tab
    private readonly TextBox _at = new() { Width = 70 };
    private readonly CheckBox _scheduled = new() { Text = "Back up every night while SwitchKeep is running", AutoSize = true };
    private readonly ComboBox _retention = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 230,
        AccessibleName = "Keep saved versions",
    };
    /// <summary>
    /// The number means a count of versions or a number of days depending on the retention choice,
    /// and is disabled for "Keep all".
    /// </summary>
    private readonly NumericUpDown _retentionN = new()
    {
        Minimum = 1,
        Maximum = RetentionPolicy.MaxValue,
        Value = 30,
        Width = 80,
        AccessibleName = "Number of versions or days to keep",
    };
    private readonly CheckBox _trayAlerts = new() { Text = "Tray message when a device changed or a backup failed", AutoSize = true };
    private readonly TextBox _smtpHost = new() { Width = 260 };
    private readonly TextBox _smtpUser = new() { Width = 260 };
    private readonly TextBox _smtpPass = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _from = new() { Width = 260 };
    private readonly TextBox _to = new() { Width = 260 };
    /// <summary>
    /// The 587 default is replaced by the saved port, clamped into range, when the settings are
    /// loaded into the controls.
    /// </summary>
    private readonly NumericUpDown _smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 587, Width = 80 };
    private readonly CheckBox _smtpSsl = new() { Text = "Use SSL/TLS", AutoSize = true, Checked = true };

    /// <summary>
    /// Visible from construction; it is hidden and disposed only when the form really closes.
    /// </summary>
    private readonly NotifyIcon _trayIcon = new() { Text = "SwitchKeep", Visible = true };
    /// <summary>
    /// 60,000 ms, one tick a minute; each tick runs ScheduledTickAsync.
    /// </summary>
    private readonly WinTimer _schedule = new() { Interval = 60_000 };
    /// <summary>
    /// Set only by the tray's Exit item, so OnFormClosing closes instead of hiding to the tray.
    /// </summary>
    private bool _reallyExit;
    private readonly UpdateNoticeModel _updateModel =
        UpdateNoticeModel.ForProduct(AppInfo.Version);
    /// <summary>
    /// Starts at construction time, so the first periodic license refresh comes at least 30 minutes
    /// after startup.
    /// </summary>
    private DateTime _lastLicenseRefreshUtc = DateTime.UtcNow;
    private LicensePanel? _licensePanel;

    /// <summary>
    /// Services are created before the tabs because the tab builders and handlers use them; the
    /// tabs are built before being placed on the form; handlers are wired last, and the Load
    /// handler fills the lists only once the window has been created.
    /// </summary>
    public MainForm()
    {
        _settings = _loaded.Settings;
        // Every device present at load counts as known, so the first merge does not treat this
        // instance's own devices as additions from elsewhere.
        foreach (var device in _settings.Devices)
        {
            _knownIds.Add(device.Id);
        }
        // With no settings file yet the stamp stays default, and the first file written by anyone
        // will differ from it.
        _settingsStamp = File.Exists(Paths.SettingsFile)
            ? File.GetLastWriteTimeUtc(Paths.SettingsFile)
            : default;
        // The credential lookup returns the stored secret for a key and ignores the success flag.
        _service = new BackupService(
            _store,
            new DefaultChannelFactory(),
            key => CredentialStore.TryGet(key, out _));
        // The runner receives delegates rather than values, so the paid flag, device plan and
        // retention policy are read again at each run and a license or settings change needs no
        // new runner.
        _runner = new BackupRunner(
            _service,
            () => AppLicense.IsPaidEdition,
            DevicePlan.Current,
            () => RetentionPolicy.FromSettings(_settings));
        Text = "SwitchKeep (beta) - network device configuration backup";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        ScreenFit.Init(this, new Size(1000, 680), new Size(760, 520), ScreenFit.CursorTarget);

        // Tabs appear in the order these calls add them; BuildSettingsTab also copies the current
        // settings into its controls.
        BuildDevicesTab();
        BuildHistoryTab();
        BuildSearchTab();
        BuildSettingsTab();
        BuildLicenseTab();
        BuildAboutTab();

        // The bottom panel and the update strip dock to the edges and the tab control fills the
        // space between them.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottom.Controls.Add(_status);
        bottom.Controls.Add(_progress);
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(bottom);

        BuildTray();
        // Mono lays out a list refilled while it was hidden (another tab, or the window in the
        // tray) without its column headers; setting the view again once it shows brings them back.
        // It also reports a selection made before the list's handle exists only when the handle is
        // made, which would wipe the free edition's note, so the handle is made now.
        _ = _versions.Handle;
        // The same header fix is applied to the device list and the version list.
        foreach (var list in new[] { _devices, _versions })
        {
            list.VisibleChanged += (_, _) =>
            {
                if (list.Visible)
                {
                    list.View = View.List;
                    list.View = View.Details;
                }
            };
        }
        // The timer keeps ticking while an earlier tick is still awaiting; overlap is limited by
        // the _running check and the license refresh's time gate.
        _schedule.Tick += async (_, _) => await ScheduledTickAsync();
        _schedule.Start();

        // LicenseChanged may be raised away from the UI thread, so the refresh is queued onto the
        // form's thread.
        AppLicense.LicenseChanged += () => BeginInvoke(new Action(RefreshAll));
        // The lists are filled first so the window shows data at once; the update check and
        // license revalidation then run one after the other.
        Load += async (_, _) =>
        {
            RefreshAll();
            await CheckForUpdateAsync();
            await RevalidateAsync();
        };

        ThemeManager.Attach(this);
        FormClosing += OnFormClosing;
        // A settings problem is reported after the window first shows, queued so the form is fully
        // laid out; when starting in the tray a balloon replaces the modal box, which would
        // otherwise pop up over a hidden window.
        if (_loaded.Problem is { } settingsProblem)
        {
            Log.Warning("Settings problem: {Problem}", settingsProblem);
            Shown += (_, _) => BeginInvoke(new Action(() =>
            {
                SetStatus(settingsProblem);
                if (Program.StartInTray)
                {
                    _trayIcon.ShowBalloonTip(
                        10_000, "SwitchKeep", settingsProblem, ToolTipIcon.Warning);
                }
                else
                {
                    MessageBox.Show(this, settingsProblem, "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }
        if (Program.StartInTray)
        {
            // Hide once the window is first shown: keeps a login-startup quiet.
            Shown += (_, _) => BeginInvoke(new Action(Hide));
        }
    }

    /// <summary>
    /// Read afresh at each use, so a license change takes effect without caching.
    /// </summary>
    private static bool Paid => AppLicense.IsPaidEdition;

    /// <summary>
    /// Builds the device list, its button bar and an explanatory note; the column order must match
    /// the eight values RefreshAll writes into each row.
    /// </summary>
    private void BuildDevicesTab()
    {
        var page = new TabPage("Devices");
        _devices.Columns.AddRange(
        [
            new ColumnHeader { Text = "Name", Width = 170 },
            new ColumnHeader { Text = "Host", Width = 150 },
            new ColumnHeader { Text = "Brand", Width = 170 },
            new ColumnHeader { Text = "Connect", Width = 70 },
            new ColumnHeader { Text = "Backup time", Width = 90 },
            new ColumnHeader { Text = "Last result", Width = 90 },
            new ColumnHeader { Text = "Last backup (local)", Width = 140 },
            new ColumnHeader { Text = "Versions", Width = 70 },
        ]);
        _devices.DoubleClick += (_, _) => EditSelected();
        _devices.SelectedIndexChanged += (_, _) => ShowSelectedError();

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6),
        };
        // Local helper that adds a button to the bar and wires its click to the given action.
        void Btn(string text, Action act)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => act();
            bar.Controls.Add(b);
        }
        Btn("Add device...", AddDevice);
        Btn("Edit...", EditSelected);
        Btn("Remove", RemoveSelected);
        // With no single selection an empty list is passed, and BackupAsync then answers "Add a
        // device first."
        Btn("Back up selected", () =>
        {
            var one = SelectedDevice();
            _ = BackupAsync(one is null ? Array.Empty<DeviceConfig>() : [one], scheduled: false);
        });
        // ToList copies the device list, so devices added or removed during the run do not change
        // the list being backed up.
        Btn("Back up all", () => _ = BackupAsync(_settings.Devices.ToList()));
        // Only requests cancellation; between runs _cts is null and nothing happens.
        Btn("Stop", () => _cts?.Cancel());

        var intro = new Label
        {
            Text = "SwitchKeep only runs show commands: it never changes a device. "
                + "Use a read-only account. "
                + "Backups, passwords (encrypted for your Windows user) and history stay on "
                + "this computer; nothing is sent to SOLMEVIO.",
            AutoSize = true,
            MaximumSize = new Size(940, 0),
            Padding = new Padding(8, 4, 8, 4),
            Dock = DockStyle.Bottom,
        };
        ThemeApplier.SetRole(intro, TextRole.Muted);

        // The filling list is added first, then the docked note and bar, so the list gets the
        // space they leave.
        page.Controls.Add(_devices);
        page.Controls.Add(intro);
        page.Controls.Add(bar);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Builds the version list, diff view and history toolbar; picking a device refills the
    /// versions, and selecting versions or toggling either checkbox redraws the diff.
    /// </summary>
    private void BuildHistoryTab()
    {
        var page = new TabPage("History and changes");
        _versions.Columns.AddRange(
        [
            new ColumnHeader { Text = "Saved (local)", Width = 160 },
            new ColumnHeader { Text = "Lines", Width = 60 },
            new ColumnHeader { Text = "Changed by (device says)", Width = 170 },
            new ColumnHeader { Text = "When (device says)", Width = 220 },
        ]);
        _pick.SelectedIndexChanged += (_, _) => FillVersions();
        _versions.SelectedIndexChanged += (_, _) => ShowDiff();
        _hideSecrets.CheckedChanged += (_, _) => ShowDiff();
        _fullText.CheckedChanged += (_, _) => ShowDiff();

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6),
        };
        top.Controls.Add(new Label { Text = "Device:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
        top.Controls.Add(_pick);
        var copy = new Button { Text = "Copy restore text", AutoSize = true };
        copy.Click += (_, _) => CopyRestore();
        var save = new Button { Text = "Save change report...", AutoSize = true };
        save.Click += (_, _) => SaveReport();
        top.Controls.Add(copy);
        top.Controls.Add(save);
        top.Controls.Add(_hideSecrets);
        top.Controls.Add(_fullText);

        var intro = new Label
        {
            Text = "Select a version to see what changed since the one before it; select two to "
                + "compare them. 'Copy restore text' prepares the selected older version as text to "
                + "paste back (nothing is sent to the device).",
            AutoSize = true,
            MaximumSize = new Size(940, 0),
            Padding = new Padding(8, 2, 8, 2),
            Dock = DockStyle.Top,
        };
        ThemeApplier.SetRole(intro, TextRole.Muted);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 170,
        };
        // Places the splitter only once, the first time the container is at least 250 pixels tall,
        // and leaves it where the user puts it afterwards; a height of 600 gives min(150, 300) =
        // 150 and a height of 260 gives 130.
        var splitPlaced = false;
        split.SizeChanged += (_, _) =>
        {
            if (splitPlaced || split.Height < 250)
            {
                return;
            }
            splitPlaced = true;
            split.SplitterDistance = Math.Min(150, split.Height / 2);
        };
        split.Panel1.Controls.Add(_versions);
        split.Panel2.Controls.Add(_diff);

        page.Controls.Add(split);
        page.Controls.Add(intro);
        page.Controls.Add(top);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Builds the search box, search button, regex checkbox and result list; the Search button and
    /// the Enter key both call RunSearch.
    /// </summary>
    private void BuildSearchTab()
    {
        var page = new TabPage("Search");
        _hits.Columns.AddRange(
        [
            new ColumnHeader { Text = "Device", Width = 180 },
            new ColumnHeader { Text = "Line", Width = 60 },
            new ColumnHeader { Text = "Text", Width = 640 },
        ]);

        var go = new Button { Text = "Search", AutoSize = true };
        go.Click += (_, _) => RunSearch();
        // SuppressKeyPress keeps the Return key from being passed on to the text box after the
        // search has run.
        _query.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                RunSearch();
                e.SuppressKeyPress = true;
            }
        };

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6),
        };
        top.Controls.Add(new Label
        {
            Text = "Find in the newest configuration of every device:",
            AutoSize = true,
            Margin = new Padding(0, 8, 4, 0),
        });
        top.Controls.Add(_query);
        top.Controls.Add(go);
        top.Controls.Add(_regex);

        page.Controls.Add(_hits);
        page.Controls.Add(top);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Lays out the schedule, retention and alert settings in a two-column grid; Row places a label
    /// beside a control and FullRow spans both columns.
    /// </summary>
    private void BuildSettingsTab()
    {
        var page = new TabPage("Settings");
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12),
        };
        void Row(string label, Control c)
        {
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6),
            });
            grid.Controls.Add(c);
        }
        void FullRow(Control c)
        {
            grid.Controls.Add(c);
            grid.SetColumnSpan(c, 2);
        }

        FullRow(new Label
        {
            Text = "Scheduled backups",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
        });
        FullRow(_scheduled);
        Row("Default time for devices without their own (24 h):", _at);
        FullRow(new Label
        {
            Text = "Each device has its own backup time (Edit device). A device that missed its time "
                + "because SwitchKeep was not running is backed up when it starts, a few seconds apart.",
            AutoSize = true,
            MaximumSize = new Size(560, 0),
        });
        FullRow(new Label
        {
            Text = "Saved versions",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 14, 0, 0),
        });
        // The item order is the index mapping used elsewhere: 0 keeps everything, 1 keeps the last
        // N versions, 2 keeps versions newer than N days; LoadSettingsIntoControls casts the
        // retention mode to this index.
        _retention.Items.AddRange(["Keep all versions", "Keep the last N versions of each device", "Keep versions newer than N days"]);
        // N only applies to the two counted modes, so it is enabled for index 1 or 2.
        _retention.SelectedIndexChanged += (_, _) =>
            _retentionN.Enabled = _retention.SelectedIndex > 0;
        var retentionRow = new FlowLayoutPanel { AutoSize = true };
        retentionRow.Controls.Add(_retention);
        retentionRow.Controls.Add(_retentionN);
        Row("Keep:", retentionRow);
        FullRow(new Label
        {
            Text = "The newest version of every device is always kept. Older versions beyond this are "
                + "deleted after a successful backup and cannot be recovered. Without a license or "
                + "trial (free edition) only the newest version is kept, whatever is set here.",
            AutoSize = true,
            MaximumSize = new Size(560, 0),
        });

        FullRow(new Label
        {
            Text = "Alerts",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 14, 0, 0),
        });
        FullRow(_trayAlerts);
        FullRow(new Label
        {
            Text = "E-mail through YOUR mail server (leave the server empty for no mail):",
            AutoSize = true,
        });
        Row("SMTP server:", _smtpHost);
        Row("Port:", _smtpPort);
        FullRow(_smtpSsl);
        Row("SMTP user (optional):", _smtpUser);
        Row("SMTP password:", _smtpPass);
        Row("From:", _from);
        Row("To (separate with ;):", _to);

        var save = new Button { Text = "Save settings", AutoSize = true };
        save.Click += (_, _) => SaveSettings();
        var test = new Button { Text = "Send test mail", AutoSize = true };
        test.Click += async (_, _) => await TestMailAsync();
        var actions = new FlowLayoutPanel { AutoSize = true };
        actions.Controls.Add(save);
        actions.Controls.Add(test);
        FullRow(actions);

        // Runs after every control is in place; setting the retention index here also fires the
        // handler above.
        LoadSettingsIntoControls();
        page.Controls.Add(grid);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Hosts the license panel built around the application's license core, with the machine and
    /// data-sending texts it displays.
    /// </summary>
    private void BuildLicenseTab()
    {
        var page = new TabPage("License");
        _licensePanel = new LicensePanel(new AppLicenseCoreAdapter(AppLicense.Core, new LicenseScreenOptions
        {
            MachineNote = "A license covers the Windows computer that runs SwitchKeep. It is bound to "
                + "the first computer that activates it. When the trial ends the app returns to the "
                + "free edition: 3 devices, newest version only, older versions are removed at the "
                + "next backup.",
            Disclosure = "What SwitchKeep sends off this computer: to the SOLMEVIO licensing server, when you start "
                + "a trial, activate a key, or about every 12 hours to confirm the license is still "
                + "valid: the license key, your email address (trial and activation), a hashed machine "
                + "id, the product name and version. When SwitchKeep itself fails, the error (its "
                + "message and where in the program it happened, with passwords, e-mail addresses and "
                + "the Windows user name in file paths masked; the error text can still name a device "
                + "SwitchKeep was backing up) is sent to SOLMEVIO's AutoTicket service (autoticket.example) "
                + "so the bug gets fixed; this is always on and cannot be switched off. "
                + "The update check asks SOLMEVIO's Ratchet service whether a newer version exists "
                + "(the version number only); an administrator's DisableUpdateChecks policy "
                + "turns that off. "
                + "Nothing else leaves this computer: SwitchKeep connects only to the "
                + "network devices you add (and, if you set it up, to your own mail server), runs "
                + "read-only show commands, and the saved configurations, history and passwords stay "
                + "on this computer. Device configurations are never sent to SOLMEVIO, and are never "
                + "written to the error log.",
        }))
        {
            Dock = DockStyle.Fill,
        };
        // A license change made in the panel redraws the lists and the status line at once.
        _licensePanel.LicenseChanged += (_, _) => RefreshAll();
        page.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Shows a read-only text about the program and a checkbox that turns update messages on or
    /// off.
    /// </summary>
    private void BuildAboutTab()
    {
        var page = new TabPage("About");
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            TabStop = false,
        };
        // Start the viewer at the top instead of keeping the caret (and the
        // vertical scroll position) at the end of the text.
        text.Enter += (_, _) => text.Select(0, 0);
        // The text mixes version, supported brands and the data-sending statement; it is fixed at
        // build time and changes only with the version.
        text.Text = "SwitchKeep " + AppInfo.Version + "\r\n\r\n"
            + "SwitchKeep saves a copy of the settings of your network switches, routers and "
            + "firewalls every night, shows what changed between versions, alerts you, and "
            + "prepares the old settings as text to paste back. It only runs show commands; "
            + "it never changes a device.\r\n\r\n"
            + "Brands in this version: Cisco IOS / IOS-XE, HP / Aruba switches (ProVision, "
            + "ArubaOS-Switch), Fortinet FortiGate. 'Changed by' is what the device itself "
            + "reports (Cisco's last-change line and config log, FortiOS's config header); "
            + "other brands and settings changes made without a login record can show nothing.\r\n\r\n"
            + "What SwitchKeep sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When SwitchKeep itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a device SwitchKeep was backing up) is sent to SOLMEVIO's AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: SwitchKeep connects only to the network devices you add (and, if you set it up, to your own mail server), runs read-only show commands, and the saved configurations, history and passwords stay on this computer. Device configurations are never sent to SOLMEVIO, and are never written to the error log.\r\n\r\n"
            + "Privacy: https://www.vendor.example/privacy\r\n"
            + "Support: https://helpdesk.example/d/solmevio\r\n\r\n"
            + "(c) Brightpath Software, LLC";

        // Starts from the update model's stored choice, and each toggle writes the new choice back
        // through SetMessages.
        var messages = new CheckBox
        {
            Text = "Show update messages",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Checked = !_updateModel.MessagesOff,
            Padding = new Padding(8),
        };
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked);

        page.Controls.Add(text);
        page.Controls.Add(messages);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Every settings write goes through here under _saveLock. Exceptions from the save are not
    /// caught, so each caller decides how to report them; in that case _clearedKeyIds and the stamp
    /// keep their old values.
    /// </summary>
    private void PersistSettings()
    {
        lock (_saveLock)
        {
            // Re-read the file and keep devices another instance added since this one last
            // wrote it, then save the merged result under the same lock.
            SettingsStore.SaveMerged(_settings, _knownIds, clearedKeyIds: _clearedKeyIds);
            _clearedKeyIds.Clear();
            // Recording the time of this instance's own write keeps the next PullExternalChanges
            // from rereading it as if another instance had written it.
            _settingsStamp = File.GetLastWriteTimeUtc(Paths.SettingsFile);
        }
    }

    // Called every minute: picks up devices another copy of SwitchKeep added since this one
    // started or last saved, without treating its own devices as new.
    private void PullExternalChanges()
    {
        // IO and access failures while the file is being written elsewhere are ignored, and the
        // next tick tries again.
        try
        {
            if (!File.Exists(Paths.SettingsFile))
            {
                return;
            }
            var stamp = File.GetLastWriteTimeUtc(Paths.SettingsFile);
            // Any different stamp, newer or older, triggers a reread.
            if (stamp == _settingsStamp)
            {
                return;
            }
            var load = SettingsStore.LoadChecked();
            // A file that does not load cleanly is skipped without recording its stamp, so the
            // next tick reads it again.
            if (load.Problem is not null)
            {
                return;
            }
            lock (_saveLock)
            {
                _settingsStamp = stamp;
                var before = _settings.Devices.Count;
                // A refresh follows when the merge reports a change or the device count moved, and
                // _knownIds is then rebuilt from the merged list so the merged devices count as
                // known.
                if (SettingsStore.Merge(_settings, load.Settings, _knownIds) || _settings.Devices.Count != before)
                {
                    _knownIds.Clear();
                    foreach (var d in _settings.Devices)
                    {
                        _knownIds.Add(d.Id);
                    }
                    RefreshAll();
                }
            }
        }
        catch (IOException) // file busy
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns a device only when exactly one row is selected, found by the Id in the row's Tag; a
    /// device removed since the list was drawn gives null.
    /// </summary>
    private DeviceConfig? SelectedDevice()
    {
        if (_devices.SelectedItems.Count != 1)
        {
            return null;
        }
        return _settings.Devices.FirstOrDefault(d => d.Id == (string)_devices.SelectedItems[0].Tag!);
    }

    /// <summary>
    /// For the paid edition the plan limit is checked for one more device before the dialog opens.
    /// After OK the passwords are stored under the new device's Id, its schedule is copied from the
    /// dialog and initialized, and the device is added, saved and shown.
    /// </summary>
    private void AddDevice()
    {
        var plan = DevicePlan.Current();
        if (Paid)
        {
            var problem = DevicePlan.Problem(plan, _settings.Devices.Count + 1, true);
            if (problem is not null)
            {
                MessageBox.Show(this, problem, "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        // The dialog gets no device to edit, the existing devices and the default backup time.
        using var dlg = new DeviceDialog(null, _settings.Devices, _settings.BackupAtLocal);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        SavePasswords(dlg);
        dlg.Device.BackupAt = dlg.ScheduleTime;
        dlg.Device.BackupDay = dlg.ScheduleDay;
        DeviceSchedule.InitializeNew(_settings, dlg.Device, DateTime.Now);
        _settings.Devices.Add(dlg.Device);
        PersistSettings();
        RefreshAll();
    }

    /// <summary>
    /// Edits the selected device in the dialog, then applies the schedule, records a cleared host
    /// key, stores passwords, saves and redraws.
    /// </summary>
    private void EditSelected()
    {
        var device = SelectedDevice();
        if (device is null)
        {
            return;
        }
        // Taken before the dialog, which may empty the pinned key; comparing afterwards detects
        // that the user cleared it.
        var hadKey = device.HostKeySha256.Length > 0;
        using var dlg = new DeviceDialog(device, _settings.Devices, DeviceSchedule.EffectiveTime(_settings, device));
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // A device without its own time keeps following the default unless the user picked a
        // different time: with a default of 02:00 and no own time, returning 02:00 gives null and
        // the device stays on the default, while 03:00 gives 03:00. A device that already had its
        // own time always stores the dialog's time.
        var time = device.BackupAt is null && dlg.ScheduleTime == DeviceSchedule.EffectiveTime(_settings, device)
            ? null
            : dlg.ScheduleTime;
        DeviceSchedule.SetSchedule(_settings, device, time ?? device.BackupAt, dlg.ScheduleDay, DateTime.Now);
        // Only a key that existed before and is empty now is recorded, so the merged save does not
        // restore it from the file.
        if (hadKey && device.HostKeySha256.Length == 0)
        {
            _clearedKeyIds.Add(device.Id);
        }
        SavePasswords(dlg);
        PersistSettings();
        RefreshAll();
    }

    /// <summary>
    /// A null new password leaves the stored one unchanged. The enable password is stored under the
    /// device Id plus ":enable" and removed only when no new value was given and removal was asked
    /// for. Storage failures are shown, but the caller still saves the device.
    /// </summary>
    private void SavePasswords(DeviceDialog dlg)
    {
        try
        {
            var password = dlg.NewPassword;
            if (password is not null)
            {
                CredentialStore.Set(dlg.Device.Id, password);
            }
            var enable = dlg.NewEnablePassword;
            if (enable is not null)
            {
                CredentialStore.Set(dlg.Device.Id + ":enable", enable);
            }
            else if (dlg.RemoveEnablePassword)
            {
                CredentialStore.Remove(dlg.Device.Id + ":enable");
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The password could not be saved: " + ex.Message,
                "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Asks twice: No at the first question keeps the device; Cancel at the second aborts, No
    /// removes the device but keeps its history, and Yes deletes the history too. The second
    /// question defaults to No.
    /// </summary>
    private void RemoveSelected()
    {
        var device = SelectedDevice();
        if (device is null)
        {
            return;
        }
        if (MessageBox.Show(this, "Remove " + device.DisplayName + " from SwitchKeep?",
                "SwitchKeep", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        var purge = MessageBox.Show(this,
            "Also delete the saved configuration history for " + device.DisplayName
            + "? This cannot be undone.", "SwitchKeep",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (purge == DialogResult.Cancel)
        {
            return;
        }

        // The device is removed and saved before its credentials and history are touched, so a
        // failure in those later steps still leaves it removed.
        _settings.Devices.Remove(device);
        PersistSettings();
        try
        {
            CredentialStore.Remove(device.Id);
            CredentialStore.Remove(device.Id + ":enable");
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
        }
        // DeleteHistory returns a message describing a problem, or null when it succeeded.
        if (purge == DialogResult.Yes)
        {
            var problem = _store.DeleteHistory(
                device.Id,
                device.DisplayName,
                new PendingAlerts(Paths.PendingAlertsFile),
                Paths.ReportDir);
            if (problem is not null)
            {
                MessageBox.Show(this, problem, "SwitchKeep",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        RefreshAll();
    }

    /// <summary>
    /// Puts the selected device's last error into the status line; with no error recorded the
    /// status text is left as it was.
    /// </summary>
    private void ShowSelectedError()
    {
        var device = SelectedDevice();
        if (device is null)
        {
            return;
        }
        var status = _store.LoadStatus(device.Id);
        if (status is { LastError.Length: > 0 })
        {
            SetStatus(device.DisplayName + ": " + status.LastError);
        }
    }

    /// <summary>
    /// Rejects an empty list and a run already in progress, shows progress per device while the
    /// runner works, then pins new host keys, writes the summary and sends alerts; the finally
    /// block always redraws and resets the run state.
    /// </summary>
    private async Task BackupAsync(IReadOnlyList<DeviceConfig> devices, bool scheduled = false)
    {
        if (devices.Count == 0)
        {
            SetStatus("Add a device first.");
            return;
        }
        if (_running)
        {
            SetStatus("A backup is already running.");
            return;
        }
        // The run state is set before the first await, so a second click during the run sees
        // _running and is turned away.
        _running = true;
        _cts = new CancellationTokenSource();
        _progress.Visible = true;
        // Log lines are BeginInvoked from worker threads, so increment without a lock.
        var done = 0;
        try
        {
            // Each outcome is reported through a queued call; the counter is incremented inside
            // the queued action, for example "Backed up 2 of 5: ..." for the second device of
            // five.
            var outcomes = await _runner.RunAsync(devices, o => BeginInvoke(new Action(() =>
            {
                SetStatus($"Backed up {++done} of {devices.Count}: {o.Device.DisplayName} - {o.Message}");
            })), _cts.Token, _settings.Devices);
            // Pin a device's key only after the whole run (the run snapshots devices up front), on
            // the UI thread, which is the one that adds, edits and removes devices.
            string? keyProblem = null;
            try
            {
                RememberHostKeys(outcomes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The alerts still go out; the problem is shown after the run's summary.
                Log.Warning(ex, "Host keys could not be saved");
                keyProblem = "The new host keys could not be saved: " + ex.Message;
            }
            await AfterRunAsync(outcomes, scheduled);
            if (keyProblem is not null)
            {
                BeginInvoke(new Action(() => SetStatus(keyProblem)));
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
        }
        catch (Exception ex)
        {
            // The manual runs' task is discarded, so anything left uncaught here would go unseen.
            // Queued, so a summary or progress line still waiting cannot overwrite it.
            Log.Error(ex, "Backup run failed");
            BeginInvoke(new Action(() => SetStatus("The backup run failed: " + ex.Message)));
        }
        finally
        {
            // Refreshed while still running, so the status line keeps the run's summary.
            RefreshAll();
            // Cleared after the redraw; disposing and nulling _cts makes Stop inert again until
            // the next run.
            _running = false;
            _progress.Visible = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Takes only outcomes where the run saw a host key and the device snapshot had none pinned; a
    /// device removed during the run is skipped. The settings are saved once if any key was pinned,
    /// and a save failure propagates to BackupAsync.
    /// </summary>
    private void RememberHostKeys(List<BackupOutcome> outcomes)
    {
        var changed = false;
        foreach (var o in outcomes.Where(x => x.HostKeySha256.Length > 0 && x.Device.HostKeySha256.Length == 0))
        {
            // Persist by Id onto a fresh matching entry, never the snapshot object:
            // otherwise a failed save would still mark the device as trusted in memory.
            var d = _settings.Devices.FirstOrDefault(d => d.Id == o.Device.Id);
            if (d is not null)
            {
                d.HostKeySha256 = o.HostKeySha256;
                changed = true;
            }
        }
        if (changed)
        {
            PersistSettings();
        }
    }

    /// <summary>
    /// Builds the summary line from the outcomes, then, in the paid edition only, shows a tray
    /// balloon and sends mail alerts.
    /// </summary>
    private async Task AfterRunAsync(List<BackupOutcome> outcomes, bool scheduled)
    {
        // Example: 5 outcomes with 2 Changed, 1 Failed and 1 Skipped give "5 device(s): 2
        // changed, 1 failed, 1 over the plan's limit."
        var changed = outcomes.Count(o => o.Status == BackupStatus.Changed);
        var failed = outcomes.Count(o => o.Status == BackupStatus.Failed);
        var limited = outcomes.Count(o => o.Status == BackupStatus.Skipped);
        var line = $"{outcomes.Count} device(s): {changed} changed, {failed} failed"
            + (limited > 0 ? $", {limited} over the plan's limit" : "") + ".";
        // When devices were skipped for the plan's limit, the plan's explanation is appended to
        // the summary.
        if (limited > 0)
        {
            line += " " + DevicePlan.Problem(DevicePlan.Current(), _settings.Devices.Count, Paid);
        }
        // Queued behind the run's progress lines, which are BeginInvoked too and may not have been handled
        // yet, so the summary is the last of them.
        BeginInvoke(new Action(() => SetStatus(line)));

        // Alerts are a licensed feature; a free-edition run still backs up, it just does not alert.
        if (!Paid)
        {
            return;
        }

        // The balloon appears only when something changed or failed and tray alerts are on; any
        // failure makes it a warning.
        if ((changed > 0 || failed > 0) && _settings.Alerts.TrayAlerts)
        {
            _trayIcon.ShowBalloonTip(8000, "SwitchKeep", line,
                failed > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }
        // Sends with the stored SMTP password and no cancellation, so Stop does not cut off mail
        // for a finished run; the result is a problem message, or null.
        var mailProblem = await Alerts.SendAsync(
            new SmtpMailSender(), _settings.Alerts,
            CredentialStore.TryGet("smtp", out _),
            outcomes, CancellationToken.None,
            new PendingAlerts(Paths.PendingAlertsFile));
        if (mailProblem is not null)
        {
            // Queued too, since a mail that fails at once would otherwise be overwritten by the summary.
            BeginInvoke(new Action(() => SetStatus(mailProblem)));
        }
    }

    /// <summary>
    /// External settings are merged first so the due list includes devices added by another
    /// instance, and the license is refreshed before the paid check. Scheduled backups then need
    /// the paid edition, the option on, no run in progress and at least one device.
    /// </summary>
    private async Task ScheduledTickAsync()
    {
        PullExternalChanges();
        // Piggyback the periodic license refresh on the minute timer.
        await RefreshLicenseIfDueAsync();
        ShowLicenseNoticeIfAny();
        if (!Paid || !_settings.ScheduledBackups || _running || _settings.Devices.Count == 0)
        {
            return;
        }
        var due = DeviceSchedule.Due(_settings, DateTime.Now);
        if (due.Count == 0)
        {
            return;
        }
        // The due devices are marked as run and the settings saved before the backups start.
        DeviceSchedule.MarkRun(due, DateTime.Now);
        PersistSettings();
        // A backlog (computer was asleep or SwitchKeep was off) starts a few seconds
        // apart instead of dialing every device at once.
        _runner.StartSpacing = due.Count > 1
            ? DeviceSchedule.CatchUpSpacing : TimeSpan.Zero;
        try
        {
            await BackupAsync(due, scheduled: true);
        }
        finally
        {
            _runner.StartSpacing = TimeSpan.Zero;
        }
    }

    // ----- History ---------------------------------------------------------

    private DeviceConfig? PickedDevice()
    {
        // Looks the picked entry up by Id in the current settings, so a device removed since the
        // list was built gives null.
        if (_pick.SelectedItem is not DeviceItem item)
        {
            return null;
        }
        return _settings.Devices.FirstOrDefault(d => d.Id == item.Id);
    }

    /// <summary>
    /// Returns true in the paid edition; otherwise it explains where to get a license or trial and
    /// returns false.
    /// </summary>
    private bool NeedPaid(string what)
    {
        if (Paid)
        {
            return true;
        }
        MessageBox.Show(this, what + " needs a license or the free trial. Open the License tab to start the trial.",
            "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Clears the versions and the diff and refills them for the picked device; selecting the
    /// newest version makes ShowDiff draw its changes.
    /// </summary>
    private void FillVersions()
    {
        _versions.Items.Clear();
        _diff.Clear();
        var device = PickedDevice();
        if (device is null)
        {
            return;
        }
        // Newest first.
        foreach (var v in _store.List(device.Id).AsEnumerable().Reverse())
        {
            _versions.Items.Add(new ListViewItem(
            [
                v.CapturedUtc.ToLocalTime().ToString("g"),
                v.Lines.ToString(),
                v.ChangedBy,
                v.ChangedAtText,
            ])
            {
                Tag = v.Id,
            });
        }
        // Selecting the first row raises the selection event and ShowDiff; ShowDiff clears the
        // diff in the free edition, which is why the free-edition note is written after this.
        if (_versions.Items.Count > 0)
        {
            _versions.Items[0].Selected = true;
        }
        if (!Paid)
        {
            _diff.Text = "History and diffs need a license or the free trial (License tab). The free edition keeps only the newest version.";
        }
    }

    /// <summary>From (oldest of a selection, or the one before it) to (newest of a selection).</summary>
    private (VersionInfo? From, VersionInfo To)? SelectedRange()
    {
        // Selected ids no longer present in the store are dropped, and null is returned when none
        // remain. Ordinal order of the version ids is taken as age order. Three selected versions
        // give the first and last of them; one selected version gives it with its predecessor in
        // the store's list, and From is null when it is the first one saved.
        var device = PickedDevice();
        if (device is null || _versions.SelectedItems.Count == 0)
        {
            return null;
        }
        var all = _store.List(device.Id);
        var ids = _versions.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToList();
        var chosen = all.Where(v => ids.Contains(v.Id)).OrderBy(v => v.Id, StringComparer.Ordinal).ToList();
        if (chosen.Count == 0)
        {
            return null;
        }
        if (chosen.Count >= 2)
        {
            return (chosen[0], chosen[^1]);
        }
        var index = all.FindIndex(v => v.Id == chosen[0].Id);
        return (index > 0 ? all[index - 1] : null, chosen[0]);
    }

    /// <summary>
    /// Upper bound on diff lines written into the view; anything past it is summarized in a single
    /// note.
    /// </summary>
    private const int MaxDiffLinesShown = 5000;

    /// <summary>
    /// Redraws the diff for the selected range: a summary line, the device's own log if any, then
    /// changed lines with context, colored and prefixed with "+ ", "- " or two spaces. The free
    /// edition gets an empty view.
    /// </summary>
    private void ShowDiff()
    {
        _diff.Clear();
        if (!Paid)
        {
            return;
        }
        var device = PickedDevice();
        var range = SelectedRange();
        if (device is null || range is null)
        {
            return;
        }
        // A range without From is compared against empty text, as happens for the first saved
        // version.
        var result = ConfigDiff.Compute(
            range.Value.From is null ? "" : _store.Read(device.Id, range.Value.From.Id),
            _store.Read(device.Id, range.Value.To.Id));
        // The displayed texts are indexed in step with result.Lines below, so masking must keep
        // one entry per line.
        var shown = _hideSecrets.Checked
            ? ConfigDiff.MaskedTexts(result)
            : result.Lines.Select(x => x.Text).ToArray();

        var summary = range.Value.From is null
            ? "First saved version."
            : $"{result.Added} line(s) added, {result.Removed} removed since {range.Value.From.CapturedUtc.ToLocalTime():g}.";
        if (range.Value.To.ChangedBy.Length > 0)
        {
            summary += $"  Changed by {range.Value.To.ChangedBy} (as the device reports it)"
                + (range.Value.To.ChangedAtText.Length > 0 ? " at " + range.Value.To.ChangedAtText : "") + ".";
        }
        _diff.SelectionColor = Color.DimGray;
        _diff.AppendText(summary + "\n");
        if (range.Value.To.AuditText.Length > 0)
        {
            _diff.SelectionColor = Color.DimGray;
            // The device log is always masked, whatever the checkbox says, and its lines are
            // joined with " | " to fit on one line.
            _diff.AppendText("Device log: " + SecretMasker.MaskText(range.Value.To.AuditText).Replace("\n", " | ") + "\n");
        }
        _diff.AppendText("\n");

        var full = _fullText.Checked;
        var lines = result.Lines;
        // Changed lines plus three unchanged lines around each, in document
        // order; the full text is capped so a huge configuration cannot hang
        // the window.
        var visible = new bool[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            if (!full && lines[i].Kind == DiffKind.Same)
            {
                continue;
            }
            // Each shown line marks itself and ContextLines neighbors on each side, clamped to the
            // ends; with a change at index 10 and three context lines, indexes 7 through 13 become
            // visible. In full mode every line does this, so all lines are marked.
            for (var j = Math.Max(0, i - ConfigDiff.ContextLines); j <= Math.Min(lines.Count - 1, i + ConfigDiff.ContextLines); j++)
            {
                visible[j] = true;
            }
        }
        // A single "..." is written before the next shown line after any hidden run, including
        // hidden lines at the start.
        var gap = false;
        var written = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!visible[i])
            {
                gap = true;
                continue;
            }
            // The count is raised before writing, so the line that would be number 5001 triggers
            // the note; its count includes that line. With 5,200 visible lines, 5,000 are written
            // and the note reports 200 more.
            if (++written > MaxDiffLinesShown)
            {
                _diff.SelectionColor = Color.Gray;
                _diff.AppendText($"   ... {visible.Skip(i).Count(x => x)} more line(s) not shown. "
                    + "Use \"Save change report\" or switchkeep-cli diff for the whole difference.\n");
                break;
            }
            if (gap)
            {
                _diff.SelectionColor = Color.Gray;
                _diff.AppendText("   ...\n");
                gap = false;
            }
            var line = lines[i];
            // SelectionColor is set before each AppendText, so each appended piece takes its own
            // color.
            _diff.SelectionColor = line.Kind switch
            {
                DiffKind.Added => Color.FromArgb(0, 120, 40),
                DiffKind.Removed => Color.Firebrick,
                _ => Color.Black,
            };
            _diff.AppendText((line.Kind switch
            {
                DiffKind.Added => "+ ",
                DiffKind.Removed => "- ",
                _ => "  ",
            }) + shown[i] + "\n");
        }
        // Moves the caret to the start so the view opens at the summary rather than at the end of
        // the text.
        _diff.SelectionStart = 0;
        _diff.ScrollToCaret();
    }

    /// <summary>
    /// Builds restore text that takes the device from its newest saved configuration back to the
    /// chosen version and puts it on the clipboard; nothing is sent to the device.
    /// </summary>
    private void CopyRestore()
    {
        if (!NeedPaid("Restore text"))
        {
            return;
        }
        var device = PickedDevice();
        var range = SelectedRange();
        if (device is null || range is null)
        {
            SetStatus("Choose a device and a version first.");
            return;
        }
        // "Undo" reflects the device's CURRENT state, so restore from the newest version.
        var current = _store.Latest(device.Id);
        // A device with no saved version leaves the clipboard unchanged without a message.
        if (current is null)
        {
            return;
        }
        // The restore text is built from the chosen version's text, the newest version's text and
        // the chosen version's local capture time as a label.
        var text = RestoreText.Build(device, range.Value.To.CapturedUtc.ToLocalTime().ToString("g"),
            _store.Read(device.Id, range.Value.To.Id),
            _store.Read(device.Id, current.Id));
        try
        {
            // Retry in case another program holds the clipboard for a moment.
            Clipboard.SetDataObject(text, copy: true, retryTimes: 10, retryDelay: 150);
        }
        catch (ExternalException)
        {
            SetStatus("The clipboard is in use by another program. Try again.");
            return;
        }
        SetStatus("Restore text copied. Review it, then paste it into the device yourself; SwitchKeep never sends it.");
    }

    /// <summary>
    /// Asks for a file name first, then writes the change report for the selected range as HTML;
    /// write failures are shown in a message box.
    /// </summary>
    private void SaveReport()
    {
        if (!NeedPaid("The change report"))
        {
            return;
        }
        var device = PickedDevice();
        var range = SelectedRange();
        if (device is null || range is null)
        {
            SetStatus("Choose a device and a version first.");
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Filter = "HTML (*.html)|*.html",
            FileName = ConfigStore.SafeFileName($"SwitchKeep-{device.DisplayName}-{DateTime.Now:yyyy-MM-dd}.html"),
            InitialDirectory = Directory.Exists(Paths.ReportDir) ? Paths.ReportDir : null,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The diff is computed only after the dialog, so cancelling costs nothing, and the report
        // receives the full result rather than the capped view.
        var result = ConfigDiff.Compute(
            range.Value.From is null ? "" : _store.Read(device.Id, range.Value.From.Id),
            _store.Read(device.Id, range.Value.To.Id));
        try
        {
            File.WriteAllText(dialog.FileName,
                ChangeReport.Build(device, range.Value.From, range.Value.To, result, DateTime.Now));
            SetStatus("Saved " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The report could not be saved: " + ex.Message, "SwitchKeep",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Clears the previous hits, checks the license and the regex, then searches every device's
    /// newest configuration; a stop notice from the search takes the place of the match count.
    /// </summary>
    private void RunSearch()
    {
        _hits.Items.Clear();
        if (!NeedPaid("Searching all configurations"))
        {
            return;
        }
        if (_regex.Checked)
        {
            // An invalid pattern is reported before any configuration is read.
            var error = ConfigSearch.RegexError(_query.Text);
            if (error is not null)
            {
                SetStatus("That is not a valid regular expression: " + error);
                return;
            }
        }
        string? stopped = null;
        var hitsFound = ConfigSearch.Search(
            _store, _settings.Devices, _query.Text, _regex.Checked,
            maskSecrets: _hideSecrets.Checked, notice: m => stopped = m);
        foreach (var hit in hitsFound)
        {
            _hits.Items.Add(new ListViewItem([hit.Device.DisplayName, hit.LineNo.ToString(), hit.Text]));
        }
        if (stopped is not null)
        {
            SetStatus(stopped);
            return;
        }
        // Exactly 1000 hits also gets the note, since the check is "at least"; for example 1000
        // gives "1000 match(es) (first 1000 shown)." and 12 gives "12 match(es).".
        SetStatus(hitsFound.Count == 0
            ? "No match in the newest configurations."
            : $"{hitsFound.Count} match(es)" + (hitsFound.Count >= 1000 ? " (first 1000 shown)" : "") + ".");
    }

    // ----- Settings --------------------------------------------------------

    private void LoadSettingsIntoControls()
    {
        // The retention mode is cast straight to a combo index, so the enum order must match the
        // three items; stored values are clamped because NumericUpDown throws on values outside
        // its bounds, and the SMTP password box is never filled from storage.
        var retention = RetentionPolicy.FromSettings(_settings);
        _retention.SelectedIndex = (int)retention.Mode;
        if (retention.Mode != RetentionMode.All)
        {
            _retentionN.Value = Math.Clamp(retention.Value, 1, RetentionPolicy.MaxValue);
        }
        _retentionN.Enabled = retention.Mode != RetentionMode.All;
        _at.Text = _settings.BackupAtLocal;
        _scheduled.Checked = _settings.ScheduledBackups;
        _trayAlerts.Checked = _settings.Alerts.TrayAlerts;
        var a = _settings.Alerts;
        _smtpHost.Text = a.SmtpHost;
        _smtpPort.Value = Math.Clamp(a.SmtpPort, 1, 65535);
        _smtpSsl.Checked = a.SmtpSsl;
        _smtpUser.Text = a.SmtpUser;
        _from.Text = a.From;
        _to.Text = a.To;
    }

    /// <summary>
    /// Returns false, with nothing changed, when the default time does not parse. Otherwise it
    /// copies the controls into the settings, saves, and stores a new SMTP password only when one
    /// was typed, so an empty box keeps the stored one. On a save failure the in-memory settings
    /// keep the new values and false is returned.
    /// </summary>
    private bool SaveSettings()
    {
        if (!Schedule.TryParse(_at.Text.Trim(), out _))
        {
            MessageBox.Show(this, "Enter the backup time as HH:mm, for example 02:00.", "SwitchKeep");
            return false;
        }
        // For example, index 1 with N = 30 stores "last:30", index 2 with N = 14 stores "days:14",
        // and anything else stores "all".
        _settings.Retention = _retention.SelectedIndex switch
        {
            1 => $"last:{(int)_retentionN.Value}",
            2 => $"days:{(int)_retentionN.Value}",
            _ => "all",
        };
        // The normalized time is stored when NormalizeTime returns one; otherwise the trimmed text
        // is stored.
        _settings.BackupAtLocal = DeviceSchedule.NormalizeTime(_at.Text) ?? _at.Text.Trim();
        _settings.ScheduledBackups = _scheduled.Checked;
        _settings.Alerts.TrayAlerts = _trayAlerts.Checked;
        var a = _settings.Alerts;
        a.SmtpHost = _smtpHost.Text.Trim();
        a.SmtpPort = (int)_smtpPort.Value;
        a.SmtpSsl = _smtpSsl.Checked;
        a.SmtpUser = _smtpUser.Text.Trim();
        a.From = _from.Text.Trim();
        a.To = _to.Text.Trim();
        try
        {
            // The settings are saved before the password is stored, so a failed save leaves the
            // stored password unchanged.
            PersistSettings();
            if (_smtpPass.Text.Length > 0)
            {
                CredentialStore.Set("smtp", _smtpPass.Text);
                _smtpPass.Text = ""; // never leave the secret sitting in the UI
            }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The settings could not be saved: " + ex.Message,
                "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        SetStatus("Settings saved.");
        return true;
    }

    /// <summary>
    /// Saves the settings first so the test uses exactly what is on screen, checks that server,
    /// From and To are set, then sends one message; any failure is logged and shown.
    /// </summary>
    private async Task TestMailAsync()
    {
        if (!SaveSettings())
        {
            return;
        }
        if (!_settings.Alerts.MailConfigured)
        {
            SetStatus("Enter the SMTP server, From and To first.");
            return;
        }
        try
        {
            await new SmtpMailSender().SendAsync(
                _settings.Alerts,
                CredentialStore.TryGet("smtp", out _),
                "SwitchKeep test mail",
                "This is a test from SwitchKeep. Alerts for changed devices and failed backups will arrive at this address.",
                CancellationToken.None);
            SetStatus("Test mail sent.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Test mail failed");
            MessageBox.Show(this, "The test mail could not be sent: " + ex.Message,
                "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the device rows and the history picker from the settings, keeping the selected
    /// device and the picked device by Id, and writes the license line and the tray tooltip.
    /// </summary>
    private void RefreshAll()
    {
        var selectedId = SelectedDevice()?.Id;
        _devices.Items.Clear();
        foreach (var device in _settings.Devices)
        {
            var status = _store.LoadStatus(device.Id);
            var item = new ListViewItem(
            [
                device.DisplayName,
                device.Host,
                VendorProfile.For(device.Vendor).DisplayName,
                device.Protocol.ToString().ToUpperInvariant(),
                DeviceSchedule.Describe(_settings, device),
                status.LastResult,
                status.LastSuccessUtc?.ToLocalTime().ToString("g") ?? "never",
                _store.List(device.Id).Count.ToString(),
            ])
            {
                Tag = device.Id,
            };
            if (status.LastError.Length > 0)
            {
                item.ToolTipText = status.LastError;
            }
            // Failed devices are shown in red; the comparison is against the literal status text
            // "Failed".
            if (status.LastResult == "Failed")
            {
                item.ForeColor = Color.Firebrick;
            }
            item.Selected = device.Id == selectedId;
            _devices.Items.Add(item);
        }

        // History device list
        var current = (_pick.SelectedItem as DeviceItem)?.Id;
        _pick.Items.Clear();
        foreach (var d in _settings.Devices)
        {
            _pick.Items.Add(new DeviceItem(d.Id, d.DisplayName));
        }
        // Setting SelectedItem on the refilled picker raises its selection event, which calls
        // FillVersions; with no devices FillVersions is called directly so the old versions
        // disappear.
        var restored = _pick.Items.Cast<DeviceItem>().FirstOrDefault(x => x.Id == current);
        if (restored is not null)
        {
            _pick.SelectedItem = restored;
        }
        else if (_pick.Items.Count > 0)
        {
            _pick.SelectedItem = _pick.Items[0];
        }
        else
        {
            FillVersions();
        }

        var license = Paid
            ? AppLicense.StatusText()
            : "Free edition: manual backup of 3 devices, newest version only (License tab for the free trial)";
        // During a run the status line keeps the run's progress and summary instead of the license
        // text.
        if (!_running)
        {
            _status.Text = license;
        }
        // The tooltip is cut to 60 characters to stay within the tray icon's text limit.
        _trayIcon.Text = Truncate("SwitchKeep - " + _settings.Devices.Count + " device(s)", 60);
    }

    /// <summary>
    /// For example, Truncate("abcdefg", 5) gives "abcde", and a string of n characters or fewer is
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// May be called from any thread: away from the UI thread it queues itself onto the form's
    /// thread, and once the form is being disposed the update is dropped.
    /// </summary>
    private void SetStatus(string text)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => SetStatus(text)));
            }
            catch (InvalidOperationException)
            {
                // The handle is being destroyed; the update has nowhere to go.
            }
            return;
        }
        _status.Text = text;
    }

    /// <summary>
    /// The tray menu can open the window, back up all devices and exit; a double-click on the icon
    /// also opens the window.
    /// </summary>
    private void BuildTray()
    {
        _trayIcon.Icon = Icon;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open SwitchKeep", null, (_, _) => ShowWindow());
        menu.Items.Add("Back up all now", null, (_, _) => _ = BackupAsync(_settings.Devices.ToList()));
        // Setting _reallyExit before Close makes OnFormClosing close for real instead of hiding.
        menu.Items.Add("Exit", null, (_, _) =>
        {
            _reallyExit = true;
            Close();
        });
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowWindow();
    }

    /// <summary>
    /// Restores a minimized or hidden window and brings it to the front.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// A user close hides to the tray only when scheduled backups would matter: paid edition,
    /// schedule on and at least one device. Any other close, such as a Windows shutdown, cancels a
    /// running backup, removes the tray icon and stops the timer.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing
            && Paid && _settings.ScheduledBackups && _settings.Devices.Count > 0)
        {
            e.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(4000, "SwitchKeep is still running",
                "Nightly backups continue. Use the tray icon to open it or exit.", ToolTipIcon.Info);
            return;
        }
        _cts?.Cancel();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _schedule.Stop();
    }

    /// <summary>
    /// Entry in the history picker; ToString supplies the shown name, and the Id links the entry
    /// back to its device.
    /// </summary>
    private sealed record DeviceItem(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    // ----- License notices -------------------------------------------------

    private void ShowLicenseNoticeIfAny()
    {
        // A null TrialDaysRemaining becomes int.MaxValue, so the notice logic sees no approaching
        // trial end.
        var notice = LicenseNotices.Next(
            _settings,
            AppLicense.IsPaidEdition,
            AppLicense.Core.IsTrialActive,
            AppLicense.Core.TrialDaysRemaining ?? int.MaxValue);
        if (notice is null)
        {
            return;
        }
        try
        {
            // Remember the shown notice so it is not repeated.
            PersistSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and the notice is still shown, although it may then appear
            // again.
            Log.Warning(ex, "Notice state could not be saved");
        }
        // Modal, not balloon: at a scheduled tick the next moment may be hours away.
        MessageBox.Show(this, notice, "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Refreshes the license at most every 30 minutes; the time is recorded before the await, so a
    /// tick during the refresh does not start another, and a failure waits the full interval too.
    /// </summary>
    private async Task RefreshLicenseIfDueAsync()
    {
        if (DateTime.UtcNow - _lastLicenseRefreshUtc < TimeSpan.FromMinutes(30))
        {
            return;
        }
        _lastLicenseRefreshUtc = DateTime.UtcNow;
        try
        {
            // Reflect a license that just changed.
            if (await AppLicense.RefreshAsync())
            {
                RefreshAll();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License refresh failed");
        }
    }

    // ----- App updates -----------------------------------------------------

    private async Task RevalidateAsync()
    {
        // Runs once after load; the lists are redrawn even when nothing changed, and failures are
        // logged only.
        try
        {
            await AppLicense.RevalidateIfDueAsync();
            RefreshAll();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License revalidation failed");
        }
    }

    /// <summary>
    /// Turns the update check's result into notices and shows them; a cancelled check shows
    /// nothing.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            ShowNotices(_updateModel.NoticesFor(
                await _updateModel.CheckAsync(CancellationToken.None)));
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Rebuilds the notice strip: one row per notice with its text and choice buttons, sized to the
    /// current window width but at least 300 pixels wide.
    /// </summary>
    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        _updates.Controls.Clear();
        foreach (var notice in notices)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0),
            };

            // Only the web addresses in the text are links.
            var text = new LinkLabel
            {
                Text = notice.Text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0),
            };
            // A LinkLabel treats its whole text as one link by default, so the links are cleared
            // and only the ranges found in the text are added back.
            text.Links.Clear();
            foreach (var (start, length, url) in UpdateNoticeModel.LinksIn(notice.Text))
            {
                text.Links.Add(start, length, url);
            }
            text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(text);

            // Each choice runs its action, then disposes its row, which removes the row from the
            // strip, and hides the strip when no rows remain.
            void AddChoice(string label, Action act)
            {
                var b = new Button { Text = label, AutoSize = true };
                b.Click += (_, _) =>
                {
                    act();
                    row.Dispose();
                    _updates.Visible = _updates.Controls.Count > 0;
                };
                row.Controls.Add(b);
            }
            if (notice.Kind == UpdateNoticeKind.NewVersion)
            {
                if (notice.ReleaseNotesUrl is not null)
                {
                    AddChoice("Release notes", () => OpenUrl(notice.ReleaseNotesUrl));
                }
                AddChoice("Skip this version", () => _updateModel.SkipVersion(notice));
                AddChoice("Don't show update messages",
                    () => _updateModel.SetMessages(false));
            }
            else
            {
                // The button is disabled while the request is in progress to block repeated
                // clicks; the row goes away on success and the button is enabled again on failure.
                if (notice.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        var (added, message) = await _updateModel.AddToRatchetAsync(
                            CancellationToken.None);
                        SetStatus(message);
                        if (added)
                        {
                            row.Dispose();
                        }
                        else
                        {
                            add.Enabled = true;
                        }
                    };
                    row.Controls.Add(add);
                }
                AddChoice("Remind me later", _updateModel.ReminderShown);
                AddChoice("Don't show again", _updateModel.DontShowReminderAgain);
            }

            _updates.Controls.Add(row);
        }
        _updates.Visible = _updates.Controls.Count > 0;
    }

    /// <summary>
    /// Opens the address through the shell; a Win32Exception, raised when nothing can open it, is
    /// swallowed.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        // Web links only — the notice text could carry another scheme.
        if (!UpdateNoticeModel.IsWebLink(url))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
