/*
 * Shows the apps staged in the manifest in a window and starts the chosen one through the shell.
 * LoadManifest reads the manifest and per-app preferences into _allReleases, narrows them to the
 * visible subset _releases, and ApplySortAndFilter derives _displayList, which is the index space
 * for the owner-drawn list, the tiles, drag-reorder and launching. Selection is kept by exe name
 * in _selectedExeName so it survives re-sorting, filtering and re-rendering. A 10 s timer polls
 * the manifest write time, the notification inbox, What's New and the tray state. Commands reach
 * the tray process by writing request files. A counted busy state pulses a coloured frame around
 * the window.
 */
using System.Diagnostics;
using EvdeVex.Core;
using EvdeVex.Core.Bootstrap;
using EvdeVex.Core.Comms;
using EvdeVex.Core.Manifest;
using EvdeVex.Core.Settings;
using EvdeVex.Core.WhatsNew;

namespace EvdeVex.Launcher;

public partial class PickerForm : Form
{
    /// <summary>
    /// The What's New pulse lasts 6000 ms in total and uses 1200 ms as the period passed to
    /// AttentionPulse.Phase. A 45 ms tick gives about 133 repaints before OnWhatsNewPulseTick
    /// settles the button on solid orange.
    /// </summary>
    private const double WhatsNewPulseDurationMs = 6000;
    private const double WhatsNewPulsePeriodMs = 1200;
    private const int WhatsNewPulseIntervalMs = 45;
    /// <summary>
    /// The 96 px height is the same figure AutoFitHeight uses for the header when it sizes a
    /// first-run window.
    /// </summary>
    private readonly Panel _header = new() { Dock = DockStyle.Top, Height = 96, BackColor = Color.White };
    /// <summary>
    /// Starts collapsed at height 0 and hidden. ShowBanner and HideBanner switch Visible and Height
    /// together, so the docked layout gives the strip space only while it is shown.
    /// </summary>
    private readonly Panel _banner = new() { Dock = DockStyle.Top, Height = 0, BackColor = Color.FromArgb(0xFF, 0xF3, 0xE6), Visible = false, Cursor = Cursors.Hand };
    private readonly PictureBox _logo = new() { SizeMode = PictureBoxSizeMode.Zoom, Width = 40, Height = 40, Left = 16, Top = 12 };
    private readonly Label _headerTitle = new() { Text = "Genesis Launcher", Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold), ForeColor = BrandCharcoal, AutoSize = true, Left = 68, Top = 14 };
    /// <summary>
    /// Built once during field initialisation, so the server tag and its orange colour reflect the
    /// role stored when the form was created.
    /// </summary>
    private readonly Label _headerVersion = new() { Text = $"v{AppVersionInfo.Current}{(IsServerRole ? "  ·  SERVER" : "")}", Font = new Font("Segoe UI", 8f), ForeColor = IsServerRole ? BrandOrange : BrandGray, AutoSize = true, Left = 68, Top = 38 };
    private readonly Label _bannerTitle = new() { Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Left = 14, Top = 8, Width = 380, Height = 18, Cursor = Cursors.Hand };
    private readonly Label _bannerBody = new() { Font = new Font("Segoe UI", 8.5f), Left = 14, Top = 28, Width = 380, Height = 30, Cursor = Cursors.Hand };
    private readonly Button _bannerClose = new() { Text = "\u2715", Width = 24, Height = 24, Top = 8, AccessibleName = "Dismiss" };
    /// <summary>
    /// A one-shot countdown. ShowBanner restarts it, and its Tick handler stops it before hiding
    /// the banner.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bannerAutoHide = new() { Interval = 7000 };
    private readonly TextBox _searchBox = new() { Left = 16, Top = 64, Width = 260, PlaceholderText = "Search…" };
    private readonly Button _listViewButton = new() { Text = "\u2630", Width = 32, Height = 28, AccessibleName = "List view" };
    private readonly Button _tileViewButton = new() { Text = "\u25A6", Width = 32, Height = 28, AccessibleName = "Tile view" };
    /// <summary>
    /// RefreshInboxBadge rewrites this text to append the unread count, and AutoSize lets the
    /// button widen to fit.
    /// </summary>
    private readonly Button _inboxButton = new() { Text = "\U0001F514", AutoSize = true, MinimumSize = new Size(32, 28), Height = 28, AccessibleName = "Notifications" };
    /// <summary>
    /// Icon-only while nothing is unread (empty Text). RefreshWhatsNewBadge adds a label when
    /// something is unread, and GrowAndShrink then resizes the button, which its SizeChanged
    /// handler answers by reshaping and repositioning it.
    /// </summary>
    private readonly Button _whatsNewButton = new()
    {
        Text = "",
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(44, 36),
        Height = 36,
        Padding = new Padding(8, 0, 8, 0),
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        ImageAlign = ContentAlignment.MiddleLeft,
        TextAlign = ContentAlignment.MiddleRight,
        TextImageRelation = TextImageRelation.ImageBeforeText,
        ForeColor = WhatsNewOrange,
        AccessibleName = "What's New"
    };
    /// <summary>
    /// The timer only triggers repaints. The stopwatch holds the real elapsed time, so a delayed
    /// tick still computes the right pulse phase.
    /// </summary>
    private readonly System.Windows.Forms.Timer _whatsNewPulseTimer = new() { Interval = WhatsNewPulseIntervalMs };
    private readonly Stopwatch _whatsNewPulseClock = new();
    /// <summary>
    /// The unread state from the previous RefreshWhatsNewBadge call. The pulse starts only on a
    /// read-to-unread transition.
    /// </summary>
    private bool _whatsNewWasUnread;
    /// <summary>
    /// The current unread state, read by ApplyWhatsNewShape and the pulse tick.
    /// </summary>
    private bool _whatsNewUnread;
    private readonly Button _moreMenuButton = new() { Text = "\u22ee", Width = 32, Height = 28, FlatStyle = FlatStyle.Flat, AccessibleName = "More options" };
    private const int InboxPanelWidth = 300;
    private readonly Panel _inboxPanel = new() { Dock = DockStyle.Right, Width = InboxPanelWidth, BackColor = Color.White, Visible = false };
    private readonly Panel _inboxHeader = new() { Dock = DockStyle.Top, Height = 40, BackColor = Color.White };
    private readonly Label _inboxTitle = new() { Text = "Notifications", Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), AutoSize = true, Left = 12, Top = 10 };
    private readonly Button _inboxClearButton = new() { Text = "Clear read", AutoSize = true, Height = 24, Font = new Font("Segoe UI", 8f), Top = 10 };
    private readonly Button _inboxCloseButton = new() { Text = "\u2715", Width = 28, Height = 28, Top = 6, AccessibleName = "Close notifications" };
    /// <summary>
    /// Rows are drawn from _inboxItems by index, so LoadInboxList has to fill this list and
    /// _inboxItems in step.
    /// </summary>
    private readonly ListBox _inboxList = new() { Dock = DockStyle.Top, Height = 220, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 44 };
    private readonly TextBox _inboxDetail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White };
    private readonly Button _inboxOpenLinkButton = new() { Text = "Open Link", Dock = DockStyle.Bottom, Height = 32, Visible = false };
    /// <summary>
    /// Parallel to _inboxList.Items: entry i here is the item drawn and selected at row i.
    /// </summary>
    private List<InboxItem> _inboxItems = new();
    /// <summary>
    /// Ids that have already raised a banner or were present at startup. The shown code only adds
    /// to this set.
    /// </summary>
    private readonly HashSet<string> _seenNotificationIds = new();
    private const int ListRowHeight = 60;
    /// <summary>
    /// MultiColumn makes rows flow down and then into further columns. UpdateListColumnWidth sets
    /// their width, and WndProc rescales ItemHeight from ListRowHeight when the DPI changes.
    /// </summary>
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = ListRowHeight, IntegralHeight = false, BackColor = BrandBackground, AllowDrop = true, MultiColumn = true };
    /// <summary>
    /// Shares the list's space. RenderCurrentView makes at most one of _list and _tilePanel
    /// visible.
    /// </summary>
    private readonly FlowLayoutPanel _tilePanel = new() { Dock = DockStyle.Fill, BackColor = BrandBackground, AutoScroll = true, Padding = new Padding(12), Visible = false, AllowDrop = true };
    private readonly Label _emptyState = new() { Text = EmptyStateDefaultText, ForeColor = BrandGray, Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, Visible = false };
    /// <summary>
    /// Positioned by hand in PositionStartTrayButton, and shown only when UpdateEmptyState gets a
    /// message back from TrayWatchdog.
    /// </summary>
    private readonly Button _startTrayButton = new() { Text = "Start EvdeVex", Size = new Size(190, 40), FlatStyle = FlatStyle.Flat, BackColor = BrandOrange, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), Cursor = Cursors.Hand, Visible = false };
    private const string EmptyStateDefaultText = "No apps staged yet — run EvdeVex setup first.";
    private readonly Button _launchButton = new() { Text = "Launch", Dock = DockStyle.Bottom, Height = 48, BackColor = BrandOrange, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
    private readonly ContextMenuStrip _itemContextMenu = new();
    private readonly ContextMenuStrip _backgroundContextMenu = new();
    private const int GlowThickness = 4;
    /// <summary>
    /// The four glow strips are docked outermost and form a 4 px frame. Their colour is the
    /// background while idle and is animated while _busyCount is above zero.
    /// </summary>
    private readonly Panel _glowTop = new() { Dock = DockStyle.Top, Height = GlowThickness, BackColor = BrandBackground };
    private readonly Panel _glowBottom = new() { Dock = DockStyle.Bottom, Height = GlowThickness, BackColor = BrandBackground };
    private readonly Panel _glowLeft = new() { Dock = DockStyle.Left, Width = GlowThickness, BackColor = BrandBackground };
    private readonly Panel _glowRight = new() { Dock = DockStyle.Right, Width = GlowThickness, BackColor = BrandBackground };
    /// <summary>
    /// Each 40 ms tick advances the phase by 0.15 rad. A full sine cycle takes about 42 ticks,
    /// roughly 1.7 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _busyGlowTimer = new() { Interval = 40 };
    private double _busyGlowPhase;
    /// <summary>
    /// A nesting count for PushBusy and PopBusy.
    /// </summary>
    private int _busyCount;
    /// <summary>
    /// True while an empty manifest holds one busy count. LoadManifest uses it to push once when
    /// the list empties and pop once when apps appear.
    /// </summary>
    private bool _emptyStateBusyHeld;
    /// <summary>
    /// The visible subset: manifest-visible or forced visible, and not hidden by preference.
    /// </summary>
    private List<StagedRelease> _releases = new();
    /// <summary>
    /// Every release in the manifest, including hidden ones. The background menu offers these to be
    /// revealed.
    /// </summary>
    private List<StagedRelease> _allReleases = new();
    /// <summary>
    /// _releases after preference sort order and the search term are applied.
    /// </summary>
    private List<StagedRelease> _displayList = new();
    private LauncherPreferences _preferences = new();
    /// <summary>
    /// Keyed by ExeName. A null entry records that no icon could be extracted, so the attempt is
    /// not repeated until LoadManifest clears the cache and disposes its icons.
    /// </summary>
    private readonly Dictionary<string, Icon?> _iconCache = new();
    /// <summary>
    /// Selection is tracked by name rather than index because indices change whenever the list is
    /// re-sorted or filtered.
    /// </summary>
    private string? _selectedExeName;
    /// <summary>
    /// -1 means no drag is armed. Mouse-down handlers set it and drop handlers read it.
    /// </summary>
    private int _dragSourceIndex = -1;
    private Point _dragStartScreenPoint;
    /// <summary>
    /// The manifest write time at the last reload. The refresh timer reloads when the file's stamp
    /// differs.
    /// </summary>
    private DateTime _lastSeenManifestWriteUtc;
    /// <summary>
    /// Decides whether the What's New feed or the preferences file changed since the last check, so
    /// RefreshWhatsNewBadge rereads them only then.
    /// </summary>
    private readonly FileStampGate _whatsNewGate = new();
    private List<WhatsNewPost> _whatsNewPosts = new();
    private DateTimeOffset? _whatsNewLastSeen;

    private static readonly Color BrandOrange = Color.FromArgb(0xE2, 0x74, 0x37);
    private static readonly Color WhatsNewOrange = Color.FromArgb(0xFF, 0x6A, 0x00);
    private static readonly Color WhatsNewOrangeLight = Color.FromArgb(0xFF, 0xA8, 0x5C);
    private static readonly Color WhatsNewOrangeHover = Color.FromArgb(0xE0, 0x5A, 0x00);
    private static readonly Color BrandOrangeDark = Color.FromArgb(0xC2, 0x5E, 0x27);
    private static readonly Color BrandCharcoal = Color.FromArgb(0x33, 0x33, 0x33);
    private static readonly Color BrandGray = Color.FromArgb(0x8A, 0x8A, 0x8A);
    private static readonly Color BrandBackground = Color.FromArgb(0xFA, 0xF9, 0xF7);
    private static readonly Color BrandSelection = Color.FromArgb(0xFB, 0xE4, 0xD8);
    private static readonly Color BrandTileBackground = Color.White;
    private static readonly Color BrandBorder = Color.FromArgb(0xEA, 0xE6, 0xE1);

    private const int WM_DPICHANGED = 0x02E0;
    private const int TileSize = 96;

    /// <summary>
    /// Loads local settings on each access. Missing settings count as a non-server role.
    /// </summary>
    private static bool IsServerRole =>
        LocalSettingsStore.Load() is { } s && s.MachineRole == MachineRole.Server;

    public PickerForm()
    {
        // Scales the form by DPI. The owner-drawn sizes below are scaled separately through
        // DpiScale.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Genesis Launcher";
        Width = 520;
        Height = 480;
        MinimumSize = new Size(400, 360);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BrandBackground;
        Font = new Font("Segoe UI", 9.5f);

        // The logo is optional: when the asset file is missing the picture box stays empty.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "genesis_g_square.png");
        if (File.Exists(logoPath))
        {
            _logo.Image = Image.FromFile(logoPath);
        }

        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        _launchButton.FlatStyle = FlatStyle.Flat;
        _launchButton.FlatAppearance.BorderSize = 0;
        _launchButton.FlatAppearance.MouseOverBackColor = BrandOrangeDark;

        _launchButton.Click += (_, _) => LaunchSelected();
        // Every keystroke re-sorts, re-filters and re-renders the active view.
        _searchBox.TextChanged += (_, _) => { ApplySortAndFilter(); RenderCurrentView(); };

        _listViewButton.FlatStyle = FlatStyle.Flat;
        _listViewButton.FlatAppearance.BorderSize = 0;
        _tileViewButton.FlatStyle = FlatStyle.Flat;
        _tileViewButton.FlatAppearance.BorderSize = 0;
        _inboxButton.FlatStyle = FlatStyle.Flat;
        _inboxButton.FlatAppearance.BorderSize = 0;
        _whatsNewButton.FlatStyle = FlatStyle.Flat;
        _whatsNewButton.FlatAppearance.BorderSize = 0;
        _whatsNewButton.FlatAppearance.MouseOverBackColor = BrandSelection;
        _whatsNewButton.FlatAppearance.MouseDownBackColor = BrandSelection;
        // The pill region depends on the button's size and its left edge on its width, so both are
        // recomputed after the button resizes itself.
        _whatsNewButton.SizeChanged += (_, _) =>
        {
            ApplyWhatsNewShape();
            PositionWhatsNewButton();
        };
        // The What's New button follows whichever title label ends further right, so a change in
        // either label's size moves it.
        _headerTitle.SizeChanged += (_, _) => PositionWhatsNewButton();
        _headerVersion.SizeChanged += (_, _) => PositionWhatsNewButton();
        _whatsNewPulseTimer.Tick += (_, _) => OnWhatsNewPulseTick();
        // _updateButton is declared further down, but all field initialisers run before the
        // constructor body, so it already exists here.
        _updateButton.FlatAppearance.BorderSize = 0;
        _moreMenuButton.FlatAppearance.BorderSize = 0;
        var tooltip = new ToolTip();
        tooltip.SetToolTip(_listViewButton, "List view");
        tooltip.SetToolTip(_tileViewButton, "Tile view");
        tooltip.SetToolTip(_inboxButton, "Notifications");
        tooltip.SetToolTip(_whatsNewButton, "What's New");
        tooltip.SetToolTip(_moreMenuButton, "More options");

        _listViewButton.Click += (_, _) => SwitchViewMode("List");
        _tileViewButton.Click += (_, _) => SwitchViewMode("Tiles");
        _inboxButton.Click += (_, _) => ToggleInboxPanel();
        _whatsNewButton.Click += (_, _) => OpenWhatsNew();
        // The returned task is discarded. RequestUpdateAsync catches its own failures and resets
        // the button in its finally block.
        _updateButton.Click += (_, _) => _ = RequestUpdateAsync();
        _moreMenuButton.Click += (_, _) => ShowMoreMenu();

        // --- Notification inbox panel ---
        _inboxCloseButton.FlatStyle = FlatStyle.Flat;
        _inboxCloseButton.FlatAppearance.BorderSize = 0;
        _inboxCloseButton.Click += (_, _) => ToggleInboxPanel();
        _inboxClearButton.FlatStyle = FlatStyle.Flat;
        _inboxClearButton.FlatAppearance.BorderSize = 0;
        // After the store call, the open list and the badge are reread so they match the store.
        _inboxClearButton.Click += (_, _) => { InboxStore.ClearRead(); LoadInboxList(); RefreshInboxBadge(); };

        _inboxList.DrawItem += InboxListOnDrawItem;
        _inboxList.SelectedIndexChanged += (_, _) => ShowSelectedInboxItem();
        _inboxOpenLinkButton.FlatStyle = FlatStyle.Flat;
        _inboxOpenLinkButton.Click += (_, _) =>
        {
            // The selection may be -1, or stale if the list was just reloaded, so it is checked
            // against _inboxItems before indexing.
            var sel = _inboxList.SelectedIndex;
            if (sel < 0 || sel >= _inboxItems.Count)
                return;
            var link = _inboxItems[sel].Link;
            if (!string.IsNullOrEmpty(link))
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        };

        _inboxHeader.Controls.Add(_inboxTitle);
        _inboxHeader.Controls.Add(_inboxClearButton);
        _inboxHeader.Controls.Add(_inboxCloseButton);
        _inboxHeader.Resize += (_, _) =>
        {
            // Right-aligns the close button 8 px from the header edge and puts "Clear read" 8 px
            // to its left.
            _inboxCloseButton.Left = _inboxHeader.Width - _inboxCloseButton.Width - 8;
            _inboxClearButton.Left = _inboxCloseButton.Left - _inboxClearButton.Width - 8;
        };

        var inboxDivider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = BrandBorder };
        _inboxPanel.Controls.Add(_inboxDetail);        // Fill — add first so it sits at the very bottom
        _inboxPanel.Controls.Add(_inboxOpenLinkButton); // Bottom
        _inboxPanel.Controls.Add(_inboxList);          // Top
        _inboxPanel.Controls.Add(inboxDivider);        // Top
        _inboxPanel.Controls.Add(_inboxHeader);        // Top — add last so docking subtracts correctly

        // --- Banner strip ---
        _bannerTitle.ForeColor = BrandCharcoal;
        _bannerBody.ForeColor = BrandGray;
        _bannerClose.FlatStyle = FlatStyle.Flat;
        _bannerClose.FlatAppearance.BorderSize = 0;
        _bannerClose.Click += (_, _) => HideBanner();
        // The first tick stops the timer, so the auto-hide fires once for each ShowBanner.
        _bannerAutoHide.Tick += (_, _) => { _bannerAutoHide.Stop(); HideBanner(); };
        // Clicking any part of the banner dismisses it and opens the inbox. The visibility check
        // stops ToggleInboxPanel from closing a panel that is already open.
        _banner.Click += (_, _) => { HideBanner(); if (!_inboxPanel.Visible) ToggleInboxPanel(); };
        _bannerTitle.Click += (_, _) => { HideBanner(); if (!_inboxPanel.Visible) ToggleInboxPanel(); };
        _bannerBody.Click += (_, _) => { HideBanner(); if (!_inboxPanel.Visible) ToggleInboxPanel(); };
        var bannerDivider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BrandBorder };
        // Keeps the dismiss button 8 px from the banner's right edge at any width.
        _banner.Resize += (_, _) => _bannerClose.Left = _banner.Width - _bannerClose.Width - 8;
        _banner.Controls.Add(_bannerTitle);
        _banner.Controls.Add(_bannerBody);
        _banner.Controls.Add(_bannerClose);
        _banner.Controls.Add(bannerDivider);

        // --- Context menus ---
        _backgroundContextMenu.Opening += (_, _) => BuildBackgroundContextMenu();

        // The list gets no ContextMenuStrip. Its MouseUp handler chooses between the item menu and
        // this background menu according to what was clicked.
        _tilePanel.ContextMenuStrip = _backgroundContextMenu;
        _emptyState.ContextMenuStrip = _backgroundContextMenu;

        _list.DrawItem += ListOnDrawItem;
        _list.MouseDoubleClick += (_, e) =>
        {
            // IndexFromPoint returns -1 over empty space, and the bounds check also covers a list
            // that is out of step with _displayList.
            var idx = _list.IndexFromPoint(e.Location);
            if (idx >= 0 && idx < _displayList.Count)
            {
                LaunchRelease(_displayList[idx]);
            }
        };
        _list.SelectedIndexChanged += (_, _) =>
        {
            // Mirrors the list selection into _selectedExeName, which LaunchSelected and
            // re-renders rely on.
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _displayList.Count)
            {
                _selectedExeName = _displayList[_list.SelectedIndex].ExeName;
            }
        };
        _list.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right)
                return;
            var idx = _list.IndexFromPoint(e.Location);
            if (idx >= 0 && idx < _displayList.Count)
            {
                // The item menu is built fresh for the clicked release and shown at the mouse
                // position.
                BuildItemContextMenu(_displayList[idx]).Show(_list, e.Location);
            }
            else
            {
                BuildBackgroundContextMenu();
                _backgroundContextMenu.Show(_list, e.Location);
            }
        };
        // Column count and width depend on the list's client size, so they are recomputed on every
        // resize.
        _list.Resize += (_, _) => UpdateListColumnWidth();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter launches the row that the name-based selection points to.
                LaunchSelected();
            }
        };
        WireListDragDrop();

        // Accepting Move here lets the tile's DoDragDrop return Move, which TileOnMouseMove
        // requires before it reorders anything.
        _tilePanel.DragOver += (_, e) => e.Effect = DragDropEffects.Move;

        var divider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BrandBorder };

        _header.Controls.Add(_logo);
        _header.Controls.Add(_headerTitle);
        _header.Controls.Add(_headerVersion);
        _header.Controls.Add(_searchBox);
        _header.Controls.Add(_inboxButton);
        _header.Controls.Add(_whatsNewButton);
        _header.Controls.Add(_updateButton);
        _header.Controls.Add(_tileViewButton);
        _header.Controls.Add(_listViewButton);
        _header.Controls.Add(_moreMenuButton);
        _header.Controls.Add(divider);

        // Header buttons have absolute positions measured from the right edge, so every header
        // resize lays them out again.
        _header.Resize += (_, _) => LayoutHeaderControls();

        // Tile panel, list, start button and empty-state label share this surface. Visibility, set
        // in RenderCurrentView and UpdateEmptyState, decides which of them appears.
        var listSurface = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = BrandBackground };
        listSurface.Controls.Add(_tilePanel);
        listSurface.Controls.Add(_list);
        listSurface.Controls.Add(_startTrayButton);
        listSurface.Controls.Add(_emptyState);
        listSurface.Resize += (_, _) => PositionStartTrayButton();
        // After the user starts the tray, the empty state is reevaluated so its message and button
        // update at once.
        _startTrayButton.Click += (_, _) => { TrayKeeper.StartByUser(); UpdateEmptyState(); };

        // Docking works from the last-added control outward. The glow strips are added last, so
        // they claim the outer edges first, then the header, launch button, banner and inbox, and
        // the list surface fills what remains.
        Controls.Add(listSurface);
        Controls.Add(_inboxPanel);
        Controls.Add(_banner);
        Controls.Add(_launchButton);
        Controls.Add(_header);

        Controls.Add(_glowLeft);
        Controls.Add(_glowRight);
        Controls.Add(_glowTop);
        Controls.Add(_glowBottom);

        _busyGlowTimer.Tick += (_, _) =>
        {
            _busyGlowPhase += 0.15;
            // Maps the sine onto 0..1. At phase 0 the colour is halfway between background and
            // orange, and at phase π/2 it is fully orange.
            var t = (Math.Sin(_busyGlowPhase) + 1) / 2; // 0..1
            var glowColor = BlendColor(BrandBackground, BrandOrange, t);
            foreach (var p in new[] { _glowTop, _glowBottom, _glowLeft, _glowRight })
            {
                p.BackColor = glowColor;
            }
        };

        // Lays out the header once before the first resize event arrives.
        LayoutHeaderControls();

        // LoadManifest loads _preferences and _releases, which ApplyWindowBounds needs for the
        // saved geometry and for the first-run row count, so it has to run first.
        LoadManifest();
        ApplyWindowBounds();
        WireWindowBoundsPersistence();

        // Seed the seen ids so items already in the inbox at startup don't raise a banner
        // on the first refresh tick.
        foreach (var seen in InboxStore.Read())
            _seenNotificationIds.Add(seen.NotificationId);
        // The badge reflects the seeded inbox before the first timer tick.
        RefreshInboxBadge();

        RefreshWhatsNewBadge();

        // The stamp is taken after the initial load so the first tick does not reload an unchanged
        // manifest.
        _lastSeenManifestWriteUtc = GetManifestWriteTimeUtc();
        var refreshTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        refreshTimer.Tick += (_, _) =>
        {
            // Each 10 s tick checks the tray, updates the empty state, raises a banner for unseen
            // inbox items before refreshing the badges, and rereads the open inbox list.
            TrayKeeper.Check();
            UpdateEmptyState();
            CheckForNewInboxItems();
            RefreshInboxBadge();
            RefreshWhatsNewBadge();
            if (_inboxPanel.Visible)
                LoadInboxList();

            var writeTime = GetManifestWriteTimeUtc();
            // Any difference counts, including the file disappearing (MinValue), so a removed
            // manifest also triggers a reload.
            if (writeTime != _lastSeenManifestWriteUtc)
            {
                _lastSeenManifestWriteUtc = writeTime;
                LoadManifest();
            }
        };
        refreshTimer.Start();
        Disposed += (_, _) => refreshTimer.Dispose(); // a closed picker stops polling
        Activated += (_, _) =>
        {
            // Rechecks the tray whenever the window is activated, so the empty-state message does
            // not wait for the next poll.
            TrayKeeper.Check();
            UpdateEmptyState();
        };
    }

    private void UpdateEmptyState()
    {
        // With apps listed, the empty-state label is hidden by RenderCurrentView, and only the
        // start button needs hiding here.
        if (_releases.Count > 0)
        {
            _startTrayButton.Visible = false;
            return;
        }

        // TrayWatchdog chooses a message from whether the tray runs and whether the credential
        // file exists. A null result means the default text, with the start button hidden.
        var message = TrayWatchdog.EmptyStateMessage(TrayKeeper.IsTrayRunning(), File.Exists(GenesisPaths.CredentialPath));
        _emptyState.Text = message ?? EmptyStateDefaultText;
        _startTrayButton.Visible = message != null;
        PositionStartTrayButton();
    }

    // Centers the button horizontally and places it just below the middle of its parent,
    // so it sits under the empty-state text.
    private void PositionStartTrayButton()
    {
        var parent = _startTrayButton.Parent;
        if (parent == null)
            return;

        // For example, a 500 x 300 surface and the 190 px button give Left 155 and Top 178, which
        // is 28 px below the middle.
        _startTrayButton.Left = (parent.ClientSize.Width - _startTrayButton.Width) / 2;
        _startTrayButton.Top = parent.ClientSize.Height / 2 + 28;
    }

    /// <summary>
    /// A missing manifest maps to MinValue, so the file appearing or disappearing differs from any
    /// real stamp.
    /// </summary>
    private static DateTime GetManifestWriteTimeUtc() =>
        File.Exists(GenesisPaths.ManifestPath)
            ? File.GetLastWriteTimeUtc(GenesisPaths.ManifestPath)
            : DateTime.MinValue;

    // --- Busy glow ---
    // A count (rather than a bool) guards against a nested Push while already busy
    // restarting the pulse phase from 0.
    private void PushBusy()
    {
        // Post-increment: only the 0 to 1 transition resets the phase and starts the timer.
        if (_busyCount++ == 0)
        {
            _busyGlowPhase = 0;
            _busyGlowTimer.Start();
        }
    }

    private void PopBusy()
    {
        // A surplus PopBusy is ignored so the count cannot go below zero.
        if (_busyCount <= 0)
        {
            return;
        }

        if (--_busyCount == 0)
        {
            _busyGlowTimer.Stop();
            // The last pop stops the animation and returns all four strips to the background
            // colour.
            _glowTop.BackColor = _glowBottom.BackColor = _glowLeft.BackColor = _glowRight.BackColor = BrandBackground;
        }
    }

    // Linear RGB blend.
    private static Color BlendColor(Color from, Color to, double t) =>
        Color.FromArgb(
            (int)(from.R + (to.R - from.R) * t),
            (int)(from.G + (to.G - from.G) * t),
            (int)(from.B + (to.B - from.B) * t));

    // Header buttons are laid out manually against the header's right edge.
    private void LayoutHeaderControls()
    {
        // The version label follows the title's bottom edge, because the title's height depends on
        // its font.
        _headerVersion.Top = _headerTitle.Bottom + 2;

        // Buttons are placed right to left from 16 px inside the header edge, with 8, 4, 12 and 8
        // px gaps. With a 500 px header the more button sits at 452, list view at 412 and tile
        // view at 376.
        var moreLeft = _header.Width - 16 - _moreMenuButton.Width;
        _moreMenuButton.Left = moreLeft;
        _listViewButton.Left = moreLeft - _listViewButton.Width - 8;
        _tileViewButton.Left = _listViewButton.Left - _tileViewButton.Width - 4;
        _updateButton.Left = _tileViewButton.Left - _updateButton.Width - 12;
        _inboxButton.Left = _updateButton.Left - _inboxButton.Width - 8;

        _moreMenuButton.Top = _searchBox.Top;
        _listViewButton.Top = _searchBox.Top;
        _tileViewButton.Top = _searchBox.Top;
        _updateButton.Top = _searchBox.Top;
        _inboxButton.Top = _searchBox.Top;

        // The search box stretches to 24 px short of the inbox button but never below 120 px. For
        // example, an inbox button at 244 gives a width of 244 - 24 - 16 = 204.
        _searchBox.Width = Math.Max(120, _inboxButton.Left - 24 - _searchBox.Left);
        PositionWhatsNewButton();
    }

    // Sits just right of whichever lower edge of the title block is further right (name vs
    // subtitle), vertically centered on the name.
    private void PositionWhatsNewButton()
    {
        // 14 logical pixels scaled to the current DPI: at 144 DPI the gap is 21 px.
        var gap = (int)Math.Round(14 * DpiScale);
        _whatsNewButton.Left = Math.Max(_headerTitle.Right, _headerVersion.Right) + gap;
        // Centres the button on the title label. A 25 px title and a 36 px button give Top = 14 +
        // (-11 / 2) = 9, because integer division truncates toward zero.
        _whatsNewButton.Top = _headerTitle.Top + (_headerTitle.Height - _whatsNewButton.Height) / 2;
    }

    // The glyph is drawn as the button's own Image; the previous image is disposed
    // after it has been replaced.
    private void SetWhatsNewIcon(Color color)
    {
        var old = _whatsNewButton.Image;
        // The icon is 22 logical pixels, scaled by DpiScale.
        _whatsNewButton.Image = WhatsNewIcon.Render(color, (int)Math.Round(22 * DpiScale));
        old?.Dispose();
    }

    private void ApplyWhatsNewShape()
    {
        // Read state or a zero-size button gets no region, so the button draws as a plain
        // rectangle.
        if (!_whatsNewUnread || _whatsNewButton.Width <= 0 || _whatsNewButton.Height <= 0)
        {
            if (_whatsNewButton.Region != null)
            {
                _whatsNewButton.Region.Dispose();
                _whatsNewButton.Region = null;
            }
            return;
        }

        // The pill uses the height as its diameter. A 120 x 36 button gets a left half-circle
        // spanning x 0–36 and a right one spanning 84–120, and CloseFigure joins them with the
        // straight top and bottom edges.
        var diameter = _whatsNewButton.Height;
        var bounds = new Rectangle(0, 0, _whatsNewButton.Width, _whatsNewButton.Height);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 90, 180);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 180);
        path.CloseFigure();
        // The previous region is disposed before it is replaced so its handle is released.
        _whatsNewButton.Region?.Dispose();
        _whatsNewButton.Region = new Region(path);
    }

    private void StartWhatsNewPulse()
    {
        // When system UI effects are off no animation runs, and the button stays on the solid
        // colour RefreshWhatsNewBadge gave it.
        if (!SystemInformation.UIEffectsEnabled)
            return;
        _whatsNewPulseClock.Restart();
        _whatsNewPulseTimer.Start();
    }

    private void StopWhatsNewPulse()
    {
        _whatsNewPulseTimer.Stop();
        _whatsNewPulseClock.Reset();
    }

    private void OnWhatsNewPulseTick()
    {
        // Stops the pulse if the posts became read while it was running.
        if (!_whatsNewUnread)
        {
            StopWhatsNewPulse();
            return;
        }

        var elapsedMs = _whatsNewPulseClock.Elapsed.TotalMilliseconds;
        // Once the duration has passed, the timer stops and the button settles on solid orange
        // instead of stopping at an arbitrary phase.
        if (elapsedMs >= WhatsNewPulseDurationMs)
        {
            StopWhatsNewPulse();
            _whatsNewButton.BackColor = WhatsNewOrange;
            return;
        }

        var phase = AttentionPulse.Phase(elapsedMs, WhatsNewPulseDurationMs, WhatsNewPulsePeriodMs);
        _whatsNewButton.BackColor = AttentionPulse.Blend(WhatsNewOrange, WhatsNewOrangeLight, phase);
    }

    /// <summary>
    /// The pulse timer is stopped and disposed when the form is disposed, before the base cleanup
    /// runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _whatsNewPulseTimer.Stop();
            _whatsNewPulseTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    // Apply the last-saved size (or auto-fit the height to the visible row count on a
    // first run), clamped to the minimum and the working area so the picker never opens
    // off-screen, then persist the geometry on resize/close so the next open lands where
    // this one was.
    private void ApplyWindowBounds()
    {
        try
        {
            // Saved geometry is used only when both width and height were stored. Otherwise the
            // height is fitted to the row count.
            if (_preferences.WindowWidth is int w && _preferences.WindowHeight is int h)
            {
                Width = Math.Max(w, MinimumSize.Width);
                Height = Math.Max(h, MinimumSize.Height);
                if (_preferences.WindowLeft is int l && _preferences.WindowTop is int t)
                {
                    // Clamps against the working area of the monitor holding the saved top-left
                    // corner. Math.Max keeps the upper bound at least the lower, so a window wider
                    // than that area pins to its left edge. With a 0–1920 area and a 520 px
                    // window, a saved Left of 1800 becomes 1400.
                    var workArea = Screen.FromPoint(new Point(l, t)).WorkingArea;
                    // Manual is required, or CenterScreen would override the restored Left and Top
                    // when the form is shown.
                    StartPosition = FormStartPosition.Manual;
                    Left = Math.Clamp(l, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
                    Top = Math.Clamp(t, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
                }
            }
            else
            {
                AutoFitHeight();
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and the constructor's default size is kept.
            FileLogger.Log($"PickerForm.ApplyWindowBounds failed, keeping default size: {ex.Message}");
        }
    }

    private void AutoFitHeight()
    {
        // Sizes for 3 to 8 rows. Five releases give 96 + 5 * 60 + 48 + 24 = 468. An empty list
        // still counts 3 rows, 348, which the clamp raises to the 360 minimum.
        var visibleRows = Math.Clamp(_releases.Count, 3, 8);
        var header = 96;
        var chrome = 48;
        var footer = 24;
        var desiredHeight = header + visibleRows * ListRowHeight + chrome + footer;
        var workArea = Screen.FromControl(this).WorkingArea;
        // Leaves 40 px of the working area free, but never goes below the form's minimum height.
        var maxHeight = Math.Max(workArea.Height - 40, MinimumSize.Height);
        Height = Math.Clamp(desiredHeight, MinimumSize.Height, maxHeight);
    }

    private void WireWindowBoundsPersistence()
    {
        // ResizeEnd follows both a move and a resize, and FormClosing catches the final geometry.
        ResizeEnd += (_, _) => SaveWindowBoundsIfNormal();
        FormClosing += (_, _) => SaveWindowBoundsIfNormal();
    }

    private void SaveWindowBoundsIfNormal()
    {
        // Minimized or maximized geometry is not saved, so the stored bounds stay the last normal
        // window.
        if (WindowState != FormWindowState.Normal)
            return;
        _preferences.WindowWidth = Width;
        _preferences.WindowHeight = Height;
        _preferences.WindowLeft = Left;
        _preferences.WindowTop = Top;
        LauncherPreferencesStore.Save(_preferences);
    }

    private void LoadManifest()
    {
        // Icons are disposed and the cache cleared because the releases may have changed. The next
        // render extracts them again.
        foreach (var icon in _iconCache.Values)
        {
            icon?.Dispose();
        }
        _iconCache.Clear();
        // Preferences are reread on each load. The edit paths save before they call LoadManifest,
        // so their changes are included.
        _preferences = LauncherPreferencesStore.Load();
        _allReleases = ManifestStore.Read().ToList();
        // Hidden wins over forced visible: a release marked both stays out of _releases.
        _releases = _allReleases
            .Where(r => (r.Visible || IsForcedVisible(r.ExeName)) && !IsHidden(r.ExeName))
            .ToList();
        ApplySortAndFilter();

        var isEmpty = _releases.Count == 0;
        // An empty list holds one busy count, keeping the glow pulsing until apps appear. The flag
        // makes this one push per empty period and one matching pop.
        if (isEmpty && !_emptyStateBusyHeld)
        {
            _emptyStateBusyHeld = true;
            PushBusy();
        }
        else if (!isEmpty && _emptyStateBusyHeld)
        {
            _emptyStateBusyHeld = false;
            PopBusy();
        }

        UpdateViewToggleButtons();
        RenderCurrentView();
    }

    private bool IsForcedVisible(string exeName) =>
        _preferences.Apps.Any(a => a.ExeName == exeName && a.ForcedVisible);

    private bool IsHidden(string exeName) =>
        _preferences.Apps.Any(a => a.ExeName == exeName && a.Hidden);

    // --- Background (workspace) context menu ---

    private void BuildBackgroundContextMenu()
    {
        _backgroundContextMenu.Items.Clear();
        // The two groups cannot overlap: the first needs a release neither visible nor forced, the
        // second needs one visible or forced, so each hidden release appears once.
        var unassignedHidden = _allReleases.Where(r => !r.Visible && !IsForcedVisible(r.ExeName));
        var adminHidden = _allReleases.Where(r => (r.Visible || IsForcedVisible(r.ExeName)) && IsHidden(r.ExeName));
        var hiddenApps = unassignedHidden.Concat(adminHidden).ToList();

        if (hiddenApps.Count == 0)
        {
            // A disabled entry tells the user that nothing is hidden, instead of showing an empty
            // menu.
            var noneItem = new ToolStripMenuItem("No hidden apps") { Enabled = false };
            _backgroundContextMenu.Items.Add(noneItem);
            return;
        }

        // A disabled entry serves as a heading above the list of releases that can be revealed.
        var showHeader = new ToolStripMenuItem("Show a hidden app") { Enabled = false };
        _backgroundContextMenu.Items.Add(showHeader);
        _backgroundContextMenu.Items.Add(new ToolStripSeparator());
        foreach (var release in hiddenApps)
        {
            // Each entry captures its own release, so clicking it reveals that exe.
            _backgroundContextMenu.Items.Add(GetDisplayName(release), null, (_, _) =>
            {
                Reveal(release.ExeName);
            });
        }
    }

    private void Reveal(string exeName)
    {
        // Setting ForcedVisible and clearing Hidden lifts both reasons a release can be hidden.
        // LoadManifest then re-filters the list with the saved preferences.
        var pref = GetOrCreatePreference(exeName);
        pref.ForcedVisible = true;
        pref.Hidden = false;
        LauncherPreferencesStore.Save(_preferences);
        LoadManifest();
    }

    private void HideItem(string exeName)
    {
        // Only Hidden is set. Because Hidden overrides ForcedVisible in the filter, the release
        // disappears either way.
        var pref = GetOrCreatePreference(exeName);
        pref.Hidden = true;
        LauncherPreferencesStore.Save(_preferences);
        LoadManifest();
    }

    private LauncherAppPreference GetOrCreatePreference(string exeName)
    {
        var pref = _preferences.Apps.FirstOrDefault(a => a.ExeName == exeName);
        if (pref is null)
        {
            // A new entry gets 1000 plus the current visible count, so it sorts after the explicit
            // orders set by drag-reorder. With 4 visible apps it becomes 1004. The caller saves.
            pref = new LauncherAppPreference { ExeName = exeName, SortOrder = 1000 + _releases.Count };
            _preferences.Apps.Add(pref);
        }

        return pref;
    }

    // --- More (top-right) dropdown ---

    private void ShowMoreMenu()
    {
        // Built on each click. Every action goes through SendLauncherCommand, and the disruptive
        // ones go through ConfirmAndSend first.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Status...", null, (_, _) => SendLauncherCommand("Status"));
        menu.Items.Add("Report an Issue...", null, (_, _) => SendLauncherCommand("ReportIssue"));
        menu.Items.Add("Admin: Classic Registration (interim)...", null, (_, _) =>
            SendLauncherCommand("ClassicRegistration"));
        menu.Items.Add(new ToolStripSeparator());

        var advanced = new ToolStripMenuItem("Advanced");
        advanced.DropDownItems.Add("Re-run setup / bootstrap", null, (_, _) =>
            ConfirmAndSend("Re-run EvdeVex setup now? This re-checks prerequisites, the database connection, and staged releases.", "ReRunSetup"));
        advanced.DropDownItems.Add("Repair (re-fetch prerequisites + releases)", null, (_, _) => SendLauncherCommand("Repair"));
        advanced.DropDownItems.Add("Force fresh download (bypass site relay once)...", null, (_, _) =>
            ConfirmAndSend("This re-downloads assigned apps straight from Genesis Brain Portal, ignoring this site's local relay for one check. Use it if you think the site's cached copies are wrong. Continue?", "ForceFreshDownload"));
        advanced.DropDownItems.Add("Change Role...", null, (_, _) => SendLauncherCommand("ChangeRole"));
        advanced.DropDownItems.Add(new ToolStripSeparator());
        advanced.DropDownItems.Add("Rollback to previous version...", null, (_, _) =>
            ConfirmAndSend("This replaces the currently staged apps with the previous version this machine had. Continue?", "Rollback"));
        advanced.DropDownItems.Add(new ToolStripSeparator());
        advanced.DropDownItems.Add("Edit Config...", null, (_, _) =>
            ConfirmAndSend("Open the legacy configuration editor? Incorrect changes here can break connected Genesis apps.", "EditConfig"));
        advanced.DropDownItems.Add("Select autostart app...", null, (_, _) => SendLauncherCommand("SelectAutostart"));
        advanced.DropDownItems.Add(new ToolStripSeparator());
        advanced.DropDownItems.Add("HeidiSQL (Till DB)", null, (_, _) => SendLauncherCommand("HeidiSql"));
        menu.Items.Add(advanced);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Uninstall...", null, (_, _) =>
            ConfirmAndSend("This removes all staged Genesis apps and your enrollment for this machine. Continue?", "Uninstall"));
        menu.Items.Add("Exit EvdeVex", null, (_, _) =>
            ConfirmAndSend("This stops EvdeVex's background service (comms, scheduled tasks, auto-updates) until it's started again. Continue?", "Exit"));

        // Opens directly below the button by offsetting the menu by the button's height.
        menu.Show(_moreMenuButton, new Point(0, _moreMenuButton.Height));
    }

    private void ConfirmAndSend(string message, string command)
    {
        var result = MessageBox.Show(
            this,
            message,
            "Genesis Launcher",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        // Only Yes sends the command. No or closing the box does nothing.
        if (result == DialogResult.Yes)
        {
            SendLauncherCommand(command);
        }
    }

    private void SendLauncherCommand(string command)
    {
        try
        {
            // Makes sure the tray is running, then writes the command name into the command file
            // for it to pick up. Each write replaces whatever command was waiting before.
            Program.EnsureTrayIsRunning();
            Directory.CreateDirectory(GenesisPaths.UserBaseDir);
            File.WriteAllText(GenesisPaths.LauncherCommandPath, command);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown to the user, and no command is written.
            FileLogger.Log($"SendLauncherCommand('{command}') failed: {ex.Message}");
            MessageBox.Show(this, $"Could not send this to EvdeVex: {ex.Message}", "Genesis Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // --- Updates check ---

    private readonly Button _updateButton = new() { Text = "\u27F3 Update", AutoSize = true, MinimumSize = new Size(32, 28), Height = 28, FlatStyle = FlatStyle.Flat, Padding = new Padding(6, 0, 6, 0), AccessibleName = "Check for updates" };

    private async Task RequestUpdateAsync()
    {
        // The button is disabled for the whole run so a second click cannot start an overlapping
        // check.
        _updateButton.Enabled = false;
        _updateButton.Text = "\u27F3 Checking...";
        PushBusy();
        try
        {
            // The tray picks up the refresh request file; a 30 s ceiling keeps a slow
            // sync from spinning the glow forever.
            Program.EnsureTrayIsRunning();
            Directory.CreateDirectory(GenesisPaths.UserBaseDir);
            // The request file's content is the current UTC time in round-trip format.
            File.WriteAllText(GenesisPaths.RefreshRequestPath, DateTime.UtcNow.ToString("O"));

            // The manifest stamp and visible count are captured before waiting, so a newer write
            // and a count change can be detected afterwards.
            var before = File.Exists(GenesisPaths.ManifestPath)
                ? File.GetLastWriteTimeUtc(GenesisPaths.ManifestPath)
                : DateTime.MinValue;
            var beforeCount = _releases.Count;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            var syncRan = false;
            while (DateTime.UtcNow < deadline)
            {
                // Polls once a second. The awaits resume on the UI thread, so the loop and the
                // code after it update controls directly.
                await Task.Delay(1000);
                if (!File.Exists(GenesisPaths.RefreshRequestPath))
                    syncRan = true; // tray consumed it = a sync cycle ran
                // A manifest written after the request ends the wait early. Otherwise the loop
                // runs the full 30 s.
                if (File.Exists(GenesisPaths.ManifestPath) && File.GetLastWriteTimeUtc(GenesisPaths.ManifestPath) > before)
                    break;
            }
            LoadManifest();
            // Plain-text readout on the button face so a count change is visible.
            var delta = _releases.Count - beforeCount;
            PopBusy();
            // For example, 5 apps before and 7 after shows "+2 new", and 4 after shows "Updated".
            // With no change it shows "Up to date" if the request file was consumed, otherwise "No
            // response".
            _updateButton.Text = delta > 0 ? $"\u27F3 +{delta} new" : delta < 0 ? "\u27F3 Updated" : syncRan ? "\u27F3 Up to date" : "\u27F3 No response";
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RequestUpdateAsync: FAILED: {ex.Message}");
            // PopBusy runs in both the success and failure paths rather than in finally, so it
            // balances the single PushBusy once.
            PopBusy();
            _updateButton.Text = "\u27F3 Failed";
        }
        finally
        {
            // Holds the result text for 2.5 s before restoring the label and re-enabling the
            // button.
            await Task.Delay(2500);
            _updateButton.Text = "\u27F3 Update";
            _updateButton.Enabled = true;
        }
    }

    // --- Notification inbox ---

    // The banner fires once per NotificationId not seen before.
    private void CheckForNewInboxItems()
    {
        var items = InboxStore.Read();
        // Only the first unseen item with an id raises a banner. All current ids are then marked
        // seen, so three new items arriving together produce one banner, for the first.
        var newItem = items.FirstOrDefault(i => !string.IsNullOrEmpty(i.NotificationId) && !_seenNotificationIds.Contains(i.NotificationId));
        foreach (var i in items)
            _seenNotificationIds.Add(i.NotificationId);

        if (newItem != null)
            ShowBanner(newItem);
    }

    private void ShowBanner(InboxItem item)
    {
        _bannerTitle.Text = item.Title;
        // A body longer than 110 characters is cut to 110 plus an ellipsis, so a 150-character
        // body shows its first 110.
        _bannerBody.Text = item.Body.Length > 110 ? item.Body[..110] + "…" : item.Body;
        _banner.Visible = true;
        _banner.Height = 64;
        // A failure to play the sound is ignored and the banner still shows.
        try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        // Stop then Start restarts the 7 s countdown, so a new banner gets its full time even if
        // an older one was showing.
        _bannerAutoHide.Stop();
        _bannerAutoHide.Start();
    }

    private void HideBanner()
    {
        _bannerAutoHide.Stop();
        _banner.Visible = false;
        _banner.Height = 0;
    }

    private void ToggleInboxPanel()
    {
        _inboxPanel.Visible = !_inboxPanel.Visible;
        // The list is reread only when the panel opens. The refresh timer keeps it current while
        // it stays open.
        if (_inboxPanel.Visible)
            LoadInboxList();
    }

    private void LoadInboxList()
    {
        // Replaces _inboxItems and the list items together so the drawing and selection handlers
        // index the same data.
        _inboxItems = InboxStore.Read();
        _inboxList.Items.Clear();
        foreach (var item in _inboxItems)
            _inboxList.Items.Add(item);
        _inboxDetail.Text = _inboxItems.Count == 0 ? "No notifications yet." : "";
        // The link button stays hidden until an item with a link is selected.
        _inboxOpenLinkButton.Visible = false;
    }

    private void InboxListOnDrawItem(object? sender, DrawItemEventArgs e)
    {
        // Draw requests can arrive for indexes outside _inboxItems, and those are skipped.
        if (e.Index < 0 || e.Index >= _inboxItems.Count)
            return;
        var item = _inboxItems[e.Index];
        using var brush = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected ? BrandSelection : Color.White);
        e.Graphics.FillRectangle(brush, e.Bounds);
        // Unread items get a bold title. Once read they switch to regular weight.
        using var titleFont = new Font("Segoe UI Semibold", 9.5f, item.Read ? FontStyle.Regular : FontStyle.Bold);
        using var bodyFont = new Font("Segoe UI", 8f);
        using var titleBrush = new SolidBrush(BrandCharcoal);
        using var metaBrush = new SolidBrush(BrandGray);
        e.Graphics.DrawString(item.Title, titleFont, titleBrush, e.Bounds.Left + 10, e.Bounds.Top + 4);
        // The receive time is shown in local time, for example "Mar 4, 14:05".
        e.Graphics.DrawString(item.ReceivedAt.LocalDateTime.ToString("MMM d, HH:mm"), bodyFont, metaBrush, e.Bounds.Left + 10, e.Bounds.Top + 24);
        if (!item.Read)
        {
            // Unread dot.
            using var accent = new SolidBrush(BrandOrange);
            e.Graphics.FillEllipse(accent, e.Bounds.Right - 16, e.Bounds.Top + 16, 8, 8);
        }
    }

    private void ShowSelectedInboxItem()
    {
        var idx = _inboxList.SelectedIndex;
        if (idx < 0 || idx >= _inboxItems.Count)
            return;
        var item = _inboxItems[idx];
        _inboxDetail.Text = $"{item.Title}\r\n\r\n{item.Body}";
        _inboxOpenLinkButton.Visible = !string.IsNullOrEmpty(item.Link);
        // Marks the item read in the store and in the in-memory object, then only invalidates the
        // list. A full reload would clear the current selection.
        if (!item.Read && !string.IsNullOrEmpty(item.NotificationId))
        {
            InboxStore.MarkRead(item.NotificationId);
            item.Read = true;
            _inboxList.Invalidate();
            RefreshInboxBadge();
        }
    }

    private void RefreshInboxBadge()
    {
        // Counts unread items from a fresh store read on each call.
        var unread = InboxStore.Read().Count(i => !i.Read);
        _inboxButton.Text = unread > 0 ? $"\U0001F514 {unread}" : "\U0001F514";
    }

    // After the dialog closes, only the last-seen stamp is copied back from the stored
    // preferences before the badge is refreshed.
    private void OpenWhatsNew()
    {
        using var dialog = new WhatsNewForm();
        dialog.ShowDialog(this);
        _preferences.WhatsNewLastSeenUtc = LauncherPreferencesStore.Load().WhatsNewLastSeenUtc;
        // force bypasses the file-stamp gate so the last-seen stamp the dialog stored is applied
        // at once.
        RefreshWhatsNewBadge(force: true);
    }

    private void RefreshWhatsNewBadge(bool force = false)
    {
        // Posts and the last-seen stamp are reread only when the feed or preferences file changed,
        // or when forced. Otherwise the cached values are used.
        if (_whatsNewGate.HasChanged(FileStampGate.StampOf(GenesisPaths.WhatsNewJsonPath), FileStampGate.StampOf(GenesisPaths.LauncherPreferencesPath)) || force)
        {
            _whatsNewLastSeen = LauncherPreferencesStore.Load().WhatsNewLastSeenUtc;
            _whatsNewPosts = WhatsNewStore.Read();
            _preferences.WhatsNewLastSeenUtc = _whatsNewLastSeen;
        }

        // Evaluated on every call with the current time, so the unread state can change even when
        // neither file changed.
        var unread = WhatsNewUnread.HasUnread(_whatsNewPosts, _whatsNewLastSeen, DateTimeOffset.UtcNow);
        _whatsNewUnread = unread;
        // Unread: white icon and text on orange with a label. Read: an icon-only orange glyph on
        // the header background.
        if (unread)
        {
            SetWhatsNewIcon(Color.White);
            _whatsNewButton.Text = "What's New";
            _whatsNewButton.ForeColor = Color.White;
            _whatsNewButton.BackColor = WhatsNewOrange;
            _whatsNewButton.FlatAppearance.MouseOverBackColor = WhatsNewOrangeHover;
            _whatsNewButton.FlatAppearance.MouseDownBackColor = WhatsNewOrangeHover;
            _whatsNewButton.AccessibleDescription = "New items available";
            // RefreshWhatsNewBadge runs every 10 s via refreshTimer (and again after every
            // OpenWhatsNew) — an unconditional call here would reset the 6 s pulse clock on
            // each of those ticks and the animation would never finish while unread.
            if (!_whatsNewWasUnread)
                StartWhatsNewPulse();
        }
        else
        {
            StopWhatsNewPulse();
            SetWhatsNewIcon(WhatsNewOrange);
            _whatsNewButton.Text = "";
            _whatsNewButton.ForeColor = WhatsNewOrange;
            _whatsNewButton.BackColor = _header.BackColor;
            _whatsNewButton.FlatAppearance.MouseOverBackColor = BrandSelection;
            _whatsNewButton.FlatAppearance.MouseDownBackColor = BrandSelection;
            _whatsNewButton.AccessibleDescription = "No new items";
        }
        // Remembers this call's state so the next call can detect a read-to-unread transition.
        _whatsNewWasUnread = unread;
        // The text and colours changed, so the shape and position are recomputed. An unread button
        // gets its pill region here.
        ApplyWhatsNewShape();
        PositionWhatsNewButton();
    }

    private string GetDisplayName(StagedRelease r)
    {
        // The name comes from the first non-blank of: custom preference name, release description,
        // exe name.
        var pref = _preferences.Apps.FirstOrDefault(a => a.ExeName == r.ExeName);
        if (!string.IsNullOrWhiteSpace(pref?.CustomDisplayName))
        {
            return pref.CustomDisplayName!;
        }

        return !string.IsNullOrWhiteSpace(r.Description) ? r.Description : r.ExeName;
    }

    private void ApplySortAndFilter()
    {
        // Apps without a preference sort at 1000 plus their manifest index. OrderBy is stable, so
        // ties keep manifest order. Orders {A:2, C:none at index 2, B:5} give A, B, C.
        var filtered = _releases
            .Select((r, naturalIndex) => new
            {
                Release = r,
                SortOrder = _preferences.Apps.FirstOrDefault(a => a.ExeName == r.ExeName)?.SortOrder ?? 1000 + naturalIndex
            })
            .OrderBy(x => x.SortOrder)
            .Select(x => x.Release)
            .AsEnumerable();

        // The term is trimmed and matched case-insensitively against the display name or the exe
        // name. An empty term keeps every app.
        var term = _searchBox.Text.Trim();
        if (!string.IsNullOrEmpty(term))
        {
            filtered = filtered.Where(r =>
                GetDisplayName(r).Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.ExeName.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The query is lazy up to here, so GetDisplayName sees the current preferences when it
        // runs.
        _displayList = filtered.ToList();
    }

    private void SwitchViewMode(string mode)
    {
        // The view mode is saved immediately, so the next window opens in the same view.
        _preferences.ViewMode = mode;
        LauncherPreferencesStore.Save(_preferences);
        UpdateViewToggleButtons();
        RenderCurrentView();
    }

    private void UpdateViewToggleButtons()
    {
        // Any mode other than "Tiles", including an unset one, counts as list view.
        var tilesActive = _preferences.ViewMode == "Tiles";
        _listViewButton.BackColor = tilesActive ? Color.White : BrandSelection;
        _tileViewButton.BackColor = tilesActive ? BrandSelection : Color.White;
    }

    private void RenderCurrentView()
    {
        // With no visible apps both views are hidden and the launch button disabled, leaving the
        // empty-state label.
        var hasApps = _releases.Count > 0;
        _emptyState.Visible = !hasApps;
        UpdateEmptyState();

        var tiles = _preferences.ViewMode == "Tiles";
        _list.Visible = hasApps && !tiles;
        _tilePanel.Visible = hasApps && tiles;
        _launchButton.Enabled = hasApps;

        if (!hasApps)
        {
            return;
        }

        // Icons for all displayed releases are extracted before rendering, so no extraction
        // happens during painting.
        WarmIconCache();
        if (tiles)
        {
            RenderTiles();
        }
        else
        {
            RenderList();
        }
    }

    // Cached per ExeName so switching between List/Tile views and search-filtering
    // doesn't re-extract on every re-render.
    private Icon? GetIcon(StagedRelease release)
    {
        if (_iconCache.TryGetValue(release.ExeName, out var cached))
        {
            return cached;
        }

        Icon? icon = null;
        try
        {
            if (File.Exists(release.ExecutablePath))
            {
                icon = Icon.ExtractAssociatedIcon(release.ExecutablePath);
            }
        }
        catch
        {
            // No icon; the row is drawn without one.
        }

        // A null result is cached too, so a missing or unreadable executable is not retried on
        // every repaint.
        _iconCache[release.ExeName] = icon;
        return icon;
    }

    private void WarmIconCache()
    {
        foreach (var release in _displayList)
        {
            GetIcon(release);
        }
    }

    private void RenderList()
    {
        UpdateListColumnWidth();
        // The list items are the release objects themselves. Drawing reads _displayList by index.
        _list.Items.Clear();
        foreach (var release in _displayList)
        {
            _list.Items.Add(release);
        }

        var selectedIdx = _displayList.FindIndex(r => r.ExeName == _selectedExeName);
        // The selection is restored by name. If the app is filtered out, the first row is
        // selected, and -1 is used when the list is empty.
        _list.SelectedIndex = selectedIdx >= 0 ? selectedIdx : (_displayList.Count > 0 ? 0 : -1);
        if (_list.SelectedIndex >= 0)
        {
            _selectedExeName = _displayList[_list.SelectedIndex].ExeName;
        }
    }

    // Spreads the items over up to three columns, based on how many rows fit in the
    // list's current height.
    private void UpdateListColumnWidth()
    {
        if (_list.ClientSize.Width <= 0 || _list.ClientSize.Height <= 0 || _list.ItemHeight <= 0)
        {
            return;
        }

        // For example, a 300 px tall list with 60 px rows fits 5 rows. Twelve items need ceil(2.4)
        // = 3 columns, which in a 480 px list are 160 px wide. Twenty items would need 4 and are
        // clamped to 3.
        var rowsPerColumn = Math.Max(_list.ClientSize.Height / _list.ItemHeight, 1);
        var totalItems = _displayList.Count;
        var desiredColumns = totalItems == 0
            ? 1
            : (int)Math.Ceiling((double)totalItems / rowsPerColumn);
        desiredColumns = Math.Clamp(desiredColumns, 1, 3);

        // Columns are never narrower than 160 px, even when the list is narrower than that.
        _list.ColumnWidth = Math.Max(_list.ClientSize.Width / desiredColumns, 160);
    }

    // Scale factor for logical-pixel design values at the form's current DPI.
    private float DpiScale => DeviceDpi / 96f;

    protected override void WndProc(ref Message m)
    {
        // The base handler runs first so the form has already rescaled before the row height is
        // derived.
        base.WndProc(ref m);
        if (m.Msg == WM_DPICHANGED)
        {
            // LOWORD(wParam) is the new DPI; the owner-draw row height is re-derived from it.
            var newDpi = unchecked((int)(m.WParam.ToInt64() & 0xFFFF));
            // At 120 DPI the row height becomes 60 * 1.25 = 75.
            _list.ItemHeight = (int)(ListRowHeight * (newDpi / 96f));
            UpdateListColumnWidth();
            _list.Invalidate();
        }
    }

    private void ListOnDrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _displayList.Count)
        {
            return;
        }

        var release = _displayList[e.Index];
        var isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using var backBrush = new SolidBrush(isSelected ? BrandSelection : BrandBackground);
        e.Graphics.FillRectangle(backBrush, e.Bounds);

        var scale = DpiScale;
        // Layout uses logical pixels scaled by DPI. The icon occupies 32 px at (12, 10), and text
        // starts at 56 when there is an icon, or at 16 otherwise.
        var iconSize = (int)(32 * scale);
        var icon = GetIcon(release);
        if (icon != null)
        {
            // Exact pixel box (no aspect-stretch distortion).
            var iconBounds = new Rectangle(e.Bounds.Left + (int)(12 * scale), e.Bounds.Top + (int)(10 * scale), iconSize, iconSize);
            e.Graphics.DrawIcon(icon, iconBounds);
        }

        var title = GetDisplayName(release);
        var meta = $"{release.ExeName} · v{release.Version}";
        using var titleFont = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        using var metaFont = new Font("Segoe UI", 8.5f);
        using var titleBrush = new SolidBrush(BrandCharcoal);
        using var metaBrush = new SolidBrush(BrandGray);
        using var titleFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        var textLeft = e.Bounds.Left + (icon != null ? (int)(56 * scale) : (int)(16 * scale));
        var textWidth = Math.Max(e.Bounds.Right - textLeft - (int)(8 * scale), 0);
        var titleTop = e.Bounds.Top + (int)(8 * scale);
        var metaTop = e.Bounds.Top + (int)(30 * scale);
        // At 96 DPI in a 60 px row, the title band spans 8–30 (22 px) and the meta band 30–56 (26
        // px). Both are clamped to zero and drawn on one line with an ellipsis.
        var titleHeight = Math.Max(metaTop - titleTop, 0);
        var metaHeight = Math.Max(e.Bounds.Bottom - metaTop - (int)(4 * scale), 0);
        e.Graphics.DrawString(title, titleFont, titleBrush, new RectangleF(textLeft, titleTop, textWidth, titleHeight), titleFormat);
        e.Graphics.DrawString(meta, metaFont, metaBrush, new RectangleF(textLeft, metaTop, textWidth, metaHeight), titleFormat);

        if (isSelected)
        {
            using var accentBrush = new SolidBrush(BrandOrange);
            // The selected row gets a 3 px orange bar along its left edge.
            e.Graphics.FillRectangle(accentBrush, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height);
        }
    }

    private void RenderTiles()
    {
        // New tiles are built before the old ones are removed, and layout is suspended for the
        // swap.
        var newTiles = _displayList.Select(BuildTile).ToArray();
        _tilePanel.SuspendLayout();
        var oldTiles = _tilePanel.Controls.Cast<Control>().ToArray();
        _tilePanel.Controls.Clear();
        foreach (var tile in oldTiles)
        {
            // Each tile owns a bitmap made by ToBitmap and its label's own Font. The fonts are
            // collected before the tile is disposed and disposed afterwards. Cached icons are left
            // alone.
            foreach (var pb in tile.Controls.OfType<PictureBox>())
            {
                pb.Image?.Dispose();
            }
            var fonts = tile.Controls.OfType<Label>().Select(l => l.Font).ToList();
            tile.Dispose();
            fonts.ForEach(f => f.Dispose());
        }
        _tilePanel.Controls.AddRange(newTiles);
        _tilePanel.ResumeLayout();
    }

    private Panel BuildTile(StagedRelease release)
    {
        var isSelected = release.ExeName == _selectedExeName;
        var scale = DpiScale;
        // At 96 DPI a tile is 96 px square with a 6 px margin. The 36 px icon is centred at (96 -
        // 36) / 2 = 30, and the name label sits at 54 and is 36 px tall.
        var tileSize = (int)(TileSize * scale);
        var tile = new Panel
        {
            // Logical-px design values, scaled by DeviceDpi.
            Width = tileSize,
            Height = tileSize,
            Margin = new Padding((int)(6 * scale)),
            BackColor = isSelected ? BrandSelection : BrandTileBackground,
            Tag = release,
            Cursor = Cursors.Hand
        };
        tile.Paint += (_, e) =>
        {
            using var pen = new Pen(BrandBorder);
            // Draws a 1 px border inside the tile's bounds, at Width - 1 and Height - 1.
            e.Graphics.DrawRectangle(pen, 0, 0, tile.Width - 1, tile.Height - 1);
        };

        var icon = GetIcon(release);
        var iconSize = (int)(36 * scale);
        var iconBox = new PictureBox
        {
            Width = iconSize,
            Height = iconSize,
            Left = (tileSize - iconSize) / 2,
            Top = (int)(12 * scale),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = icon?.ToBitmap(),
            Enabled = false
        };
        var nameLabel = new Label
        {
            Text = GetDisplayName(release),
            Left = (int)(4 * scale),
            Top = (int)(54 * scale),
            Width = tileSize - (int)(8 * scale),
            Height = (int)(36 * scale),
            TextAlign = ContentAlignment.TopCenter,
            Font = new Font("Segoe UI", 7.75f),
            ForeColor = BrandCharcoal,
            Enabled = false
        };
        tile.Controls.Add(iconBox);
        tile.Controls.Add(nameLabel);

        // Recolours the tiles in place: a rebuilt tile would never get the double-click's second click.
        void SelectTile()
        {
            _selectedExeName = release.ExeName;
            foreach (Control other in _tilePanel.Controls)
            {
                other.BackColor = ((StagedRelease)other.Tag!).ExeName == _selectedExeName ? BrandSelection : BrandTileBackground;
            }
        }
        tile.Click += (_, _) => SelectTile();
        // A double-click selects the tile before launching so the highlight and _selectedExeName
        // match the launched app.
        tile.DoubleClick += (_, _) => { SelectTile(); LaunchRelease(release); };

        // MouseDown/MouseMove on the tile start a drag-to-reorder gesture.
        tile.MouseDown += (_, e) => TileOnMouseDown(tile, e);
        tile.MouseMove += (_, e) => TileOnMouseMove(tile, e);
        // Each tile gets its own Rename and Hide menu, bound to its release.
        tile.ContextMenuStrip = BuildItemContextMenu(release);
        return tile;
    }

    // --- Item context menu (shared by List and Tiles) ---

    private ContextMenuStrip BuildItemContextMenu(StagedRelease release)
    {
        // Rename opens the rename dialog. Hide stores a Hidden preference and reloads the list.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Rename...", null, (_, _) => PromptRename(release));
        menu.Items.Add("Hide", null, (_, _) =>
        {
            HideItem(release.ExeName);
        });
        return menu;
    }

    private void PromptRename(StagedRelease release)
    {
        // Cancelling the dialog leaves the preferences untouched.
        using var dialog = new RenameForm(GetDisplayName(release));
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var pref = _preferences.Apps.FirstOrDefault(a => a.ExeName == release.ExeName);
        if (pref is null)
        {
            // A new entry gets 1000 plus the app's manifest index, the same default
            // ApplySortAndFilter uses, so renaming does not move the app.
            pref = new LauncherAppPreference { ExeName = release.ExeName, SortOrder = 1000 + _releases.FindIndex(r => r.ExeName == release.ExeName) };
            _preferences.Apps.Add(pref);
        }
        // A reset stores null, so GetDisplayName falls back to the description or exe name.
        pref.CustomDisplayName = dialog.ResetRequested ? null : dialog.NewName;
        LauncherPreferencesStore.Save(_preferences);
        ApplySortAndFilter();
        RenderCurrentView();
    }

    private void PersistNewOrder(List<StagedRelease> newOrder)
    {
        // A search-filtered list reorders only its own items, within the sort orders they already hold.
        var filtered = !string.IsNullOrEmpty(_searchBox.Text.Trim());
        // The shown items' current orders are collected and sorted. Filtered A(2), B(5), C(1003)
        // reordered as C, A, B become C=2, A=5, B=1003, while hidden-by-search apps keep theirs.
        var heldOrders = newOrder
            .Select(r => _preferences.Apps.FirstOrDefault(a => a.ExeName == r.ExeName)?.SortOrder ?? 1000 + _releases.FindIndex(x => x.ExeName == r.ExeName))
            .OrderBy(o => o)
            .ToList();
        for (var i = 0; i < newOrder.Count; i++)
        {
            var exeName = newOrder[i].ExeName;
            var pref = _preferences.Apps.FirstOrDefault(a => a.ExeName == exeName);
            if (pref is null)
            {
                pref = new LauncherAppPreference { ExeName = exeName };
                _preferences.Apps.Add(pref);
            }
            // Without a search term the whole visible list is renumbered 0..n-1 in its new order.
            pref.SortOrder = filtered ? heldOrders[i] : i;
        }
        LauncherPreferencesStore.Save(_preferences);
        ApplySortAndFilter();
        RenderCurrentView();
    }

    // Shared drag-threshold check against the system drag size.
    private bool HasExceededDragThreshold(Point currentScreenPoint)
    {
        // A drag begins once the pointer moves more than half the system drag size on either axis.
        // A 4 x 4 drag size needs more than 2 px.
        var threshold = SystemInformation.DragSize;
        return Math.Abs(currentScreenPoint.X - _dragStartScreenPoint.X) > threshold.Width / 2 ||
               Math.Abs(currentScreenPoint.Y - _dragStartScreenPoint.Y) > threshold.Height / 2;
    }

    // --- Drag-to-reorder ---

    private void WireListDragDrop()
    {
        _list.MouseDown += (_, e) =>
        {
            // Recorded for every button press. Over empty space the index is -1, which keeps
            // MouseMove from starting a drag.
            _dragSourceIndex = _list.IndexFromPoint(e.Location);
            _dragStartScreenPoint = _list.PointToScreen(e.Location);
        };
        _list.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || _dragSourceIndex < 0)
            {
                return;
            }

            if (!HasExceededDragThreshold(_list.PointToScreen(e.Location)))
            {
                return;
            }

            // DoDragDrop carries the index, but the DragDrop handler reads _dragSourceIndex
            // instead.
            _list.DoDragDrop(_dragSourceIndex, DragDropEffects.Move);
        };
        _list.DragOver += (_, e) => e.Effect = DragDropEffects.Move;
        _list.DragDrop += (_, e) =>
        {
            if (_dragSourceIndex < 0 || _dragSourceIndex >= _displayList.Count)
                return;

            var clientPoint = _list.PointToClient(new Point(e.X, e.Y));
            var targetIndex = _list.IndexFromPoint(clientPoint);
            // A drop over empty space below the rows moves the item to the end.
            if (targetIndex < 0)
                targetIndex = _displayList.Count - 1;
            if (targetIndex == _dragSourceIndex)
                return;

            // Remove then insert on a copy. In a five-item list, moving index 0 to 3 leaves the
            // moved item at position 3. The moved app stays selected.
            var newOrder = new List<StagedRelease>(_displayList);
            var moved = newOrder[_dragSourceIndex];
            newOrder.RemoveAt(_dragSourceIndex);
            newOrder.Insert(targetIndex, moved);
            _selectedExeName = moved.ExeName;
            PersistNewOrder(newOrder);
            _dragSourceIndex = -1;
        };
    }

    private void TileOnMouseDown(Panel tile, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        // The source index is looked up by the tile's release name in _displayList, which also
        // gives the list order used for reordering.
        _dragSourceIndex = _displayList.FindIndex(r => r.ExeName == ((StagedRelease)tile.Tag!).ExeName);
        _dragStartScreenPoint = tile.PointToScreen(e.Location);
    }

    private void TileOnMouseMove(Panel tile, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _dragSourceIndex < 0)
        {
            return;
        }

        if (!HasExceededDragThreshold(tile.PointToScreen(e.Location)))
        {
            return;
        }

        var sourceIdx = _dragSourceIndex;
        _dragSourceIndex = -1; // prevent the same gesture being consumed twice below
        // DoDragDrop returns only when the drag ends, so Cursor.Position afterwards is the drop
        // point. Only a Move result, given by the tile panel's DragOver, reorders.
        var result = tile.DoDragDrop(sourceIdx, DragDropEffects.Move);
        if (result == DragDropEffects.Move)
        {
            // Work out target from current mouse position against the actual tile layout.
            var mousePos = Cursor.Position;
            foreach (Control control in _tilePanel.Controls)
            {
                // The target is the tile whose bounds contain the drop point. A drop between tiles
                // or on the source tile changes nothing.
                if (control.Bounds.Contains(_tilePanel.PointToClient(mousePos)))
                {
                    var targetIdx = _displayList.FindIndex(r => r.ExeName == ((StagedRelease)control.Tag!).ExeName);
                    if (targetIdx >= 0 && targetIdx != sourceIdx)
                    {
                        var newOrder = new List<StagedRelease>(_displayList);
                        var moved = newOrder[sourceIdx];
                        newOrder.RemoveAt(sourceIdx);
                        newOrder.Insert(targetIdx, moved);
                        _selectedExeName = moved.ExeName;
                        PersistNewOrder(newOrder);
                    }
                    break;
                }
            }
        }
    }

    // --- Launch ---

    private void LaunchSelected()
    {
        // Launches by name from the displayed list. If search has filtered the selected app out,
        // nothing starts.
        var release = _displayList.FirstOrDefault(r => r.ExeName == _selectedExeName);
        if (release is not null)
        {
            LaunchRelease(release);
        }
    }

    private void LaunchRelease(StagedRelease release)
    {
        // A missing executable is reported in a message box instead of being passed to the shell.
        if (!File.Exists(release.ExecutablePath))
        {
            MessageBox.Show(this, $"{release.ExecutablePath} not found.", "Genesis Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // UseShellExecute starts the executable through the shell.
        Process.Start(new ProcessStartInfo(release.ExecutablePath) { UseShellExecute = true });
    }
}
