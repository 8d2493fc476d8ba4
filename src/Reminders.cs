using System.Text.Json;

namespace HowsMyDay.Desktop;

/// <summary>The signed-in user's upcoming reminders, as the site lists them, and which of them
/// are due.</summary>
internal sealed class Reminders
{
    public sealed class Item
    {
        public string? Id { get; set; }
        public string Title { get; set; } = "";
        public string? Body { get; set; }
        public DateTimeOffset At { get; set; }
        /// <summary>A site path or an absolute address.</summary>
        public string? Link { get; set; }
        /// <summary>"none", a bell's name, or null for the chime.</summary>
        public string? Sound { get; set; }
        public DateTimeOffset? SnoozedUntil { get; set; }
        internal DateTimeOffset When => SnoozedUntil ?? At;
    }

    private List<Item> items = new();

    /// <summary>Set when the list must be fetched again; true at start.</summary>
    public bool Dirty { get; set; } = true;
    public DateTime LastFetch { get; private set; }

    /// <summary>Takes the site's list (GET /api/reminders/upcoming); the snoozes of reminders
    /// still in it stay.</summary>
    public void Set(string json)
    {
        var list = JsonSerializer.Deserialize<List<Item>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
        foreach (var it in list) it.SnoozedUntil = items.FirstOrDefault(o => o.Id == it.Id)?.SnoozedUntil;
        items = list;
        LastFetch = DateTime.UtcNow;
    }

    /// <summary>The reminders whose time, or snoozed time, has come and that were not shown yet.
    /// What is returned counts as shown, in the settings, so that neither a refetch nor a restart
    /// shows it again; keys over a day old are dropped.</summary>
    public List<Item> Due(DesktopSettings settings)
    {
        var now = DateTimeOffset.Now;
        var due = items.Where(i => i.When <= now && !settings.Notified.ContainsKey(Key(i))).ToList();
        var old = settings.Notified.Where(n => n.Value < now.AddDays(-1)).Select(n => n.Key).ToList();
        if (due.Count == 0 && old.Count == 0) return due;
        foreach (var k in old) settings.Notified.Remove(k);
        foreach (var i in due) settings.Notified[Key(i)] = i.When;
        settings.Save();
        return due;
    }

    public void Snooze(Item item, int minutes)
    {
        foreach (var it in items.Where(o => o.Id == item.Id)) it.SnoozedUntil = DateTimeOffset.Now.AddMinutes(minutes);
    }

    private static string Key(Item i) => i.Id + "@" + i.When.ToUniversalTime().ToString("O");
}
