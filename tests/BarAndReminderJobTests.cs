using HowsMyDay.Desktop;
using static HowsMyDay.Tests.Ui;

namespace HowsMyDay.Tests;

public class BarAndReminderJobTests
{
    [Fact]
    public void TheTraysBarItemShowsTheBarOnItsPage_AndRemembersIt() => Run(async () =>
    {
        using var site = new Site();
        var f = await Open(site.Url);
        var bar = Field<BarForm>(f, "bar");
        Click(f, "Astrologer bar");
        Assert.True(bar.Visible);
        Assert.True(DesktopSettings.Load().Bar);
        await Until(() => Web(bar)?.Title == "page /bar", "the bar page");
        Assert.Equal(Screen.PrimaryScreen.WorkingArea.Top, bar.Top);
        Click(f, "Astrologer bar");
        Assert.False(bar.Visible);
        Assert.False(DesktopSettings.Load().Bar);

        Web(f).PostFromPage("{\"t\":\"win\",\"a\":\"mini\"}");
        Assert.False(f.Visible);
        Assert.True(bar.Visible);
        Shut(f);
    });

    [Fact]
    public void AskAQuestionOpensTheBarAndAsksItsPage() => Run(async () =>
    {
        using var site = new Site();
        var f = await Open(site.Url, bar: true);
        var bar = Field<BarForm>(f, "bar");
        await Until(() => Web(bar)?.Title == "page /bar", "the bar page");
        var folded = bar.Height;
        Click(f, "Ask a question");
        Assert.True(bar.Height > folded);
        Assert.Equal("{\"type\":\"ask\"}", Web(bar).Posted.Last());
        f.ShowPath("/month");   // something else is wanted: the bar folds, and its page is told
        Assert.Equal(folded, bar.Height);
        Assert.Equal("{\"type\":\"open\",\"on\":false}", Web(bar).Posted.Last());
        Shut(f);
    });

    private static string Upcoming(params string[] ids) => "[" + string.Join(",", ids.Select(id =>
        $"{{\"id\":\"{id}\",\"title\":\"Reminder {id}\",\"body\":\"\",\"at\":\"{DateTimeOffset.Now.AddMinutes(-1):O}\",\"link\":\"/reminders\",\"sound\":\"bell\"}}")) + "]";

    [Fact]
    public void ADueReminderReachesTheBarWhileItIsOn_ElseABalloonThatRings_AndASnoozeBringsItBack() => Run(async () =>
    {
        var ids = new[] { "r1" };
        using var site = new Site
        {
            Api = r => r.Url.AbsolutePath != "/api/reminders/upcoming" ? null : Site.SignedIn(r) ? (200, Upcoming(ids)) : (401, ""),
        };
        var f = await Open(site.Url, bar: true);
        var bar = Field<BarForm>(f, "bar");
        await Until(() => Web(bar)?.Title == "page /bar", "the bar page");
        await Web(f).ExecuteScriptAsync("localStorage.setItem('hmd.token', 'tok')");
        Web(f).PostFromPage("{\"t\":\"reminders-changed\"}");
        await Call(f, "Tick");
        Assert.Contains("\"type\":\"reminder\",\"id\":\"r1\",\"title\":\"Reminder r1\"", Web(bar).Posted.Last());

        Web(bar).PostFromPage("{\"t\":\"snooze\",\"minutes\":0}");
        Web(bar).Posted.Clear();
        await Call(f, "Tick");
        Assert.Contains("\"id\":\"r1\"", Web(bar).Posted.Last());

        f.SetBar(false);
        ids = new[] { "r1", "r2" };
        Web(f).PostFromPage("{\"t\":\"reminders-changed\"}");
        await Call(f, "Tick");
        Assert.Equal("Reminder r2|How's My Day", Balloon());
        Assert.Equal("{\"type\":\"ring\",\"to\":\"bell\"}", Web(f).Posted.Last());
        Shut(f);
    });
}
