using System.Text.Json;
using HowsMyDay.Desktop;

namespace HowsMyDay.Tests;

public class SettingsAndRemindersTests
{
    [Fact]
    public void WhatOneRunSavesTheNextLoads_AndAMissingOrBrokenFileGivesTheDefaults()
    {
        File.Delete(DesktopSettings.FilePath);
        Assert.Equal("https://howsmyday.app", DesktopSettings.Load().Url);
        var s = DesktopSettings.Load();
        s.Url = "http://127.0.0.1:9";
        s.Bar = false;
        s.ReminderTime = "09:00";
        s.SkippedVersion = "2026.9.0.0";
        s.Save();
        var next = DesktopSettings.Load();
        Assert.Equal(("http://127.0.0.1:9", false, "09:00", "2026.9.0.0"), (next.Url, next.Bar, next.ReminderTime, next.SkippedVersion));

        File.WriteAllText(DesktopSettings.FilePath, "{ not json");
        var broken = DesktopSettings.Load();
        Assert.Equal(("https://howsmyday.app", true, true, "07:00"), (broken.Url, broken.Bar, broken.AutoUpdate, broken.ReminderTime));

        DesktopSettings.Log("a line for the log");
        Assert.Contains("a line for the log", File.ReadAllText(Path.Combine(DesktopSettings.Dir, "log.txt")));
    }

    private static string List(params (string Id, DateTimeOffset At)[] items) =>
        JsonSerializer.Serialize(items.Select(i => new { id = i.Id, title = "T" + i.Id, at = i.At }));

    [Fact]
    public void AReminderIsDueOnceItsTimeHasCome_OnlyOnceAcrossRefetchesAndRestarts()
    {
        var now = DateTimeOffset.Now;
        var settings = new DesktopSettings();
        settings.Notified["gone@2000"] = now.AddDays(-2);
        var list = List(("a", now.AddMinutes(-1)), ("b", now.AddHours(1)));
        var r = new Reminders();
        r.Set(list);
        Assert.Equal(new[] { "a" }, r.Due(settings).Select(i => i.Id));
        Assert.False(settings.Notified.ContainsKey("gone@2000"));   // over a day old
        r.Set(list);
        Assert.Empty(r.Due(settings));

        var restarted = new Reminders();
        restarted.Set(list);
        Assert.Empty(restarted.Due(DesktopSettings.Load()));
    }

    [Fact]
    public void ASnoozedReminderComesBackAfterItsMinutes_AlsoAcrossARefetch()
    {
        var settings = new DesktopSettings();
        var list = List(("a", DateTimeOffset.Now.AddMinutes(-1)));
        var r = new Reminders();
        r.Set(list);
        var item = r.Due(settings).Single();
        r.Snooze(item, 10);
        r.Set(list);
        Assert.Empty(r.Due(settings));
        r.Snooze(item, 0);
        Assert.Equal("Ta", r.Due(settings).Single().Title);
    }
}
