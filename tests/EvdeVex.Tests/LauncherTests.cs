/*
 * Drives the launcher's picker window end to end in the test process and checks both what it shows
 * and what it saves. Each test stages fake apps as scripts, writes the manifest and preferences
 * through the core stores, and opens a PickerForm. It then acts on the form either by calling
 * controls directly or by sending real X input through xdotool. Progress depends on Pump running
 * the message loop while the test thread waits, so that timers, clicks and launches move forward.
 * OnDialog arms a timer before an action that opens a blocking modal dialog. Launches are seen
 * through launched.txt, which each staged script appends its name to.
 */
using System.Diagnostics;
using System.Reflection;
using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Comms;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Settings;
using EvdeVex.Core.WhatsNew;
using EvdeVex.Launcher;
using Xunit;

namespace EvdeVex.Tests;

/// <summary>
/// The Launcher's jobs through the real PickerForm under Xvfb (controls found by
/// AccessibleName or text, clicked or typed into, xdotool for the mouse) and Program's
/// autostart path. Apps are small shell scripts staged as &lt;name&gt;.exe that record their start.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Folder that launched.txt is written under, fresh for each instance because xUnit builds a
    /// new class instance per test.
    /// </summary>
    readonly string _home = TestHome.Reset();
    /// <summary>
    /// Random prefix on every exe name, so staged files and preference entries belong to this
    /// instance only. Listed and Pref strip or add the prefix again.
    /// </summary>
    readonly string _tag = "LtT" + Guid.NewGuid().ToString("N").Substring(0, 6);
    // Mono's named mutexes are per process: held here, TrayKeeper sees a running Tray and starts none.
    readonly Mutex _tray = new(false, "EvdeVexTray_SingleInstance");
    /// <summary>
    /// Exe paths written by App, deleted in Dispose.
    /// </summary>
    readonly List<string> _staged = new();
    /// <summary>
    /// Set by Open; Find, AppList and At search inside it.
    /// </summary>
    PickerForm? _picker;

    public void Dispose()
    {
        // Releases the picker first, then removes the staged scripts, then releases the mutex.
        _picker?.Dispose();
        _staged.ForEach(File.Delete);
        _tray.Dispose();
    }

    /// <summary>
    /// Builds a manifest entry. With staged false, no file is written, which models an app listed
    /// in the manifest but absent on disk.
    /// </summary>
    StagedRelease App(string name, bool visible = true, bool staged = true, bool autoStart = false)
    {
        var release = new StagedRelease { ExeName = _tag + name, Version = "1.0", Description = name, Visible = visible, AutoStart = autoStart };
        if (!staged) return release;
        Directory.CreateDirectory(GenesisPaths.CurrentAppsDir);
        // The script appends the untagged name, so Launched yields plain names such as "Till" in
        // launch order.
        File.WriteAllText(release.ExecutablePath, $"#!/bin/sh\necho {name} >> '{_home}/launched.txt'\n");
        // Waited on so the script is executable before any test can launch it.
        Process.Start("chmod", $"+x \"{release.ExecutablePath}\"")!.WaitForExit();
        _staged.Add(release.ExecutablePath);
        return release;
    }

    /// <summary>
    /// Replaces the whole preferences file with just these entries.
    /// </summary>
    static void Prefs(params LauncherAppPreference[] apps) => LauncherPreferencesStore.Save(new LauncherPreferences { Apps = apps.ToList() });

    string[] Launched(int expected)
    {
        var path = Path.Combine(_home, "launched.txt");
        // Polls up to 100 times at 50 ms, about 5 s, pumping events so UI-triggered launches can
        // finish. It returns whatever is there, so a count below expected still reaches the
        // caller's exact assertion.
        for (var i = 0; i < 100 && (!File.Exists(path) || File.ReadAllLines(path).Length < expected); i++) Pump(50);
        return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
    }

    PickerForm Open(params StagedRelease[] manifest)
    {
        // Written before the form is constructed, so the manifest is in place when the picker
        // loads. The 400 ms pump lets the first layout and load run.
        ManifestStore.Write(manifest.ToList());
        _picker = new PickerForm();
        _picker.Show();
        Pump(400);
        return _picker;
    }

    static void Pump(int ms)
    {
        // DoEvents every 10 ms keeps the UI thread serving messages. A plain Sleep would stall
        // timers and queued input.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Pre-order walk: each control comes before its own descendants, covering the whole tree.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// First throws when nothing matches, so a Find call works as an assertion on its own, as in
    /// the header test.
    /// </summary>
    T Find<T>(Func<T, bool> match) where T : Control => All(_picker!).OfType<T>().First(match);
    Button Button(string nameOrText) => Find<Button>(b => b.AccessibleName == nameOrText || b.Text == nameOrText);
    /// <summary>
    /// The app list is told apart by AllowDrop, because the notifications panel also holds a
    /// ListBox.
    /// </summary>
    ListBox AppList => Find<ListBox>(l => l.AllowDrop);
    string[] Listed => AppList.Items.Cast<StagedRelease>().Select(r => r.ExeName.Substring(_tag.Length)).ToArray();
    /// <summary>
    /// Null when the preferences hold no entry for that app.
    /// </summary>
    LauncherAppPreference? Pref(string name) => LauncherPreferencesStore.Load().Apps.FirstOrDefault(a => a.ExeName == _tag + name);

    // Screen point inside the list row of an item, for xdotool.
    string At(int index)
    {
        var p = AppList.PointToScreen(AppList.GetItemRectangle(index).Location + new Size(40, 20));
        return $"{p.X} {p.Y}";
    }

    // Runs xdotool while the picker keeps handling its events.
    static void Xdo(string args)
    {
        var xdotool = Process.Start("xdotool", args)!;
        while (!xdotool.HasExited) Pump(20);
    }

    // Acts on the next modal dialog (message box, RenameForm, WhatsNewForm) once it is open
    // and ready (ready returns true).
    static void OnDialog(Action<Form> act, Func<Form, bool>? ready = null)
    {
        // A timer is needed because ShowDialog blocks the test thread until the dialog closes. The
        // timer ticks inside the dialog's own modal loop.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
            // With no ready check, the first visible modal form is taken; otherwise the timer
            // keeps waiting until ready returns true.
            if (dialog is null || ready?.Invoke(dialog) == false) return;
            // Disposed before act runs, so the action fires once even if it opens a further
            // dialog.
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Program's methods are non-public statics, reached by reflection.
    /// </summary>
    static MethodInfo ProgramMethod(string name) =>
        typeof(PickerForm).Assembly.GetType("EvdeVex.Launcher.Program")!.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    [Fact]
    public void L1_Autostart_starts_the_one_flagged_staged_app_and_opens_no_window()
    {
        // Only Till is flagged. Main must launch it alone and leave no PickerForm open.
        ManifestStore.Write(new() { App("Till", autoStart: true), App("Office") });
        ProgramMethod("Main").Invoke(null, null);
        Assert.Equal(new[] { "Till" }, Launched(1));
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is PickerForm);
    }

    [Fact]
    public void L1_Autostart_falls_back_to_the_picker_when_several_or_an_unstaged_app_are_flagged()
    {
        // Two flagged apps, and later one flagged but unstaged, both make TryAutostart return
        // false. Launched(1) then waits its full 5 s and must find nothing.
        ManifestStore.Write(new() { App("Till", autoStart: true), App("Office", autoStart: true) });
        Assert.False((bool)ProgramMethod("TryAutostart").Invoke(null, null)!);
        ManifestStore.Write(new() { App("Gone", staged: false, autoStart: true) });
        Assert.False((bool)ProgramMethod("TryAutostart").Invoke(null, null)!);
        Assert.Empty(Launched(1));
    }

    [Fact]
    public void L2_Picker_launches_by_button_Enter_and_double_click_and_reports_a_missing_exe()
    {
        Open(App("Till"), App("Office"), App("Gone", staged: false));
        // Selects Office (row 1) directly and presses Launch without the mouse.
        AppList.SelectedIndex = 1;
        Button("Launch").PerformClick();
        Assert.Equal(new[] { "Office" }, Launched(1));
        // A single click on row 0 selects Till, and Return launches it.
        Xdo($"mousemove {At(0)} click 1 sleep 0.2 key Return");
        Assert.Equal(new[] { "Office", "Till" }, Launched(2));
        Xdo($"mousemove {At(1)} click --repeat 2 --delay 60 1");
        Assert.Equal(new[] { "Office", "Till", "Office" }, Launched(3));

        // Row 2 has no file, so the double-click raises a message box. The armed handler records
        // its caption and closes it.
        string? error = null;
        OnDialog(d => { error = d.Text; d.Close(); });
        Xdo($"mousemove {At(2)} click --repeat 2 --delay 60 1");
        Pump(1500);
        Assert.Equal("Genesis Launcher", error);
        // Waits the full 5 s for a fourth line and must still see three, proving nothing was
        // started.
        Assert.Equal(3, Launched(4).Length);

        Button("Tile view").PerformClick();
        // The tile is found through its Tag, the StagedRelease it stands for.
        var tile = Find<Panel>(p => (p.Tag as StagedRelease)?.ExeName == _tag + "Till");
        var at = tile.PointToScreen(new Point(4, 4));
        Xdo($"mousemove {at.X} {at.Y} click --repeat 2 --delay 60 1");
        // Windows sends a double-click's second click to the same window: the first must not rebuild the tile.
        Assert.False(tile.IsDisposed);
        Assert.Equal(new[] { "Office", "Till", "Office", "Till" }, Launched(4));
    }

    [Fact]
    public void Visible_apps_follow_hidden_forced_visible_sort_order_and_search()
    {
        Prefs(new LauncherAppPreference { ExeName = _tag + "Office", SortOrder = 0 },
            new LauncherAppPreference { ExeName = _tag + "Till", SortOrder = 1 },
            new LauncherAppPreference { ExeName = _tag + "Hidden", Hidden = true },
            new LauncherAppPreference { ExeName = _tag + "Shown", ForcedVisible = true, SortOrder = 1005 },
            new LauncherAppPreference { ExeName = _tag + "Both", Hidden = true, ForcedVisible = true });
        Open(App("Till"), App("Hidden"), App("Office"), App("Unassigned", visible: false), App("Shown", visible: false),
            App("Both"), App("Reports"));
        // Office (order 0) and Till (1) come first. Reports, visible with no preference, follows.
        // Shown, not visible but forced visible with order 1005, is last. Hidden, Unassigned (not
        // visible, not forced) and Both (hidden and forced) are all left out.
        Assert.Equal(new[] { "Office", "Till", "Reports", "Shown" }, Listed);

        Find<TextBox>(t => t.PlaceholderText == "Search…").Text = "o";
        // "Office" has only a capital O, so its match on "o" shows the search ignores case. Till
        // drops out.
        Assert.Equal(new[] { "Office", "Reports", "Shown" }, Listed);
    }

    [Fact]
    public void L3_Item_menu_renames_resets_and_hides_and_the_background_menu_reveals()
    {
        Open(App("Till"), App("Unassigned", visible: false));
        Button("Tile view").PerformClick();
        // Looks up an entry by text in the context menu of the first app tile.
        ToolStripItem Item(string text) =>
            Find<Panel>(p => p.Tag is StagedRelease).ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == text);

        // Fills in and saves the rename dialog that the following menu click opens.
        OnDialog(d => { All(d).OfType<TextBox>().Single().Text = "Front Till"; All(d).OfType<Button>().First(b => b.Text == "Save").PerformClick(); });
        Item("Rename...").PerformClick();
        Assert.Equal("Front Till", Pref("Till")!.CustomDisplayName);
        // Reset to default clears the custom name back to null.
        OnDialog(d => All(d).OfType<Button>().First(b => b.Text == "Reset to default").PerformClick());
        Item("Rename...").PerformClick();
        Assert.Null(Pref("Till")!.CustomDisplayName);
        Item("Hide").PerformClick();
        Assert.True(Pref("Till")!.Hidden);

        var tiles = Find<FlowLayoutPanel>(f => f.AllowDrop);
        var menu = tiles.ContextMenuStrip!;
        menu.Show(tiles, Point.Empty);
        // The background menu shows a header, a separator with empty text, then the apps not on
        // show: Unassigned (never visible) and Till (just hidden).
        Assert.Equal(new[] { "Show a hidden app", "", "Unassigned", "Till" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? ""));
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Unassigned").PerformClick();
        menu.Close();
        Assert.True(Pref("Unassigned")!.ForcedVisible);
        // Forcing Unassigned visible leaves Till hidden, so Unassigned is the only tile.
        Assert.Equal(new[] { "Unassigned" }, tiles.Controls.Cast<Control>().Select(t => ((StagedRelease)t.Tag!).Description));
    }

    [Fact]
    public void L3_A_tile_menu_open_while_the_manifest_reloads_leaves_the_next_menu_working()
    {
        var till = App("Till");
        Open(till);
        Button("Tile view").PerformClick();
        var first = Find<Panel>(p => p.Tag is StagedRelease);
        var at = first.PointToScreen(new Point(4, 4));
        // A right-click on the tile opens its context menu.
        Xdo($"mousemove {at.X} {at.Y} click 3");
        Assert.True(first.ContextMenuStrip!.Visible);
        // A sync rewrites the manifest: the refresh timer reloads it and rebuilds the tiles under the open menu.
        ManifestStore.Write(new List<StagedRelease> { till });
        // Waits up to 15 s for the reload to dispose the old tile under the open menu.
        for (var i = 0; i < 150 && !first.IsDisposed; i++) Pump(100);
        Assert.True(first.IsDisposed);

        // Escape, then Rename... on the new tile's menu, in Application.Run as Program runs the picker:
        // its loop hands keys and clicks to the open menu.
        OnDialog(d => { All(d).OfType<TextBox>().Single().Text = "Front Till"; All(d).OfType<Button>().First(b => b.Text == "Save").PerformClick(); });
        // Started without Xdo so the input runs while Application.Run owns the loop, not Pump.
        Process.Start("xdotool", $"key Escape sleep 0.5 mousemove {at.X} {at.Y} click 3 sleep 0.5 mousemove_relative 20 10 click 1");
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // Closes the picker once the rename is saved or 20 s pass, which ends Application.Run. A
        // timeout leaves the name null and fails the assertion below.
        var closer = new System.Windows.Forms.Timer { Interval = 200 };
        closer.Tick += (_, _) =>
        {
            if (Pref("Till")?.CustomDisplayName is null && DateTime.UtcNow < deadline) return;
            closer.Dispose();
            _picker!.Close();
        };
        closer.Start();
        Application.Run(_picker);
        Assert.Equal("Front Till", Pref("Till")!.CustomDisplayName);
    }

    [Fact]
    public void L4_Dragging_an_app_onto_another_saves_the_new_order()
    {
        Open(App("Till"), App("Office"), App("Reports"));
        // Presses on Reports (row 2), moves in small steps, travels to Till (row 0), nudges again
        // and releases there.
        Xdo($"mousemove {At(2)} mousedown 1 sleep 0.2 mousemove_relative 5 5 sleep 0.2 mousemove_relative 5 5 sleep 0.2 mousemove {At(0)} sleep 0.3 mousemove_relative 2 2 sleep 0.3 mouseup 1");
        Pump(1000);
        Assert.Equal(new[] { "Reports", "Till", "Office" }, Listed);
        // Saved order follows the new list: Reports 0, Till 1, Office 2.
        Assert.Equal(new[] { 1, 2, 0 }, new[] { "Till", "Office", "Reports" }.Select(n => Pref(n)!.SortOrder));
    }

    [Fact]
    public void L5_View_mode_and_window_bounds_are_saved()
    {
        var picker = Open(App("Till"));
        Button("Tile view").PerformClick();
        // The view mode is saved on the click, while the window bounds are saved on Close.
        Assert.Equal("Tiles", LauncherPreferencesStore.Load().ViewMode);
        picker.Close();
        var prefs = LauncherPreferencesStore.Load();
        Assert.Equal((picker.Width, picker.Height, picker.Left, picker.Top), (prefs.WindowWidth, prefs.WindowHeight, prefs.WindowLeft, prefs.WindowTop));
    }

    [Fact]
    public void L6_Notifications_badge_mark_read_clear_read_and_banner()
    {
        // One item is already read, so the badge starts at the two unread ones.
        InboxStore.Add(new InboxItem { NotificationId = "old", Title = "Backup done", Read = true });
        InboxStore.Add(new InboxItem { NotificationId = "n2", Title = "Till 3 offline" });
        InboxStore.Add(new InboxItem { NotificationId = "n1", Title = "Prices", Link = "https://example.com" });
        Open(App("Till"));
        var bell = Button("Notifications");
        Assert.EndsWith(" 2", bell.Text);

        bell.PerformClick();
        // The notification list is the ListBox with three items. Row 0 has to be n1: it shows Open
        // Link, is then read, and is removed by Clear read.
        Find<ListBox>(l => l.Items.Count == 3).SelectedIndex = 0;
        Assert.True(Button("Open Link").Visible);
        Assert.EndsWith(" 1", bell.Text);
        Button("Clear read").PerformClick();
        Assert.Equal(new[] { "n2" }, InboxStore.Read().Select(i => i.NotificationId));

        InboxStore.Add(new InboxItem { NotificationId = "n3", Title = "Stocktake tonight", Body = "Close the tills by 21:00." });
        // Waits past one refresh so the new item is picked up.
        Pump(10500); // the picker's 10 s refresh
        Assert.True(Find<Label>(l => l.Text == "Stocktake tonight").Parent!.Visible);
        // Unread are now n2 and n3.
        Assert.EndsWith(" 2", bell.Text);
    }

    [Fact]
    public void L7_WhatsNew_is_orange_while_unread_and_the_dialog_shows_the_posts_and_marks_them_seen()
    {
        var published = DateTimeOffset.UtcNow.AddDays(-1);
        WhatsNewStore.Write(new() { new WhatsNewPost { Id = "p1", Title = "Faster receipts", Body = "Half the time.", PublishedAt = published } });
        Open(App("Till"));
        var button = Button("What's New");
        // An unseen post gives the button its label and a fixed orange back colour.
        Assert.Equal(("What's New", Color.FromArgb(0xFF, 0x6A, 0x00).ToArgb()), (button.Text, button.BackColor.ToArgb()));

        string? shown = null;
        // The ready check waits until the dialog's RichTextBox exists before reading its text.
        OnDialog(d => { shown = All(d).OfType<RichTextBox>().Single().Text; d.Close(); }, d => All(d).OfType<RichTextBox>().Any());
        button.PerformClick();
        Assert.Contains("Faster receipts", shown);
        // Seen time is stored as the post's PublishedAt, after which the button shows no text.
        Assert.Equal(published, LauncherPreferencesStore.Load().WhatsNewLastSeenUtc);
        Assert.Equal("", button.Text);
    }

    [Fact]
    public void L8_Update_writes_the_refresh_flag_and_reports_what_the_Tray_staged()
    {
        var till = App("Till");
        Open(till);
        var update = Button("Check for updates");
        update.PerformClick();
        Pump(300);
        // Clicking writes the refresh flag file that the Tray reads.
        Assert.True(File.Exists(GenesisPaths.RefreshRequestPath));

        // The Tray's part: it takes the flag and rewrites manifest.json with a new app.
        File.Delete(GenesisPaths.RefreshRequestPath);
        ManifestStore.Write(new() { till, App("Office") });
        // Waits up to 5 s for the button to report the change.
        for (var i = 0; i < 50 && !update.Text.Contains("new"); i++) Pump(100);
        // Office is the only exe not in the previous manifest, hence +1.
        Assert.Equal("\u27F3 +1 new", update.Text);
        Assert.Equal(new[] { "Till", "Office" }, Listed);
    }

    [Fact]
    public void L9_More_menu_writes_the_command_for_the_Tray_and_confirms_first_where_asked()
    {
        Open(App("Till"));
        var more = Button("More options");
        // Bottom-left corner of the button, used as the origin for the menu item offsets.
        var corner = more.PointToScreen(new Point(0, more.Height));
        more.PerformClick();
        Pump(300);
        // The 11 px offset lands on the item that writes Status; 136 lands on the item that writes
        // Exit.
        Xdo($"mousemove {corner.X + 40} {corner.Y + 11} click 1");
        Pump(300);
        Assert.Equal("Status", File.ReadAllText(GenesisPaths.LauncherCommandPath));

        string? question = null;
        // Setting DialogResult answers Yes and closes the confirmation.
        OnDialog(d => { question = d.Text; d.DialogResult = DialogResult.Yes; });
        more.PerformClick();
        Pump(300);
        Xdo($"mousemove {corner.X + 40} {corner.Y + 136} click 1");
        Pump(1500);
        Assert.Equal("Genesis Launcher", question);
        Assert.Equal("Exit", File.ReadAllText(GenesisPaths.LauncherCommandPath));
    }

    [Fact]
    public void L10_Empty_state_says_why_and_Start_EvdeVex_clears_the_stopped_flag()
    {
        // With no apps staged and the stopped flag set, the picker shows the empty state and the
        // start button.
        TrayWatchdog.MarkStoppedByUser();
        Open();
        Assert.True(Find<Label>(l => l.Text == "EvdeVex isn't set up yet.").Visible);
        var start = Button("Start EvdeVex");
        Assert.True(start.Visible);
        start.PerformClick();
        Assert.False(TrayWatchdog.IsStoppedByUser());
    }

    [Fact]
    public void L11_Header_shows_the_version_and_SERVER_for_the_Server_role()
    {
        LocalSettingsStore.Save(new LocalSettings { MachineRole = MachineRole.Server });
        Open(App("Till"));
        // Find throws when no label matches, so these lines are the assertions.
        Find<Label>(l => l.Text == $"v{AppVersionInfo.Current}  ·  SERVER");
        // Disposed before reopening, since Open replaces _picker.
        _picker!.Dispose();
        LocalSettingsStore.Save(new LocalSettings { MachineRole = MachineRole.Pos });
        Open(App("Till"));
        Find<Label>(l => l.Text == $"v{AppVersionInfo.Current}");
    }

    [Fact]
    public void Unreadable_preferences_load_as_the_defaults()
    {
        File.WriteAllText(GenesisPaths.LauncherPreferencesPath, "{ not json");
        var prefs = LauncherPreferencesStore.Load();
        // Unparsable JSON gives the defaults: List view, no apps, no stored width.
        Assert.Equal(("List", 0, null), (prefs.ViewMode, prefs.Apps.Count, prefs.WindowWidth));
    }
}
