using HowsMyDay.Desktop;
using Microsoft.Win32;
using static HowsMyDay.Tests.Ui;

namespace HowsMyDay.Tests;

public class MainWindowTests
{
    [Fact]
    public void StartsHiddenInTheTrayOnTheStartPage_AndTheFirstRunSaysItIsInstalled() => Run(async () =>
    {
        using var site = new Site();
        new DesktopSettings { Url = site.Url, Bar = false, Reminder = false }.Save();
        var f = new MainForm(startHidden: true, firstRun: true);
        f.Show();
        await Until(() => Field<bool>(f, "webReady"), "the /start page");
        Assert.Equal(site.Url + "/start", Web(f).Source);
        Assert.False(f.Visible);
        Assert.True(Field<NotifyIcon>(f, "tray").Visible);
        await Until(() => Balloon()?.StartsWith("How's My Day is installed") == true, "the installed balloon");
        Shut(f);
    });

    [Fact]
    public void ThePagesWindowButtonsAndColour() => Run(async () =>
    {
        using var site = new Site();
        var f = await Open(site.Url);
        var web = Web(f);
        f.Size = new Size(900, 700);
        Assert.NotNull(f.Region);   // rounded while not maximised
        // Mono reads every window state back as Normal but the minimised one, so the maximised
        // window is known by its bounds.
        web.PostFromPage("{\"t\":\"win\",\"a\":\"max\"}");
        await Until(() => f.Bounds == Screen.FromControl(f).WorkingArea, "maximised to the working area");
        web.PostFromPage("{\"t\":\"win\",\"a\":\"min\"}");
        await Until(() => f.WindowState == FormWindowState.Minimized, "minimised");
        f.ShowMain();
        await Until(() => f.WindowState == FormWindowState.Normal, "shown again");

        web.PostFromPage("{\"t\":\"bg\",\"c\":\"rgb(250, 240, 230)\"}");
        Assert.Equal(Color.FromArgb(250, 240, 230), f.BackColor);

        web.PostFromPage("{\"t\":\"win\",\"a\":\"close\"}");   // to the tray, with the bar
        Assert.False(f.Visible);
        Assert.False(f.IsDisposed);
        Assert.True(Field<Form>(f, "bar").Visible);
        Assert.True(DesktopSettings.Load().Bar);
        Shut(f);
    });

    [Fact]
    public void TrayNavigationMovesInPlaceOrLoadsFully_AndKeepsOutsideLinksOut() => Run(async () =>
    {
        using var site = new Site();
        var f = await Open(site.Url);
        var web = Web(f);
        Click(f, "Calendar");   // the site is loaded: the page moves itself, nothing is fetched
        await Task.Delay(300);
        Assert.False(site.Asked("/month"));
        Assert.Equal(site.Url + "/start", web.Source);

        f.ShowPath("/panchang");   // a page that needs a full load
        await Until(() => web.Title == "page /panchang", "/panchang");
        f.ShowPath("/reminders");   // and from there, in place is not enough
        await Until(() => web.Title == "page /reminders", "/reminders");

        f.ShowPath("http://example.invalid/x");
        web.RequestNewWindow("http://example.invalid/y");
        await Task.Delay(300);
        Assert.Equal(site.Url + "/reminders", web.Source);
        Shut(f);
    });

    [Fact]
    public void AnUnreachableSiteShowsTheOfflinePage_AndRetryGoesBackToStart() => Run(async () =>
    {
        var port = FreePort();
        var f = await Open("http://127.0.0.1:" + port, wait: false);
        await Until(() => Web(f)?.Title.Contains("offline") == true, "the offline page", 30);
        Web(f).PostFromPage("{\"t\":\"retry\"}");   // still nothing there: it stays
        await Task.Delay(500);
        Assert.Contains("offline", Web(f).Title);

        using var site = new Site(port);
        Web(f).PostFromPage("{\"t\":\"retry\"}");
        await Until(() => Web(f).Title == "page /start", "back on /start");
        Assert.True(Field<bool>(f, "webReady"));
        Shut(f);
    });

    [Fact]
    public void TheGoodMorningNoteTellsTheChosenProfilesDay_OrThePlainNoteWhenSignedOut() => Run(async () =>
    {
        using var site = new Site
        {
            Api = r => !r.Url.AbsolutePath.StartsWith("/api/") ? null : !Site.SignedIn(r) ? (401, "") : r.Url.AbsolutePath switch
            {
                "/api/profiles" => (200, "[{\"id\":\"p1\",\"name\":\"Asha Rao\",\"isPrimary\":true},{\"id\":\"p2\",\"name\":\"Ravi Rao\"}]"),
                "/api/profiles/p2/today" => (200, "{\"report\":{\"score\":6,\"headline\":\"Steady work pays off.\",\"headlineHi\":\"-\"}}"),
                _ => (404, ""),
            },
        };
        var f = await Open(site.Url);
        await Web(f).ExecuteScriptAsync("localStorage.setItem('hmd.token', 'tok'); localStorage.setItem('hmd.profile', 'p2')");
        Click(f, "How's my day?");
        await Until(() => Balloon() == "Ravi, today is 6/10|Steady work pays off.", "the chosen profile's note");

        await Web(f).ExecuteScriptAsync("localStorage.removeItem('hmd.token')");
        Click(f, "How's my day?");
        await Until(() => Balloon()?.StartsWith("How's My Day|Your day is ready") == true, "the plain note");
        Shut(f);
    });

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue() => Run(async () =>
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Registry.CurrentUser.CreateSubKey(run)!.Dispose();   // as Windows has it
        using var site = new Site();
        var f = await Open(site.Url);
        Click(f, "Start with Windows");
        using (var k = Registry.CurrentUser.OpenSubKey(run))
            Assert.Equal($"\"{Application.ExecutablePath}\" --tray", k!.GetValue("HowsMyDay"));
        Click(f, "Start with Windows");
        using (var k = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(k!.GetValue("HowsMyDay"));
        Shut(f);
    });
}
