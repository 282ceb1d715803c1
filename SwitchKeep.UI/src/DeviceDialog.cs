/*
 * A modal dialog that edits one DeviceConfig, used both for adding a device and for editing a
 * saved one. The constructor copies the device's fields into controls and lays them out in a
 * two-column grid. It also wires the protocol, Forget and OK handlers. Clicking OK runs TryAccept,
 * which checks the input and either shows a message and keeps the dialog open, or writes the
 * values into Device and closes with OK. Passwords and the schedule are not written into Device;
 * they are handed back through properties for the caller to apply.
 */
using System.Drawing;
using SOLMEVIO.Tools.WinFormsKit;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.UI;

/// <summary>Add one device, or edit a saved one.</summary>
internal sealed class DeviceDialog : Form
{
    /// <summary>
    /// Two columns: each Row call adds a label and then a control. Any cell added on its own must
    /// be paired with a filler Label so later rows stay aligned.
    /// </summary>
    private readonly TableLayoutPanel grid;
    private readonly TextBox _name, _host, _user, _group, _password, _enable;
    private readonly ComboBox _vendor, _protocol;
    private readonly NumericUpDown _port;
    private readonly CheckBox _useEnable;
    private readonly Button forget;
    private readonly Label _warn;
    /// <summary>
    /// True when editing. It decides the title, whether a password is required, which hints appear,
    /// whether Forget starts enabled, and whether a changed host clears the key.
    /// </summary>
    private readonly bool _existing;
    /// <summary>
    /// The host as it was when the dialog opened. On OK it is compared, ignoring case, with the new
    /// host to decide whether to drop the saved host key.
    /// </summary>
    private readonly string _oldHost;
    /// <summary>
    /// A copy of the devices passed in. It is used only for the duplicate-name check, and is empty
    /// when no list was given.
    /// </summary>
    private readonly IReadOnlyList<DeviceConfig> _others;
    /// <summary>
    /// Set by the Forget button but applied only in TryAccept, so Cancel leaves the saved key in
    /// place.
    /// </summary>
    private bool _forgetHostKey;
    private readonly TextBox _time;
    private readonly ComboBox _day;

    public DeviceConfig Device { get; }

    /// <summary>The typed backup time, already validated, empty to leave the device unscheduled.</summary>
    public string? ScheduleTime { get; private set; }

    /// <summary>The chosen weekday, null for every day.</summary>
    public DayOfWeek? ScheduleDay { get; private set; }

    /// <summary>Null keeps the saved password; anything typed replaces it.</summary>
    public string? NewPassword { get; private set; }

    /// <summary>Null keeps the saved enable password.</summary>
    public string? NewEnablePassword { get; private set; }

    /// <summary>
    /// True whenever the accepted device does not use an enable password, including every brand
    /// other than CiscoIos.
    /// </summary>
    public bool RemoveEnablePassword { get; private set; }

    /// <summary>
    /// When editing, existing is the caller's own object, so an accepted dialog changes it
    /// directly. defaultTime is used only when editing a device that has no saved time.
    /// </summary>
    public DeviceDialog(
        DeviceConfig? existing,
        IEnumerable<DeviceConfig>? allDevices = null,
        string? defaultTime = null)
    {
        _name = new TextBox { Width = 300 };
        _host = new TextBox { Width = 300 };
        _user = new TextBox { Width = 300 };
        _group = new TextBox { Width = 300 };
        _password = new TextBox { Width = 300, UseSystemPasswordChar = true };
        _enable = new TextBox { Width = 300, UseSystemPasswordChar = true };
        _vendor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        _protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        // The 1 to 65535 range is the range of TCP ports. The 22 set here is replaced from the
        // device below.
        _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 22, Width = 80 };
        _useEnable = new CheckBox
        {
            Text = "The device asks for an enable password (Cisco)", AutoSize = true,
        };
        _warn = new Label { AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.Firebrick };
        _time = new TextBox { Width = 70, AccessibleName = "Backup time (HH:mm, 24 hour)" };
        _day = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, AccessibleName = "Backup day" };

        _others = (allDevices ?? Array.Empty<DeviceConfig>()).ToList();
        _existing = existing is not null;
        Device = existing ?? new DeviceConfig();
        _oldHost = Device.Host;

        Text = _existing ? "Edit device" : "Add device";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;

        foreach (VendorProfile profile in VendorProfile.All)
        {
            _vendor.Items.Add(new Item<Vendor>(profile.Vendor, profile.DisplayName));
        }

        _protocol.Items.Add(new Item<DeviceProtocol>(DeviceProtocol.Ssh, "SSH (beta)"));
        _protocol.Items.Add(new Item<DeviceProtocol>(DeviceProtocol.Telnet, "Telnet (not encrypted)"));

        _name.Text = Device.Name;
        _host.Text = Device.Host;
        _user.Text = Device.User;
        _group.Text = Device.Group;
        // FindIndex returns -1 for a vendor that is not in the list, and Math.Max turns that into
        // the first brand.
        _vendor.SelectedIndex = Math.Max(
            0,
            _vendor.Items
                .Cast<Item<Vendor>>()
                .ToList()
                .FindIndex(i => i.Value == Device.Vendor));
        // Any protocol other than Ssh shows as Telnet, relying on Ssh being added first and Telnet
        // second.
        _protocol.SelectedIndex = Device.Protocol == DeviceProtocol.Ssh ? 0 : 1;
        // A saved port outside 1 to 65535, such as 0, is replaced by the protocol's default,
        // because NumericUpDown would reject it.
        _port.Value = Device.Port > 0 && Device.Port < 65536
            ? Device.Port
            : DeviceConfig.DefaultPort(Device.Protocol);
        _useEnable.Checked = Device.UsesEnablePassword;

        _protocol.SelectedIndexChanged += (_, _) =>
        {
            DeviceProtocol chosen = ((Item<DeviceProtocol>)_protocol.SelectedItem!).Value;

            // Follow the protocol's usual port unless the person chose a custom one.
            if (_port.Value == DeviceConfig.DefaultPort(
                    chosen == DeviceProtocol.Ssh ? DeviceProtocol.Telnet : DeviceProtocol.Ssh))
            {
                _port.Value = DeviceConfig.DefaultPort(chosen);
            }

            _warn.Text = chosen == DeviceProtocol.Telnet
                ? "Telnet sends the login and the whole configuration across the network in clear text. "
                    + "Use SSH whenever the device allows it."
                : "";
        };
        // Set here as well because the handler above is attached after SelectedIndex was set, so
        // it never ran for the starting protocol.
        _warn.Text = Device.Protocol == DeviceProtocol.Telnet
            ? "Telnet sends the login and the whole configuration across the network in clear text. "
                + "Use SSH whenever the device allows it."
            : "";

        grid = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12),
            Dock = DockStyle.Fill,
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

        Row("Name:", _name);
        Row("Host or IP:", _host);
        Row("Brand:", _vendor);
        var protoPort = new FlowLayoutPanel { AutoSize = true };
        protoPort.Controls.Add(_protocol);
        protoPort.Controls.Add(new Label
        {
            Text = "Port:",
            AutoSize = true,
            Margin = new Padding(12, 6, 4, 0),
        });
        protoPort.Controls.Add(_port);
        Row("Connect with:", protoPort);
        Row("User name:", _user);
        Row("Password:", _password);
        // Either branch adds one cell, and the empty label that follows completes the row. This
        // lets the checkbox start a fresh row that spans both columns.
        if (_existing)
        {
            grid.Controls.Add(new Label
            {
                Text = "(leave the password empty to keep the saved one)",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
            });
        }
        else
        {
            grid.Controls.Add(new Label());
        }

        grid.Controls.Add(new Label());
        grid.Controls.Add(_useEnable);
        grid.SetColumnSpan(_useEnable, 2);
        Row("Enable password:", _enable);
        Row("Group (optional):", _group);
        _day.Items.Add("Every day");
        foreach (DayOfWeek d in Enum.GetValues<DayOfWeek>())
        {
            _day.Items.Add(d.ToString());
        }

        // Index 0 is "Every day", so a weekday with value n sits at index n+1: Monday (1) is at
        // index 2. TryAccept reverses this mapping.
        _day.SelectedIndex = Device.BackupDay is { } savedDay ? (int)savedDay + 1 : 0;
        // When editing, the saved time is shown, and a passed defaultTime only when there is none;
        // for a new device it is ignored, since an empty box gets the next free slot.
        _time.Text = _existing ? (Device.BackupAt ?? defaultTime ?? "") : (Device.BackupAt ?? "");
        var schedule = new FlowLayoutPanel { AutoSize = true };
        schedule.Controls.Add(_time);
        schedule.Controls.Add(new Label
        {
            Text = "on",
            AutoSize = true,
            Margin = new Padding(8, 6, 8, 0),
        });
        schedule.Controls.Add(_day);
        Row("Backup time (HH:mm):", schedule);
        // The empty label fills the label column, so the hint below lands beside the time box.
        if (!_existing)
        {
            grid.Controls.Add(new Label());
        }

        if (!_existing)
        {
            grid.Controls.Add(new Label
            {
                Text = "(leave the time empty to get the next free 5-minute slot from 02:00)",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
            });
        }

        grid.Controls.Add(_warn);
        grid.SetColumnSpan(_warn, 2);

        // Always visible, and off unless there is a key to forget.
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        forget = new Button
        {
            Text = "Forget host key",
            AutoSize = true,
            Enabled = _existing && Device.HostKeySha256.Length > 0,
        };
        forget.Click += (_, _) =>
        {
            _forgetHostKey = true;
            forget.Enabled = false;
            MessageBox.Show(
                this,
                "The next backup trusts whatever key the device presents and remembers it.",
                "SwitchKeep");
        };

        // Right to left: the first button added, Cancel, sits at the far right, then OK, then
        // Forget.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8),
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(forget);
        ok.TabIndex = 0;
        cancel.TabIndex = 1;
        forget.TabIndex = 2;

        // The button panel docks to the bottom, and the grid fills whatever space is left above
        // it.
        Controls.Add(grid);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        ok.Click += (_, _) => TryAccept();
        ClientSize = new Size(500, 540);
        ThemeManager.Attach(this);

        // The checks run in order, and the first one that fails shows a message and returns. In
        // that case Device is left untouched and the dialog stays open.
        void TryAccept()
        {
            if (string.IsNullOrWhiteSpace(_host.Text))
            {
                MessageBox.Show(this, "Enter the device's host name or IP address.", "SwitchKeep");
                return;
            }

            if (string.IsNullOrWhiteSpace(_user.Text))
            {
                MessageBox.Show(
                    this, "Enter the user name SwitchKeep logs in with. A read-only account is enough.", "SwitchKeep");
                return;
            }

            // Only a new device needs a password. When editing, an empty box means keep the saved
            // one.
            if (!_existing && _password.Text.Length == 0)
            {
                MessageBox.Show(this, "Enter the password.", "SwitchKeep");
                return;
            }

            // An empty time is allowed. Any other text must pass the same NormalizeTime call that
            // later produces ScheduleTime.
            if (_time.Text.Trim().Length > 0
                && DeviceSchedule.NormalizeTime(_time.Text) is null)
            {
                MessageBox.Show(
                    this,
                    "Enter the backup time as HH:mm in 24-hour time, for example 02:30.",
                    "SwitchKeep");
                _time.Focus();
                return;
            }

            // Two devices under one name could not be told apart in reports or on the
            // command line.
            var candidate = new DeviceConfig
            {
                Id = Device.Id,
                Name = _name.Text.Trim(),
                Host = _host.Text.Trim(),
            };
            DeviceConfig? clash = DeviceNames.Conflict(_others, candidate);
            if (clash is not null)
            {
                MessageBox.Show(
                    this,
                    "Another device is already named '" + clash.DisplayName + "'. Give this one a "
                    + "different name so reports and the command line can tell them apart.",
                    "SwitchKeep");
                return;
            }

            // Device is written only after every check has passed, so a failed OK changes nothing.
            Device.Name = _name.Text.Trim();
            Device.Host = _host.Text.Trim();
            Device.User = _user.Text.Trim();
            Device.Group = _group.Text.Trim();
            Device.Vendor = ((Item<Vendor>)_vendor.SelectedItem!).Value;
            Device.Protocol = ((Item<DeviceProtocol>)_protocol.SelectedItem!).Value;
            Device.Port = (int)_port.Value;
            // A ticked box counts only for CiscoIos; with any other brand the device ends up
            // without an enable password.
            Device.UsesEnablePassword = _useEnable.Checked && Device.Vendor == Vendor.CiscoIos;

            // A changed host is a different device as far as the host key goes.
            if (_forgetHostKey
                || (_existing && !string.Equals(_oldHost, Device.Host, StringComparison.OrdinalIgnoreCase)))
            {
                Device.HostKeySha256 = "";
            }

            ScheduleTime = DeviceSchedule.NormalizeTime(_time.Text);
            // Reverses the index mapping used when filling the day list: index 0 gives null,
            // meaning every day, and index 2 gives Monday.
            ScheduleDay = _day.SelectedIndex <= 0 ? null : (DayOfWeek)(_day.SelectedIndex - 1);
            NewPassword = _password.Text.Length > 0 ? _password.Text : null;
            // Enable text typed for a device that does not use an enable password is dropped, and
            // RemoveEnablePassword is then true.
            NewEnablePassword = Device.UsesEnablePassword && _enable.Text.Length > 0
                ? _enable.Text
                : null;
            RemoveEnablePassword = !Device.UsesEnablePassword;
            // Setting DialogResult on a modal form closes it with that result.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// ToString supplies the text the combo box shows, while Value carries the enum that TryAccept
    /// reads back through a cast.
    /// </summary>
    private sealed record Item<T>(T Value, string Text)
    {
        public override string ToString() => Text;
    }
}
