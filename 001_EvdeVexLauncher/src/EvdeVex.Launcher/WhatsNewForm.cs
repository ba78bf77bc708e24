using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using EvdeVex.Core;
using EvdeVex.Core.Settings;
using EvdeVex.Core.WhatsNew;
using System.Diagnostics;

namespace EvdeVex.Launcher;

/// <summary>
/// Shows the What's New posts in one WebView2 (the Edge/Chromium control). The page is
/// rendered from the posts into the whatsnew folder and served from a virtual host mapped
/// to it. Scripts are disabled, navigation is pinned to that one origin, and every other
/// resource request is answered with a 403.
/// If WebView2 or its runtime is unavailable, it falls back to the same posts as plain
/// text in a read-only rich-text box, behind a visible notice.
/// </summary>
public sealed class WhatsNewForm : Form
{
    /// <summary>The virtual host the What's New folder is served from.</summary>
    const string Host = "genesis-whatsnew.local";

    /// <summary>
    /// Kept after init so the request handler can build its 403 responses from the same
    /// environment.
    /// </summary>
    CoreWebView2Environment? _env;
    readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill, AccessibleName = "What's New content" };
    /// <summary>
    /// This same rendered list is what OpenAttachment checks media IDs against.
    /// </summary>
    List<WhatsNewPost> _posts = new();

    public WhatsNewForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        Text = "What's New";
        AccessibleName = "What's New";
        Size = new Size(900, 700);
        MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Controls.Add(_web);
        // Initialization runs on Load, not in the constructor, so the form's handle exists before
        // WebView2 attaches.
        Load += OnLoadAsync;
    }

    async void OnLoadAsync(object? sender, EventArgs e)
    {
        // Any initialization failure degrades to the text fallback instead of an
        // unhandled async-void crash.
        try { await InitAsync(); }
        catch (Exception ex)
        {
            // A late completion after the window was closed must not touch a dead control.
            if (IsDisposed) return;
            try
            {
                FileLogger.Log("WhatsNewForm: could not display What's New: " + ex.GetType().Name
                               + ": " + ex.Message);
                ShowTextFallback("What's New could not be shown with full formatting on this PC, so it is shown as plain text.");
            }
            catch (Exception recoveryEx)
            {
                FileLogger.Log("WhatsNewForm: text fallback failed: " + recoveryEx.GetType().Name + ": " + recoveryEx.Message);
            }
        }
    }

    async Task InitAsync()
    {
        // Read before the WebView2 block, so the text fallback has the posts whatever fails there.
        // If this read throws, OnLoadAsync shows the fallback with an empty list.
        _posts = WhatsNewStore.Read();
        try
        {
            // An empty version string means the WebView2 runtime isn't installed.
            if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                throw new WebView2RuntimeNotFoundException(new InvalidOperationException("WebView2 Runtime not installed."));
            // The virtual-host folder must exist before the mapping is registered.
            Directory.CreateDirectory(GenesisPaths.WhatsNewMediaDir);
            // Keep the renderer's disk cache effectively disabled.
            var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--disk-cache-size=1" };
            // One persistent user-data folder per install, reused on every open.
            _env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(GenesisPaths.UserBaseDir, "webview2"), options);
            if (IsDisposed) return; // closed mid-init — never touch a dead control
            await _web.EnsureCoreWebView2Async(_env);
            if (IsDisposed) return;
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            FileLogger.Log("WhatsNewForm: WebView2 unavailable: " + ex.GetType().Name + ": " + ex.Message);
            ShowTextFallback("The Microsoft WebView2 Runtime isn't installed or couldn't start on this PC, so What's New is shown as plain text. Ask your administrator to install the runtime for images and video.");
            return;
        }
        // Copied to a local so the request handler closes over a non-null value.
        var env = _env; // non-null: the success path above always assigns it (or returns)
        var web = _web.CoreWebView2;
        var settings = web.Settings;
        // The page must work without script. Attachment links open through navigation, which
        // OnNavigationStarting intercepts.
        settings.IsScriptEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // The one fixed origin: /index.html (rendered message HTML with relative
        // /media/ references) and the media files themselves.
        web.SetVirtualHostNameToFolderMapping(Host, GenesisPaths.WhatsNewDir, CoreWebView2HostResourceAccessKind.DenyCors);
        web.NavigationStarting += OnNavigationStarting;
        web.NewWindowRequested += (_, e) => e.Handled = true; // no pop-ups, ever
        // Any request outside the one fixed origin gets an empty 403, never the network.
        web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, e) =>
        {
            if (IsAllowedResource(e.Request.Uri)) return;
            e.Response = env.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };
        // Written after the mapping and handlers are in place and before navigating. The file is
        // overwritten on every open.
        File.WriteAllText(Path.Combine(GenesisPaths.WhatsNewDir, "index.html"), WhatsNewHtml.Render(_posts));
        web.Navigate("https://" + Host + "/index.html");
        // The posts are marked seen as soon as navigation starts, not when the page finishes
        // loading.
        MarkSeen(); // opening this form is what marks the posts as seen
    }

    // The one fixed origin and only navigable path; subresources include any /media/ file.
    static bool IsAllowedResource(string uriText)
    {
        if (!Uri.TryCreate(uriText, UriKind.Absolute, out var uri)) return false;
        // about:blank is let through so the initial document isn't answered with a 403.
        if (uri.AbsoluteUri.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return true;
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return false;
        if (!uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) return false;
        var path = uri.AbsolutePath;
        return path.Equals("/index.html", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/open/", StringComparison.OrdinalIgnoreCase);
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) { e.Cancel = true; return; }
        // about:blank is the ordinary initial document.
        if (uri.AbsoluteUri.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return;
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; return; }
        // Any other path on the host is cancelled below, /media/ included. Media loads only inside
        // the page, never as a page of its own.
        if (uri.AbsolutePath.StartsWith("/open/", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true; // the form stays where it is; the opener uses the native shell
            // The rest of the path is unescaped into a media ID; for example "/open/clip%201.mp4"
            // gives "clip 1.mp4".
            OpenAttachment(Uri.UnescapeDataString(uri.AbsolutePath.Substring("/open/".Length)));
        }
        else if (!uri.AbsolutePath.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
            e.Cancel = true;
    }

    /// <summary>Resolve the post's own media reference through the open guard and hand
    /// that exact file to the shell — never a renderer-supplied path.</summary>
    void OpenAttachment(string mediaId)
    {
        var path = WhatsNewOpenGuard.ResolveOpenablePath(_posts, mediaId, GenesisPaths.WhatsNewMediaDir);
        // A null from the guard means the ID is refused. A file missing since rendering is refused
        // the same way.
        if (path is null || !File.Exists(path))
        {
            FileLogger.Log("WhatsNewForm: refused to open attachment '" + mediaId + "'.");
            return;
        }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { FileLogger.Log("WhatsNewForm: could not open " + path + ": " + ex.Message); }
    }

    /// <summary>The WebView2-missing fallback: renders the same posts as plain,
    /// read-only text with links marked, behind a visible notice — no silent failure.</summary>
    void ShowTextFallback(string notice)
    {
        // Hidden rather than removed, so the control stays on the form.
        _web.Visible = false;
        var postsText = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = Color.White, DetectUrls = true, Font = new Font("Segoe UI", 10.5f),
            AccessibleName = "What's New text",
            Text = WhatsNewPlainText.Render(_posts).Replace("\n", "\r\n")
        };
        postsText.LinkClicked += (_, e) =>
        {
            // Only the runtime download link opens; every other detected link is ignored.
            if (string.Equals(e.LinkText, "https://developer.microsoft.com/microsoft-edge/webview2/", StringComparison.OrdinalIgnoreCase))
            {
                try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
                catch (Exception ex) { FileLogger.Log("WhatsNewForm: could not open runtime link: " + ex.Message); }
            }
        };
        var banner = new Label
        {
            Dock = DockStyle.Top, Padding = new Padding(12, 8, 12, 8),
            BackColor = Color.FromArgb(255, 248, 225), AccessibleName = "WebView2 Runtime notice",
            Text = notice
        };
        // Size the banner to its own wrapped text, including on every width or font change.
        void FitBanner()
        {
            // The floor of 50 keeps the measure width positive before layout. A 0-wide banner
            // minus 24 px of padding would otherwise be negative.
            var availableWidth = Math.Max(50, banner.ClientSize.Width - banner.Padding.Horizontal);
            var wrapped = TextRenderer.MeasureText(
                banner.Text, banner.Font, new Size(availableWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The wrapped text height plus 16 px of vertical padding.
            var wanted = wrapped.Height + banner.Padding.Vertical;
            // Height is set only on change. The Resize this raises then finds the same height and
            // stops there.
            if (banner.Height != wanted) banner.Height = wanted;
        }
        banner.Resize += (_, _) => FitBanner();
        banner.FontChanged += (_, _) => FitBanner();
        // The Fill box is added before the Top banner, so the banner docks first and the box takes
        // the rest.
        Controls.Add(postsText);
        Controls.Add(banner);
        FitBanner();
        // The fallback marks the posts seen too, as the WebView2 path does.
        MarkSeen();
    }

    /// <summary>Stores the seen mark for the current posts in the launcher preferences.</summary>
    void MarkSeen()
    {
        try
        {
            var seenMark = WhatsNewUnread.SeenMarkFor(_posts, DateTimeOffset.UtcNow);
            // Null means there is nothing to mark, and the preferences are left untouched.
            if (seenMark is null) return;
            var prefs = LauncherPreferencesStore.Load();
            prefs.WhatsNewLastSeenUtc = seenMark;
            LauncherPreferencesStore.Save(prefs);
        }
        catch (Exception ex)
        {
            FileLogger.Log("WhatsNewForm: could not save the last-seen mark: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

/// <summary>The What's New glyph: a speech bubble with three dots, drawn instead of a
/// stock icon.</summary>
internal static class WhatsNewIcon
{
    /// <summary>Draws the glyph in the given color onto a transparent bitmap.</summary>
    public static Bitmap Render(Color color, int size)
    {
        // The caller owns the returned bitmap and must dispose it.
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        // A 24x24 design grid, scaled to this size.
        var s = size / 24f;
        // The stroke is 1.9 grid units but never under 1.6 px. Size 24 gives 1.9; size 16 gives
        // 1.27, raised to 1.6.
        using var pen = new Pen(color, Math.Max(1.6f, 1.9f * s))
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Angles run clockwise from the positive x axis. A 310° sweep from 125° leaves a 50° gap
        // at the bottom for the tail.
        path.AddArc(3.5f * s, 2.5f * s, 17 * s, 17 * s, 125, 310); // the speech bubble's own arc
        path.AddLine(5.6f * s, 17.6f * s, 3.2f * s, 21.2f * s);    // its tail, then back up
        path.AddLine(3.2f * s, 21.2f * s, 7.6f * s, 19.6f * s);    // to where the arc starts
        graphics.DrawPath(pen, path);
        // Three dots inside the bubble.
        using var dotBrush = new SolidBrush(color);
        foreach (var dotX in new[] { 8.2f, 12f, 15.8f })
            graphics.FillEllipse(dotBrush, (dotX - 1.15f) * s, 9.85f * s, 2.3f * s, 2.3f * s);
        return bitmap;
    }
}
