/*
 * Defines the stored reminder row and the rules that time it. Trigger times one-off reminders, and
 * NextDaily finds the next local occurrence of a wall-clock time whose trigger is still ahead,
 * handling daylight-saving gaps and overlaps.
 */
namespace MineLin.Core;

public sealed record WatchReminder(string Id, string AccountIdentity, string EntryKey, string Title,
    string Channel, DateTimeOffset Start, DateTimeOffset Trigger, bool Daily, int LeadMinutes, int Hour, int Minute);

public static class ReminderPolicy
{
    public static DateTimeOffset Trigger(DateTimeOffset start, int lead, DateTimeOffset now)
    {
        if (start <= now) throw new SourceException("Program już się rozpoczął. Wybierz późniejszą godzinę.", SourceError.Other);
        if (lead is < 0 or > 60) throw new ArgumentOutOfRangeException(nameof(lead));
        var trigger = start - TimeSpan.FromMinutes(lead);
        // A lead that has already passed fires one second from now; for example, start 20:00, lead
        // 30 and now 19:45 give 19:45:01.
        return trigger <= now ? now.AddSeconds(1) : trigger;
    }

    public static (DateTimeOffset Start, DateTimeOffset Trigger) NextDaily(int hour, int minute, int lead, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        if (hour is < 0 or > 23 || minute is < 0 or > 59 || lead is < 0 or > 60) throw new ArgumentOutOfRangeException(nameof(hour));
        zone ??= TimeZoneInfo.Local;
        var day = TimeZoneInfo.ConvertTime(now, zone).Date;
        for (var i = 0; i < 370; i++)
        {
            var wall = DateTime.SpecifyKind(day.AddHours(hour).AddMinutes(minute), DateTimeKind.Unspecified);
            // A time inside a spring-forward gap moves ahead by the gap length, so 02:30 becomes
            // 03:30 on a one-hour jump.
            if (zone.IsInvalidTime(wall)) wall += zone.GetUtcOffset(wall.AddHours(3)) - zone.GetUtcOffset(wall.AddHours(-3));
            // In an ambiguous hour, the larger offset is used, which picks the earlier instant.
            var offset = zone.IsAmbiguousTime(wall) ? zone.GetAmbiguousTimeOffsets(wall).Max() : zone.GetUtcOffset(wall);
            var start = new DateTimeOffset(wall, offset); var trigger = start.AddMinutes(-lead);
            if (trigger > now) return (start, trigger);
            day = day.AddDays(1);
        }
        throw new SourceException("Nie można obliczyć godziny przypomnienia.", SourceError.Other);
    }
}
