/*
 * Hosts the website in a borderless WinForms window around a WebView2 control, with a tray icon,
 * two global hotkeys and the astrologer bar (BarForm) alongside it. InitWeb injects MainScript,
 * which draws window buttons and a drag strip on every page and posts JSON messages. The
 * WebMessageReceived handler routes those messages to WindowAction, SetPageColor,
 * RefreshReminders, RetryTick and UpdateMessage. A 30-second timer runs Tick, which shows the
 * morning note, refreshes reminders using the page's stored token, and shows due reminders on the
 * bar or as tray balloons; a 2-second timer hides the bar while a full-screen app is in front.
 * Closing the window only hides it to the tray; the tray's Exit item and the named Quit event set
 * exiting and end the app. Balloon clicks are routed through balloonAction and lastBalloon, which
 * every balloon-showing method resets.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace HowsMyDay.Desktop;

/// <summary>
/// The form is normally hidden rather than closed, and its handle is created even when it starts
/// hidden, so the browser, hotkeys and rounded edge all start without anything on screen.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Hotkey ids passed to RegisterHotKey and matched against WParam when WndProc receives
    /// WM_HOTKEY.
    /// </summary>
    private const int HotBar = 1;
    private const int HotAsk = 2;

    private readonly BarForm bar;
    private ToolStripMenuItem? barItem;
    /// <summary>
    /// The reminder whose balloon is showing; a click on it opens its Link. Balloon and MorningNote
    /// clear it so that a later, unrelated balloon cannot open an old reminder.
    /// </summary>
    private Reminders.Item? lastBalloon;
    /// <summary>
    /// Read by SetVisibleCore to keep the window off screen; ShowMain clears it, after which Show
    /// behaves normally.
    /// </summary>
    private bool startHidden;
    /// <summary>
    /// Set by the tray's Exit item and the Quit event so that OnFormClosing lets the close through;
    /// it also stops ApplyWhenRight from starting an install during shutdown.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// True only after a successful navigation to the site, and false while the offline page shows;
    /// FetchReminders and PostUpdate do nothing until it is set.
    /// </summary>
    private bool webReady;
    /// <summary>
    /// firstRun and updated are read only once, in InitWeb, to show a one-time balloon after the
    /// browser starts.
    /// </summary>
    private readonly bool firstRun;
    private readonly bool updated;
    private readonly Updater updater;
    private ToolStripMenuItem? versionItem;
    private ToolStripMenuItem? autoItem;
    private Action? balloonAction;    // what a balloon click does when it belongs to an action, not a reminder
    private bool installWanted;       // a menu "Install now" asked for the update; fire it as soon as it is ready
    private bool readyTold;           // the user has already heard "ready", so the automatic install waits quietly
    /// <summary>
    /// Created in OnHandleCreated and null before that, which is why every caller uses ?.
    /// </summary>
    private SmoothEdge? edge;
    private const int Edge = 5;       // px at 96 dpi: the margin that takes the resize grip

    /// <summary>
    /// Win32 style bits that CreateParams adds back to the borderless window; the drop shadow is a
    /// class style, not a window style.
    /// </summary>
    private const int WS_SYSMENU = 0x80000, WS_MINIMIZEBOX = 0x20000, WS_MAXIMIZEBOX = 0x10000, CS_DROPSHADOW = 0x20000;
    /// <summary>
    /// Messages handled in WndProc. Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows start its
    /// own title-bar move loop.
    /// </summary>
    private const int WM_NCHITTEST = 0x84, WM_WINDOWPOSCHANGED = 0x47, WM_HOTKEY = 0x312, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    /// <summary>
    /// Hit-test codes returned for the edges and corners, so Windows resizes the borderless window
    /// as if it had a frame.
    /// </summary>
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    // Injected into every page: window buttons and a drag strip in place of the native
    // title bar, and the page's background colour reported back to the shell.
    private const string MainScript = """
(() => {
  const post = m => { try { chrome.webview.postMessage(m) } catch {} };
  let last = '';
  const colour = () => {
    const pick = el => el && getComputedStyle(el).backgroundColor;
    let c = pick(document.body);
    if (!c || c === 'rgba(0, 0, 0, 0)' || c === 'transparent') c = pick(document.documentElement);
    if (c && c !== last && c !== 'rgba(0, 0, 0, 0)') { last = c; post({ t: 'bg', c }) }
  };
  const frame = () => {
    if (!document.body || document.querySelector('.n-win')) return;
    const f = document.createElement('div'); f.className = 'n-win hmd-native';
    f.style.cssText = 'position:fixed;top:0;right:0;z-index:2147483647;display:flex';
    const b = (a, svg, x) => { const e = document.createElement('button'); e.innerHTML = svg; e.title = a;
      e.style.cssText = 'width:46px;height:34px;border:0;background:none;color:#9a9aa6;cursor:pointer;display:grid;place-items:center' + (x ? ';border-top-right-radius:14px' : '');
      e.onmouseenter = () => { e.style.background = x ? '#e5484d' : 'rgba(127,127,127,.18)'; e.style.color = x ? '#fff' : '' };
      e.onmouseleave = () => { e.style.background = 'none'; e.style.color = '#9a9aa6' };
      e.onclick = () => post({ t: 'win', a }); return e };
    const mb = document.createElement('button'); mb.title = 'Switch to the mini bar (the window closes, the bar stays on top)';
    mb.innerHTML = '<svg viewBox="0 0 16 16" width="14" height="14" fill="none" stroke="currentColor" stroke-width="1.6" stroke-linecap="round"><rect x="1.5" y="9" width="13" height="5" rx="2.5"/><path d="M8 2v4.5M5.8 4.5 8 6.7l2.2-2.2"/></svg><span>' + (document.documentElement.lang === 'hi' ? 'मिनी बार' : 'Mini bar') + '</span>';
    mb.style.cssText = 'height:26px;margin:4px 8px 0 0;padding:0 11px;border:0;border-radius:999px;display:flex;align-items:center;gap:6px;font:650 12px Segoe UI,sans-serif;color:#1b0f05;background:linear-gradient(135deg,#ffe0a3,#ffb15c 45%,#ff6a3d);box-shadow:0 4px 14px rgba(255,120,60,.35);cursor:pointer';
    mb.onclick = () => post({ t: 'win', a: 'mini' });
    f.append(mb);
    f.append(b('min', '<svg viewBox="0 0 12 12" width="12" height="12"><path d="M2 6h8" stroke="currentColor" stroke-width="1.4"/></svg>'),
             b('max', '<svg viewBox="0 0 12 12" width="12" height="12"><rect x="2" y="2" width="8" height="8" rx="2" fill="none" stroke="currentColor" stroke-width="1.4"/></svg>'),
             b('close', '<svg viewBox="0 0 12 12" width="12" height="12"><path d="M3 3l6 6M9 3l-6 6" stroke="currentColor" stroke-width="1.4"/></svg>', true));
    const strip = document.createElement('div'); strip.className = 'hmd-native';
    strip.style.cssText = 'position:fixed;top:0;left:0;right:250px;height:30px;z-index:2147483646';
    strip.onmousedown = e => { if (e.button === 0) post({ t: 'win', a: 'drag' }) };
    strip.ondblclick = () => post({ t: 'win', a: 'max' });
    document.body.append(strip, f);
  };
  const tidy = () => { if (document.querySelectorAll('.n-win').length > 1) document.querySelectorAll('.hmd-native').forEach(e => e.remove()) };
  const tick = () => { colour(); tidy(); frame() };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', tick); else tick();
  setInterval(tick, 700);
})();
""";
    /// <summary>
    /// Matches the form's BackColor, so the area behind the page has the same dark colour before
    /// the first paint.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(3, 4, 7) };
    private readonly NotifyIcon tray = new();
    /// <summary>
    /// Drives Tick every 30 seconds for as long as the app runs, visible or not.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 30_000 };
    /// <summary>
    /// Polls CheckFullScreen every 2 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer fullScreen = new() { Interval = 2_000 };
    /// <summary>
    /// Loaded once and shared with the Updater; every change made here is followed by Save.
    /// </summary>
    private readonly DesktopSettings settings = DesktopSettings.Load();
    private readonly Reminders reminders = new();
    /// <summary>
    /// True while the local offline page is shown; it guards RetryTick, Reconnect and the
    /// NavigationCompleted handler.
    /// </summary>
    private bool offline;
    /// <summary>
    /// Created on the first ShowOffline and reused after that.
    /// </summary>
    private System.Windows.Forms.Timer? retryTimer;

    /// <summary>
    /// Only sets things up here. The handle does not exist yet, so InitWeb waits for HandleCreated.
    /// updater is built before WireUpdater subscribes to it.
    /// </summary>
    public MainForm(bool startHidden, bool firstRun, bool updated = false)
    {
        this.startHidden = startHidden;
        this.firstRun = firstRun;
        this.updated = updated;
        updater = new Updater(settings);
        Text = "How's My Day";
        Width = 1240; Height = 880;
        MinimumSize = new Size(380, 560);
        // Draw our own edges and keep the page full-bleed (no native title bar), so
        // the window itself can round off; rounding a bordered form cuts its frame off.
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(S(Edge));   // only used when not maximised, where every edge is hard
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(3, 4, 7);
        Icon = AppIcon();
        Controls.Add(web);

        bar = new BarForm(settings, this);

        tray.Icon = Icon;
        tray.Text = "How's My Day";
        tray.Visible = true;
        tray.DoubleClick += (_, _) => ShowMain();
        // The order of checks sets the precedence: a pending action runs first and is cleared
        // before it runs, so it fires only once. Otherwise a reminder's Link goes through
        // ShowPath, and any other balloon simply opens the window.
        tray.BalloonTipClicked += (_, _) => { var a = balloonAction; if (a != null) { balloonAction = null; a(); } else if (lastBalloon?.Link is { } path) ShowPath(path); else ShowMain(); };

        BuildMenu();
        WireUpdater();

        timer.Tick += async (_, _) => await Tick();
        timer.Start();
        fullScreen.Tick += (_, _) => CheckFullScreen();
        fullScreen.Start();

        // Fires either on the first Show or on the CreateHandle call in SetVisibleCore when
        // starting hidden.
        HandleCreated += async (_, _) => await InitWeb();

        // Other instances reach this one over named events.
        Listen("HowsMyDay.Desktop.Show", () => ShowMain());
        // exiting lets OnFormClosing complete the close instead of cancelling it, and the tray
        // icon is hidden so it does not linger after exit.
        Listen("HowsMyDay.Desktop.Quit", () => { exiting = true; tray.Visible = false; Application.Exit(); });
    }

    /// <summary>
    /// Creates or opens a named auto-reset event that another process can Set. Each Set wakes the
    /// waiting thread once, and the thread marshals act onto the UI thread. If BeginInvoke throws,
    /// for example once the handle is gone, the loop ends. The thread is marked background so it
    /// never keeps the process alive.
    /// </summary>
    private void Listen(string name, Action act)
    {
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        new Thread(() =>
        {
            while (true) { ev.WaitOne(); try { BeginInvoke(act); } catch { break; } }
        }) { IsBackground = true }.Start();
    }

    protected override void SetVisibleCore(bool value)
    {
        // Created but never shown: WebView2 needs the window's handle in order to start.
        // What is wanted at startup is the page loading in the background with nothing
        // on screen until the tray icon is used.
        if (startHidden)
        {
            // CreateHandle raises OnHandleCreated and HandleCreated, so the hotkeys, the edge and
            // InitWeb all start without the window being shown.
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // 0x4000 is the Win32 MOD_NOREPEAT flag, so holding the keys down sends one WM_HOTKEY.
        // Both registrations belong to this handle and are released in OnFormClosing.
        Native.RegisterHotKey(Handle, HotBar, Native.MOD_CONTROL | Native.MOD_ALT | 0x4000u, (uint)Keys.H);
        Native.RegisterHotKey(Handle, HotAsk, Native.MOD_CONTROL | Native.MOD_ALT | 0x4000u, (uint)Keys.A);

        if (settings.Bar) BeginInvoke(() => bar.Show());   // after the first layout, where the bar positions itself

        // Rounded corners, drawn in the window's own colour.
        edge = new SmoothEdge(this, () => S(36), BackColor, BackColor, false);
        // Deferred until the queued layout has run, so the edge lines up with the window's final
        // bounds.
        BeginInvoke(() => edge.Sync());
    }

    // The borderless style drops the system menu and the minimise and maximise boxes;
    // put them back, along with a drop shadow.
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
            cp.ClassStyle |= CS_DROPSHADOW;
            return cp;
        }
    }

    // --- Edges and window actions ---------------------------------------------

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Width and Height are set in the constructor before a handle exists; the padding and
        // region are only set once the window is real.
        if (!IsHandleCreated) return;
        var max = WindowState == FormWindowState.Maximized;
        // When maximised, Windows clips the window to the screen, so the padding and rounded
        // region are dropped and the page fills the screen edge to edge.
        Padding = new Padding(max ? 0 : S(Edge));
        // Width + 1 and Height + 1 make the region reach the last column and row. The corner
        // ellipse is S(36), which is 36 px at 96 dpi and 54 px at 144 dpi. The region is rebuilt
        // on every resize because it is tied to the size.
        Region = max ? null : Native.ToRegion(Native.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, S(36), S(36)));
    }
    /// <summary>
    /// Scales a 96-dpi length to the screen's dpi (Mono's WinForms has no Control.DeviceDpi).
    /// Math.Round rounds halves to even: 5 at 144 dpi is 7.5, which becomes 8, and 36 becomes 54.
    /// </summary>
    internal static int S(int v) => (int)Math.Round(v * Dpi / 96.0);
    /// <summary>
    /// Read once from the screen's device context, so S scales by the same dpi for the whole run
    /// even if the window moves to another monitor.
    /// </summary>
    private static readonly float Dpi = Graphics.FromHwnd(IntPtr.Zero).DpiX;

    /// <summary>
    /// Receives the action names posted by the injected buttons and strip; any other string does
    /// nothing.
    /// </summary>
    private void WindowAction(string a)
    {
        switch (a)
        {
            case "drag":
                // Ignored while maximised, so dragging the strip never pulls the window out of the
                // maximised state.
                if (WindowState == FormWindowState.Maximized) return;
                // Drops the mouse capture the browser holds after the mousedown, then hands the
                // press to Windows as a caption click, which starts a native move.
                Native.ReleaseCapture();
                Native.SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
                break;
            case "max":
                // Setting this before maximising keeps the maximised window inside the working
                // area of the monitor the window is on. Windows places it from that monitor's
                // corner, so the working area is given relative to the monitor.
                var screen = Screen.FromHandle(Handle);
                // For a monitor whose Bounds start at (1920,0) with a working area of
                // (1920,0,1920,1040), this gives (0,0,1920,1040), which is the working area in the
                // monitor's own coordinates.
                MaximizedBounds = new Rectangle(screen.WorkingArea.Location - (Size)screen.Bounds.Location, screen.WorkingArea.Size);   // not over the taskbar
                // Toggles, so the max button and a double-click on the strip both restore a
                // maximised window.
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "min": WindowState = FormWindowState.Minimized; break;
            // Goes through OnFormClosing as UserClosing, which cancels the close, hides the window
            // and turns the bar on.
            case "close": Close(); break;   // hides to the tray
            case "mini":
                // For someone who only wants the bar. Hide() rather than Close(): the
                // window and its WebView2 stay alive for when it is opened again.
                Hide();
                SetBar(true);
                break;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Custom hit-testing runs only in the Normal state; maximised and minimised windows keep
        // the default answer.
        if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
        {
            // Runs the default first so m.Result already holds the answer used when the point is
            // not near an edge.
            base.WndProc(ref m);
            // LParam packs the screen x in its low word and y in its high word as signed 16-bit
            // values; the short casts keep coordinates negative on monitors to the left of or
            // above the primary.
            var pt = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
            // At 96 dpi S(5) is 5, so the grip band is 7 px on each side.
            var g = S(Edge) + 2;   // slightly larger than the frame so it is easy to grip
            bool left = pt.X < g, right = pt.X >= ClientSize.Width - g;
            bool top = pt.Y < g, bottom = pt.Y >= ClientSize.Height - g;
            // Corners are tested before sides, so a point inside both the top and left bands gives
            // HTTOPLEFT rather than HTTOP.
            m.Result = (IntPtr)(top && left ? HTTOPLEFT : top && right ? HTTOPRIGHT :
                                bottom && left ? HTBOTTOMLEFT : bottom && right ? HTBOTTOMRIGHT :
                                left ? HTLEFT : right ? HTRIGHT : top ? HTTOP : bottom ? HTBOTTOM : m.Result.ToInt32());
            return;
        }
        if (m.Msg == WM_WINDOWPOSCHANGED)
        {
            // Keep the rounded edge following the window.
            base.WndProc(ref m);
            // Runs after the default handling, so the edge follows the position that has just
            // taken effect.
            edge?.Sync();
            return;
        }
        if (m.Msg == WM_HOTKEY)
        {
            // Ctrl+Alt+H toggles the bar; Ctrl+Alt+A always shows it, then starts a question. Both
            // then fall through to the default handling.
            if ((int)m.WParam == HotBar) SetBar(!bar.Visible);
            else if ((int)m.WParam == HotAsk) { SetBar(true); bar.AskNow(); }
        }
        base.WndProc(ref m);
    }

    /// <summary>Matches the shell's colour to the page's background so no seam shows.</summary>
    private void SetPageColor(string? css)
    {
        // Accepts both "rgb(250, 248, 244)" and "rgba(250, 248, 244, 0.9)"; the alpha is ignored.
        // A component above 255 makes FromArgb throw, and the message handler's catch swallows it.
        var m = System.Text.RegularExpressions.Regex.Match(css ?? "", @"rgba?\((\d+),\s*(\d+),\s*(\d+)");
        if (!m.Success) return;
        var c = Color.FromArgb(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        // The script only posts changes, but every page load resets its memory, so repeats of the
        // same colour still arrive and are skipped here.
        if (BackColor == c) return;
        BackColor = c;
        // Repaints the rounded edge in the new colour, so no seam shows at the corners.
        edge?.SetFill(c);
    }
    /// <summary>
    /// Clears webReady, which stops reminder fetches and update posts while the local offline page
    /// is shown.
    /// </summary>
    private void ShowOffline()
    {
        offline = true;
        webReady = false;
        DesktopSettings.Log("main: offline");
        // This navigation also raises NavigationCompleted, but because offline is already true
        // that handler returns without setting webReady.
        web.CoreWebView2.NavigateToString(DesktopSettings.OfflinePage(false));
        (retryTimer ??= new System.Windows.Forms.Timer { Interval = 8000 }).Tick -= RetryTick;
        retryTimer.Tick += RetryTick;
        retryTimer.Start();
    }
    /// <summary>
    /// Called by the 8-second timer, the page's Retry button and the network-change handler. It
    /// reconnects only when the app is still offline and the site answers.
    /// </summary>
    private async void RetryTick(object? s, EventArgs e)
    {
        if (!offline || !await DesktopSettings.SiteReachable(settings.Url)) return;
        Reconnect();
    }
    private void Reconnect()
    {
        // CoreWebView2 stays null if the browser never started.
        if (!offline || web.CoreWebView2 == null) return;
        DesktopSettings.Log("main: reconnecting");
        offline = false;
        // Stops polling here; ShowOffline starts it again if the next load fails.
        retryTimer?.Stop();
        // offline is already false, so a failure of this navigation leads NavigationCompleted to
        // show the offline page again.
        web.CoreWebView2.Navigate(settings.Url + "/start");
    }

    // --- The real website ------------------------------------------------------

    private async Task InitWeb()
    {
        try
        {
            DesktopSettings.Log("main: starting, site " + settings.Url);
            var env = await DesktopSettings.BrowserEnvironment();
            await web.EnsureCoreWebView2Async(env);
            DesktopSettings.Log("main: browser ready");
            // Non-null here, because EnsureCoreWebView2Async has completed without throwing.
            var core = web.CoreWebView2!;
            await DesktopSettings.LockDown(core);
            // Every request to open a new window, such as a target=_blank link, goes to the
            // default browser instead of a WebView popup.
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                OpenExternal(e.Uri);
            };
            // Unknown t values are ignored. Malformed JSON or a missing property throws, and the
            // empty catch drops that message.
            core.WebMessageReceived += (s, e) =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var t = doc.RootElement.GetProperty("t").GetString();
                    if (t == "reminders-changed") RefreshReminders();
                    else if (t == "win") WindowAction(doc.RootElement.GetProperty("a").GetString() ?? "");
                    else if (t == "retry") RetryTick(null, EventArgs.Empty);   // a Retry button on the page
                    else if (t == "bg" && doc.RootElement.TryGetProperty("c", out var c)) SetPageColor(c.GetString());
                    else if (t == "update") UpdateMessage(doc.RootElement);   // the site's update panel talks to the updater here
                }
                catch { }
            };
            // Set before the first navigation so the page sees it from its first script.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.hmdDesktop = 'main'; window.hmdDesktopVersion = " + JsonSerializer.Serialize(DesktopSettings.AppVersion) + ";");
            // Registered after the flag script, so every document gets both; MainScript then keeps
            // re-adding its frame every 700 ms.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(MainScript);
            core.NavigationCompleted += async (s, e) =>
            {
                // A cancelled navigation is excluded because one navigation replaced by another
                // reports OperationCanceled, which does not mean the site is down.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !offline) { ShowOffline(); return; }
                if (offline) return;
                webReady = true;
                // Reminders marked dirty before the page was ready are fetched as soon as a token
                // can be read from it.
                if (reminders.Dirty) await FetchReminders();
            };
            // Coming back online: retry now rather than waiting out the timer.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, a) =>
            {
                if (!a.IsAvailable || !offline) return;
                BeginInvoke(() => RetryTick(null, EventArgs.Empty));
            };
            // Checking before the first navigation means an unreachable site shows the offline
            // page straight away instead of an error page.
            if (await DesktopSettings.SiteReachable(settings.Url)) core.Navigate(settings.Url + "/start");
            else ShowOffline();

            if (updated)
                Balloon(6000, "How's My Day is updated", "You now have version " + DesktopSettings.AppVersion.Split('+')[0] + ". Everything is where you left it.",
                    () => ShowPath("/me#app-updates"));
            // Uses ShowBalloonTip directly. At startup balloonAction and lastBalloon are both
            // null, so a click on this balloon opens the window.
            if (firstRun) tray.ShowBalloonTip(6000, "How's My Day is installed",
                "The astrologer bar sits on top of your screen. Ctrl + Alt + H shows or hides it; Ctrl + Alt + A asks a question.",
                ToolTipIcon.None);
        }
        catch (Exception ex)
        {
            // Any exception from the setup steps above lands here, not only a missing runtime.
            DesktopSettings.Log("main: browser failed: " + ex);
            var open = MessageBox.Show(
                "How's My Day needs the Microsoft Edge WebView2 runtime. Open Microsoft's download page now?\n\n" + ex.Message,
                "How's My Day", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (open == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
    }

    // --- Tray ------------------------------------------------------------------

    private void BuildMenu()
    {
        // The menu is built once; its checks and labels start from the current settings and are
        // changed later through the fields and handlers below.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open How's My Day", null, (_, _) => ShowMain());

        // Kept in a field so SetBar can update the check when the bar is toggled by the hotkey,
        // the mini button or a close.
        barItem = new ToolStripMenuItem("Astrologer bar", null, (_, _) => SetBar(!bar.Visible))
        { Checked = settings.Bar, ShortcutKeyDisplayString = "Ctrl+Alt+H" };
        menu.Items.Add(barItem);
        menu.Items.Add(new ToolStripMenuItem("Ask a question", null, (_, _) => { SetBar(true); bar.AskNow(); })
        { ShortcutKeyDisplayString = "Ctrl+Alt+A" });
        menu.Items.Add("How's my day?", null, async (_, _) => await MorningNote());
        menu.Items.Add("Calendar", null, (_, _) => ShowPath("/month"));
        menu.Items.Add("Reminders", null, (_, _) => ShowPath("/reminders"));
        menu.Items.Add(new ToolStripSeparator());

        // The initial check comes from the registry Run value; CheckOnClick toggles it, and
        // CheckedChanged writes the change back.
        var startup = new ToolStripMenuItem("Start with Windows") { Checked = IsStartup(), CheckOnClick = true };
        startup.CheckedChanged += (_, _) => SetStartup(startup.Checked);
        menu.Items.Add(startup);

        var morning = new ToolStripMenuItem($"Good-morning note ({settings.ReminderTime})") { Checked = settings.Reminder, CheckOnClick = true };
        morning.CheckedChanged += (_, _) => { settings.Reminder = morning.Checked; settings.Save(); };
        menu.Items.Add(morning);
        var times = new ToolStripMenuItem("Good-morning time");
        // Each click handler captures its own time, because the foreach variable is new on every
        // pass.
        foreach (var time in new[] { "06:00", "07:00", "08:00", "09:00", "10:00" })
        {
            // Picking a time also turns the note on.
            times.DropDownItems.Add(time, null, (_, _) => { settings.ReminderTime = time; settings.Reminder = true; settings.Save(); morning.Text = $"Good-morning note ({time})"; morning.Checked = true; });
        }
        menu.Items.Add(times);
        var full = new ToolStripMenuItem("Hide the bar during full-screen apps") { Checked = settings.HideBarInFullScreen, CheckOnClick = true };
        full.CheckedChanged += (_, _) => { settings.HideBarInFullScreen = full.Checked; settings.Save(); };
        menu.Items.Add(full);

        menu.Items.Add(new ToolStripSeparator());
        // Disabled when Updater.Enabled is false. SetAuto only sets Checked when it differs, so
        // this handler does not loop.
        autoItem = new ToolStripMenuItem("Update automatically") { Checked = settings.AutoUpdate, CheckOnClick = true, Enabled = Updater.Enabled };
        autoItem.CheckedChanged += (_, _) => SetAuto(autoItem.Checked);
        menu.Items.Add(autoItem);
        // installWanted is set first, so that when the forced check reaches Ready, ApplyWhenRight
        // installs at once instead of waiting.
        menu.Items.Add("Check for updates", null, async (_, _) => { installWanted = true; ShowPath("/me#app-updates"); await updater.Check(true); });
        // Its text is rewritten by the Changed handler in WireUpdater.
        versionItem = new ToolStripMenuItem($"Version {DesktopSettings.AppVersion}") { Enabled = false };
        menu.Items.Add(versionItem);
        menu.Items.Add(new ToolStripSeparator());
        // exiting must be set before Application.Exit so OnFormClosing does not cancel the close.
        menu.Items.Add("Exit", null, (_, _) => { exiting = true; tray.Visible = false; Application.Exit(); });
        tray.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Saves the choice and syncs the menu check. Showing clears PausedForFullScreen, but
    /// CheckFullScreen can hide the bar again within 2 seconds if a full-screen app is still in
    /// front.
    /// </summary>
    public void SetBar(bool on)
    {
        settings.Bar = on;
        settings.Save();
        if (barItem != null) barItem.Checked = on;
        if (on)
        {
            bar.PausedForFullScreen = false;
            bar.Show();
            bar.RefreshPage();
        }
        else bar.Hide();
    }

    /// <summary>A borderless game or video covering the screen: get the astrologer out of
    /// the way without losing that it was on. Our own window being in front is not a fault.</summary>
    private void CheckFullScreen()
    {
        if (!settings.Bar || !settings.HideBarInFullScreen) return;
        // The main window being in the foreground does not count as covered.
        var covered = Native.FullScreenAppActive(bar.Handle) && Native.GetForegroundWindow() != Handle;
        if (covered && bar.Visible)
        {
            bar.PausedForFullScreen = true;
            bar.Hide();
        }
        else if (!covered && bar.PausedForFullScreen)
        {
            bar.PausedForFullScreen = false;
            bar.Show();
        }
    }

    public void ShowMain()
    {
        // Clearing this lets SetVisibleCore actually show the window.
        startHidden = false;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Toggling TopMost lifts the window above the others without leaving it always on top.
        TopMost = true; TopMost = false;
        Native.SetForegroundWindow(Handle);
        Activate();
        BringToFront();
    }

    public async void ShowPath(string path)
    {
        if (bar.Visible) bar.SetOpen(false, true);
        ShowMain();
        // Before the browser starts, the window still opens, but the path is dropped.
        if (web.CoreWebView2 == null) return;
        // An absolute http or https address goes to the default browser rather than into the app.
        if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { OpenExternal(path); return; }
        // An in-app move, no reload, when the page is already on the site and neither
        // side is one of the pages that need a full load.
        var inPlace = !path.StartsWith("/panchang") && !path.StartsWith("/festival") && !path.StartsWith("/calendar") && !path.StartsWith("/download");
        var here = web.CoreWebView2.Source ?? "";
        // The && short-circuits, so new Uri only sees a Source that already starts with the site
        // URL, never an empty one.
        var onSite = here.StartsWith(settings.Url) && !new[] { "/panchang", "/festival", "/calendar", "/download" }.Any(p => new Uri(here).AbsolutePath.StartsWith(p));
        if (inPlace && onSite)
            await web.CoreWebView2.ExecuteScriptAsync("history.pushState(null,''," + JsonSerializer.Serialize(path) + ");dispatchEvent(new PopStateEvent('popstate'));scrollTo(0,0)");
        else web.CoreWebView2.Navigate(settings.Url + path);
    }

    public static void OpenExternal(string uri)
    {
        // UseShellExecute hands the address to the shell's default handler; failures are dropped
        // silently.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The X hides to the tray and shows the bar. Real shutdown is tray > Exit.
        if (!exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            SetBar(true);
            return;
        }
        // The hotkeys belong to this handle, so they are released before it goes away.
        Native.UnregisterHotKey(Handle, HotBar);
        Native.UnregisterHotKey(Handle, HotAsk);
        tray.Visible = false;
        base.OnFormClosing(e);
    }

    // --- Reminders -------------------------------------------------------------

    public void RefreshReminders()
    {
        // Marking reminders dirty first means that if the fetch cannot run yet (page not ready, or
        // no token), Tick or NavigationCompleted will try again.
        reminders.Dirty = true;
        _ = FetchReminders();
        bar.RefreshPage();
    }

    public void Snooze(Reminders.Item item, int minutes)
    {
        reminders.Snooze(item, minutes);
    }

    private async Task Tick()
    {
        // The morning note runs first. Reminders are fetched when dirty or when the last fetch is
        // more than 10 minutes old; for example, a fetch at 10:00 UTC is repeated on the first
        // tick after 10:10.
        await MaybeMorning();
        if (reminders.Dirty || DateTime.UtcNow - reminders.LastFetch > TimeSpan.FromMinutes(10)) await FetchReminders();
        foreach (var r in reminders.Due(settings)) Notify(r);
        // A downloaded update installs while the window is not on screen.
        if (updater.State == Updater.Phase.Ready && settings.AutoUpdate && !Visible) ApplyWhenRight();
    }

    /// <summary>
    /// One static client, with a 20-second timeout, shared by FetchReminders and MorningNote.
    /// </summary>
    private static readonly HttpClient remHttp = new(DesktopSettings.SiteHandler()) { Timeout = TimeSpan.FromSeconds(20) };

    private async Task FetchReminders()
    {
        if (!webReady || web.CoreWebView2 == null) return;
        try
        {
            // ExecuteScriptAsync returns JSON, so a token arrives as a quoted string and a missing
            // one as null, which Deserialize turns into null.
            var tokJson = await web.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('hmd.token') || sessionStorage.getItem('hmd.token')");
            var token = JsonSerializer.Deserialize<string>(tokJson);
            // Returning early here, or on a failed status, leaves Dirty true, so the next tick
            // tries again.
            if (string.IsNullOrEmpty(token)) return;
            // Asks for the next 26 hours of reminders.
            using var req = new HttpRequestMessage(HttpMethod.Get, settings.Url + "/api/reminders/upcoming?hours=26");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var res = await remHttp.SendAsync(req);
            if (!res.IsSuccessStatusCode) { DesktopSettings.Log($"reminders: {(int)res.StatusCode}"); return; }
            reminders.Set(await res.Content.ReadAsStringAsync());
            reminders.Dirty = false;
        }
        catch (Exception ex) { DesktopSettings.Log("reminders: " + ex.Message); }
    }

    private void Notify(Reminders.Item r)
    {
        // The bar shows the reminder when it is on and not paused; otherwise a tray balloon is
        // used.
        if (settings.Bar && !bar.PausedForFullScreen)
        {
            bar.ShowReminder(r);
            return;
        }
        balloonAction = null;
        lastBalloon = r;
        // An empty or blank body is replaced by the app name.
        tray.ShowBalloonTip(10000, r.Title, string.IsNullOrWhiteSpace(r.Body) ? "How's My Day" : r.Body, ToolTipIcon.None);
        // The balloon has no sound of the site's own, so the page rings the reminder's bell.
        if (webReady && r.Sound != "none")
            try { web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "ring", to = r.Sound ?? "chime" })); }
            catch { }
    }

    private async Task MaybeMorning()
    {
        // Uses local dates and times. With ReminderTime "07:00", a tick at 06:59 returns, a tick
        // between 07:00 and 11:00 shows the note, and a later tick only marks the day as done.
        if (!settings.Reminder) return;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (settings.LastReminderDate == today) return;
        // A time that does not parse means the note never shows.
        if (!TimeSpan.TryParse(settings.ReminderTime, out var at) || DateTime.Now.TimeOfDay < at) return;
        if (DateTime.Now.TimeOfDay > at + TimeSpan.FromHours(4))   // too late, it would look silly
        {
            settings.LastReminderDate = today;
            settings.Save();
            return;
        }
        // The day is saved before the await, so a tick that runs while MorningNote is still
        // waiting does not show the note a second time.
        settings.LastReminderDate = today;
        settings.Save();
        await MorningNote();
    }

    /// <summary>Shows today's score and headline for the chosen profile as a tray balloon,
    /// or a plain note when nobody is signed in.</summary>
    private async Task MorningNote()
    {
        // These defaults are what gets shown when nobody is signed in or any step below fails.
        string title = "How's My Day", body = "Your day is ready - open to see your score and best times.";
        try
        {
            if (web.CoreWebView2 != null)
            {
                // Reads the token, profile id and language in one call. Unlike FetchReminders, the
                // token is read only from localStorage.
                var tokJson = await web.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify({ t: localStorage.getItem('hmd.token') || '', p: localStorage.getItem('hmd.profile') || '', hi: localStorage.getItem('hmd.lang') === 'hi' })");
                // JSON.stringify returns a string, which ExecuteScriptAsync wraps as JSON again,
                // so the result is unwrapped once and then parsed.
                using var st = JsonDocument.Parse(JsonSerializer.Deserialize<string>(tokJson) ?? "{}");
                var token = st.RootElement.GetProperty("t").GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    // Throws on a non-success status; the outer catch then keeps the defaults.
                    async Task<JsonDocument> Get(string path)
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, settings.Url + "/api" + path);
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        using var res = await remHttp.SendAsync(req);
                        res.EnsureSuccessStatusCode();
                        return JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                    }
                    using var profiles = await Get("/profiles");
                    var list = profiles.RootElement.EnumerateArray().ToList();
                    if (list.Count > 0)
                    {
                        var want = st.RootElement.GetProperty("p").GetString();
                        // A JsonElement that was not found is default, with ValueKind Undefined.
                        // The stored profile id is tried first, then the one marked isPrimary,
                        // then the first in the list.
                        var p = list.FirstOrDefault(x => x.GetProperty("id").GetString() == want);
                        if (p.ValueKind == JsonValueKind.Undefined) p = list.FirstOrDefault(x => x.TryGetProperty("isPrimary", out var ip) && ip.GetBoolean());
                        if (p.ValueKind == JsonValueKind.Undefined) p = list[0];
                        using var t = await Get($"/profiles/{p.GetProperty("id").GetString()}/today");
                        var report = t.RootElement.GetProperty("report");
                        bool hi = st.RootElement.GetProperty("hi").GetBoolean();
                        // Keeps only the first word of the profile name.
                        var nm = p.GetProperty("name").GetString()?.Split(' ')[0] ?? "";
                        int sc = report.GetProperty("score").GetInt32();
                        // Shows the score out of ten, using the Hindi form when hmd.lang is 'hi'.
                        title = hi ? $"{nm}, आज का दिन {sc}/10" : $"{nm}, today is {sc}/10";
                        body = report.GetProperty(hi ? "headlineHi" : "headline").GetString() ?? body;
                    }
                }
            }
        }
        catch { }
        lastBalloon = null;   // a click on this should open the site, not a saved reminder
        // With both fields cleared, a click on this balloon falls through to ShowMain.
        balloonAction = null;
        tray.ShowBalloonTip(8000, title, body, ToolTipIcon.None);
    }

    // --- Updates -------------------------------------------------------------

    /// <summary>Hooks the updater's events to the tray menu, the balloons and the page's
    /// update panel, then starts it.</summary>
    private void WireUpdater()
    {
        // The handler is marshalled through BeginInvokeSafe. A download in progress makes the
        // label read, for example, "Version 2.1.0 - downloading update 40%".
        updater.Changed += () => BeginInvokeSafe(() =>
        {
            if (versionItem != null)
                versionItem.Text = "Version " + DesktopSettings.AppVersion.Split('+')[0]
                    + (updater.State switch { Updater.Phase.Downloading => $" - downloading update {updater.Progress}%", Updater.Phase.Ready => " - " + updater.Found?.label + " ready", Updater.Phase.Available => " - " + updater.Found?.label + " available", _ => "" });
            PostUpdate();
        });
        updater.ReadyToApply += () => BeginInvokeSafe(ApplyWhenRight);
        // A click on the offer sets installWanted and forces a check, so the update installs as
        // soon as it is ready.
        updater.Offer += l => BeginInvokeSafe(() => Balloon(10000, "A new How's My Day is available",
            "Version " + l.label + (string.IsNullOrWhiteSpace(l.notes) ? "" : ": " + l.notes) + ". Click to update now.",
            () => { installWanted = true; _ = updater.Check(true); }));
        // Started after every handler is attached, so no early event goes unhandled.
        updater.Start();
    }

    /// <summary>Installs a ready update: at once when it was asked for; otherwise, with
    /// automatic updates on, straight away while the window is hidden, or after saying
    /// once that it is ready.</summary>
    private void ApplyWhenRight()
    {
        // Does nothing during shutdown or when no update is ready.
        if (exiting || updater.State != Updater.Phase.Ready) return;
        if (installWanted) { installWanted = false; updater.Apply(Visible); return; }
        if (!settings.AutoUpdate) return;
        if (!Visible) { updater.Apply(false); return; }
        // readyTold limits this balloon to once per run; after that the install waits until the
        // window is hidden, through Tick.
        if (!readyTold)
        {
            readyTold = true;
            Balloon(10000, "Update ready", "Version " + updater.Found?.label + " installs by itself when you close this window. Click to restart now.",
                () => updater.Apply(true));
        }
    }

    /// <summary>
    /// Called from both the menu and the page's update panel. Checked is only set when it differs,
    /// because setting it raises CheckedChanged, which would call back here.
    /// </summary>
    private void SetAuto(bool on)
    {
        settings.AutoUpdate = on;
        settings.Save();
        if (autoItem != null && autoItem.Checked != on) autoItem.Checked = on;
        PostUpdate();
        if (on) _ = updater.Check(false);
    }

    private async void UpdateMessage(JsonElement m)
    {
        // A message without "a" is treated as "state" and only gets a fresh snapshot.
        var action = m.TryGetProperty("a", out var av) ? av.GetString() : "state";
        if (action == "check")
        {
            await updater.Check(false);
            // Returns without posting while the check is still in progress.
            if (updater.State is Updater.Phase.Checking or Updater.Phase.Downloading) return;
            PostUpdate();
            return;
        }
        if (action == "install")
        {
            installWanted = true;
            if (updater.State == Updater.Phase.Ready) ApplyWhenRight();
            else await updater.Check(true);     // it may not have looked yet
            return;
        }
        // Only a JSON true turns automatic updates on; anything else, or a missing "on", turns
        // them off.
        if (action == "auto") { SetAuto(m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True); return; }
        // Stores the version of the update that was found, or null when none was found.
        if (action == "skip") { settings.SkippedVersion = updater.Found?.version; settings.Save(); PostUpdate(); return; }
        PostUpdate();
    }

    private void PostUpdate()
    {
        // Nothing is sent before the site has loaded or while the offline page shows.
        if (!webReady) return;
        try { web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(updater.Snapshot())); }
        catch { }
    }

    private void Balloon(int ms, string title, string body, Action onClick)
    {
        // Both fields are set together, so a click runs onClick, as the constructor's handler
        // checks balloonAction first.
        lastBalloon = null;   // a click should do the action, not open a remembered reminder
        balloonAction = onClick;
        tray.ShowBalloonTip(ms, title, body, ToolTipIcon.None);
    }
    /// <summary>
    /// With a handle, the action is queued onto the UI thread; without one it runs inline. Any
    /// exception is swallowed.
    /// </summary>
    private void BeginInvokeSafe(Action a) { try { if (IsHandleCreated) BeginInvoke(a); else a(); } catch { } }

    // --- Startup and icon -------------------------------------------------------

    private static bool IsStartup()
    {
        // The per-user Run key; the presence of a value named HowsMyDay is what counts as on.
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        return k?.GetValue("HowsMyDay") != null;
    }

    private static void SetStartup(bool on)
    {
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (k == null) return;
        // The executable path is quoted so spaces survive, and it is followed by the --tray
        // argument.
        if (on) k.SetValue("HowsMyDay", $"\"{Application.ExecutablePath}\" --tray");
        else k.DeleteValue("HowsMyDay", false);
    }

    private static Icon AppIcon()
    {
        // Uses the icon embedded in the executable, falling back to the generic application icon.
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }
}
