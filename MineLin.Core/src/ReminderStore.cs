/*
 * Keeps watch reminders in memory and persists them as JSON in reminders.json under the given
 * directory. The constructor loads and validates the saved rows. Add, Remove, TakeDue and
 * TimeZoneChanged each replace the row list and then call Save. Save writes a temp file, moves it
 * over the real file and raises Changed. If the write fails, Save restores the last saved list and
 * throws a SourceException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MineLin.Core;

public sealed class ReminderStore
{
    private readonly string path;
    private IReadOnlyList<WatchReminder> rows = Array.Empty<WatchReminder>();
    /// <summary>
    /// Holds the last list known to be on disk, which Save restores into rows when a write fails.
    /// </summary>
    private IReadOnlyList<WatchReminder> committed = Array.Empty<WatchReminder>();
    public IReadOnlyList<WatchReminder> Rows => rows.OrderBy(x => x.Trigger).ToArray();
    public event Action? Changed;

    public ReminderStore(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "reminders.json");
        // Rows with an out-of-range lead, hour or minute are dropped and at most 500 are kept. An
        // unreadable or malformed file leaves the list empty.
        try { if (File.Exists(path)) rows = (JsonSerializer.Deserialize<WatchReminder[]>(File.ReadAllText(path)) ?? Array.Empty<WatchReminder>())
            .Where(x => x.LeadMinutes is >= 0 and <= 60 && x.Hour is >= 0 and <= 23 && x.Minute is >= 0 and <= 59).Take(500).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        committed = rows;
    }

    public WatchReminder Add(string identity, Entry channel, Programme programme, int lead, bool daily, DateTimeOffset now)
    {
        var local = programme.Start.ToLocalTime();
        (DateTimeOffset start, DateTimeOffset trigger) = daily && programme.Start <= now
            ? ReminderPolicy.NextDaily(local.Hour, local.Minute, lead, now)
            : (programme.Start, ReminderPolicy.Trigger(programme.Start, lead, now));
        // Daily reminders are keyed by title and local time, and one-off reminders by start time.
        // Adding the same reminder again therefore replaces its row instead of duplicating it.
        var key = identity + "|" + channel.Key + "|" + (daily ? programme.Title + "|daily|" + local.Hour + ":" + local.Minute : programme.Start.ToUnixTimeSeconds().ToString());
        var row = new WatchReminder(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))), identity, channel.Key,
            programme.Title, channel.Title, start, trigger, daily, lead, local.Hour, local.Minute);
        // The 500 limit only blocks new ids, so replacing an existing row still works.
        if (rows.Count >= 500 && rows.All(x => x.Id != row.Id)) throw new SourceException("Lista przypomnień jest pełna.", SourceError.Other);
        rows = rows.Where(x => x.Id != row.Id).Append(row).ToArray(); Save(); return row;
    }

    public void Remove(string id) { rows = rows.Where(x => x.Id != id).ToArray(); Save(); }

    public IReadOnlyList<WatchReminder> TakeDue(DateTimeOffset now)
    {
        var due = rows.Where(x => x.Trigger <= now).ToArray();
        if (due.Length == 0) return Array.Empty<WatchReminder>();
        foreach (var row in due)
        {
            rows = rows.Where(x => x.Id != row.Id).ToArray();
            if (row.Daily)
            {
                // A daily row is rescheduled from the later of now and its start. For example, a
                // 20:00 row with a 10-minute lead taken at 19:50 moves to the next day's 20:00.
                var (start, trigger) = ReminderPolicy.NextDaily(row.Hour, row.Minute, row.LeadMinutes, now > row.Start ? now : row.Start);
                rows = rows.Append(row with { Start = start, Trigger = trigger }).ToArray();
            }
        }
        // Reminders whose programme started more than an hour ago are removed but not returned.
        Save(); return due.Where(x => x.Start >= now.AddHours(-1)).ToArray();
    }

    public void TimeZoneChanged(DateTimeOffset now)
    {
        rows = rows.Select(row =>
        {
            if (!row.Daily) return row;
            var (start, trigger) = ReminderPolicy.NextDaily(row.Hour, row.Minute, row.LeadMinutes, now);
            return row with { Start = start, Trigger = trigger };
        }).ToArray();
        Save();
    }

    private void Save()
    {
        try { File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(rows)); File.Move(path + ".tmp", path, true); committed = rows; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            rows = committed;
            throw new SourceException("Nie można zapisać przypomnienia. Sprawdź uprawnienia do folderu danych.", SourceError.Other);
        }
        Changed?.Invoke();
    }
}
