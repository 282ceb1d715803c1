using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Licensing;
using SwitchKeep.Tests;
using Xunit;

// The data folder, the licence state and the display are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwitchKeep.UI.Tests;

/// <summary>The window's own forms, shown on a virtual display (xvfb-run), each test in a fresh data folder.</summary>
public sealed class WindowTests
{
    public WindowTests()
    {
        FakeDevices.FreshData();
        AppLicense.Initialize();
    }

    [Fact]
    public void NewDeviceIsRefusedUntilEveryCheckPasses()
    {
        var taken = new DeviceConfig { Name = "core-sw", Host = "core.example" };
        Show(() => new DeviceDialog(null, [taken]), dialog =>
        {
            // Each step fills what the last one was refused for, so every check turns it down in turn.
            Refused(dialog);
            Field<TextBox>(dialog, "_host").Text = "core2.example";
            Refused(dialog);
            Field<TextBox>(dialog, "_user").Text = "backup";
            Refused(dialog);
            Field<TextBox>(dialog, "_password").Text = "pw";
            Field<TextBox>(dialog, "_time").Text = "24:10";
            Refused(dialog);
            Field<TextBox>(dialog, "_time").Text = "3:05";
            Field<TextBox>(dialog, "_name").Text = "CORE-SW";
            Refused(dialog);

            Field<TextBox>(dialog, "_name").Text = "core-sw2";
            Assert.Equal((DialogResult.OK, 0), Accept(dialog));
            Assert.Equal(("core-sw2", "core2.example", "backup"), (dialog.Device.Name, dialog.Device.Host, dialog.Device.User));
            Assert.Equal(("03:05", "pw"), (dialog.ScheduleTime, dialog.NewPassword));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void EditKeepsThePasswordAndForgetsTheKeyOfANewHost()
    {
        var device = new DeviceConfig { Name = "sw1", Host = "sw1.example", User = "backup", Vendor = Vendor.ArubaOsSwitch, HostKeySha256 = "key", BackupAt = "04:10" };
        Show(() => new DeviceDialog(device, [device], "02:00"), dialog =>
        {
            // The default time is only for a device without one of its own.
            Assert.Equal("04:10", Field<TextBox>(dialog, "_time").Text);
            // The box counts for Cisco only, so an Aruba saves without an enable password.
            Field<CheckBox>(dialog, "_useEnable").Checked = true;
            Field<TextBox>(dialog, "_enable").Text = "en";
            Assert.Equal((DialogResult.OK, 0), Accept(dialog));
            Assert.Equal("key", device.HostKeySha256);
            Assert.Null(dialog.NewPassword);
            Assert.Null(dialog.NewEnablePassword);
            Assert.True(dialog.RemoveEnablePassword);

            Field<ComboBox>(dialog, "_vendor").SelectedIndex = 0;
            Field<TextBox>(dialog, "_host").Text = "sw1-new.example";
            Assert.Equal((DialogResult.OK, 0), Accept(dialog));
            Assert.True(device.UsesEnablePassword);
            Assert.Equal("en", dialog.NewEnablePassword);
            Assert.Equal("", device.HostKeySha256);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task BackUpAllFillsTheDeviceList()
    {
        // Two devices, so the run's progress lines can still be queued when it ends.
        using var sw = FakeDevices.Telnet("cisco");
        using var sw2 = FakeDevices.Telnet("cisco");
        Assert.Equal(0, (await sw.AddAsync("sw1")).Code);
        Assert.Equal(0, (await sw2.AddAsync("sw2")).Code);
        Show(() => new MainForm(), async form =>
        {
            await BackUpAll(form);
            var rows = Field<ListView>(form, "_devices").Items.Cast<ListViewItem>().ToList();
            Assert.Equal(2, rows.Count);
            var row = rows[0].SubItems;
            Assert.Equal(("sw1", "First", "1"), (row[0].Text, row[5].Text, row[7].Text));
            Assert.NotEqual("never", row[6].Text);
            // The run's queued messages are handled first: the summary must come after every progress line.
            Application.DoEvents();
            Assert.Equal("2 device(s): 0 changed, 0 failed.", Field<Label>(form, "_status").Text);
        });
    }

    [Fact]
    public async Task BackUpAllStillSumsUpWhenTheNewHostKeyCannotBeSaved()
    {
        Assert.Equal(0, (await FakeDevices.Ssh().AddAsync("core")).Code);
        // The data folders are made at start, as the program does.
        Paths.EnsureAll();
        Show(() => new MainForm(), async form =>
        {
            // Root is refused only by an immutable folder: the settings file can't be replaced, the device's folder still takes the backup.
            FakeDevices.RunCommand("chattr", "+i " + Paths.Root);
            try { await BackUpAll(form); }
            finally { FakeDevices.RunCommand("chattr", "-i " + Paths.Root); }
            Assert.Equal("First", Field<ListView>(form, "_devices").Items[0].SubItems[5].Text);
            Application.DoEvents();
            Assert.StartsWith("The new host keys could not be saved:", Field<Label>(form, "_status").Text);
        });
    }

    /// <summary>Clicks Back up all and waits for the run to end.</summary>
    private static async Task BackUpAll(MainForm form)
    {
        All(form).OfType<Button>().Single(b => b.Text == "Back up all").PerformClick();
        for (var waited = 0; Field<bool>(form, "_running"); waited += 200)
        {
            Assert.True(waited < 120_000, "The backup did not end.");
            await Task.Delay(200);
        }
    }

    /// <summary>Clicks OK, closing any message box it shows; returns the dialog's result and how many boxes there were.</summary>
    private static (DialogResult, int) Accept(DeviceDialog dialog)
    {
        var boxes = 0;
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != dialog).ToList())
            {
                boxes++;
                box.Close();
            }
        };
        closer.Start();
        ((Button)dialog.AcceptButton).PerformClick();
        return (dialog.DialogResult, boxes);
    }

    private static void Refused(DeviceDialog dialog)
    {
        Assert.Equal((DialogResult.None, 1), Accept(dialog));
        // Nothing is written to the device until every check passes.
        Assert.Equal("", dialog.Device.Host);
    }

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    // Mono's forms all live on one thread, so every test's form runs on this one, in turn.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var job in work.GetConsumingEnumerable()) job();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Shows the form on the UI thread, runs the script once it is shown, then closes it.</summary>
    private static void Show<T>(Func<T> create, Func<T, Task> script) where T : Form
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                using var form = create();
                form.Shown += async (_, _) =>
                {
                    try { await script(form); }
                    catch (Exception ex) { error = ex; }
                    finally { form.Close(); }
                };
                Application.Run(form);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done.Set();
        });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }
}
