/*
 * Tests ReminderStore and ReminderPolicy in a temporary folder per test instance, which is deleted
 * on dispose. They cover one-off reminders firing their lead minutes before the programme,
 * reloading from the same folder, rejected input and late drops, daily reminders rolling forward a
 * day, and daylight-saving times in the Warsaw zone.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public sealed class ReminderTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-reminders-").FullName;
    static readonly Entry Channel = new("9", "TVN", Section.Live, "PL");
    /// <summary>
    /// Shared by every test so that the expected triggers and starts come from the same instant the
    /// store is given.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.Now;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// A 30-minute programme starting the given number of minutes from Now; a negative value gives
    /// one already running.
    /// </summary>
    static Programme At(double minutes) => new("Wiadomości", "", Now.AddMinutes(minutes), Now.AddMinutes(minutes + 30));

    [Fact]
    public void OneOffReminderFiresOnceBeforeTheProgramme()
    {
        var store = new ReminderStore(directory);
        var row = store.Add("konto", Channel, At(30), 5, false, Now);
        // Adding the same programme again replaces the reminder.
        store.Add("konto", Channel, At(30), 5, false, Now);
        // A start at Now+30 with a 5-minute lead gives a trigger at Now+25, and the replacement
        // leaves a single row.
        Assert.Equal((Now.AddMinutes(25), 1), (row.Trigger, store.Rows.Count));
        Assert.Empty(store.TakeDue(Now.AddMinutes(24)));
        var reopened = new ReminderStore(directory);
        // A fresh store over the same folder still finds the row, and taking a one-off reminder
        // removes it.
        Assert.Equal(row.Id, Assert.Single(reopened.TakeDue(row.Trigger)).Id);
        Assert.Empty(reopened.Rows);
    }

    [Fact]
    public void OneOffRulesAndLimits()
    {
        var store = new ReminderStore(directory);
        // A programme that began a minute ago cannot get a one-off reminder.
        Assert.Throws<SourceException>(() => store.Add("konto", Channel, At(-1), 5, false, Now));
        // A lead reaching into the past fires a second from now.
        Assert.Equal(Now.AddSeconds(1), store.Add("konto", Channel, At(2), 5, false, Now).Trigger);
        Assert.Throws<ArgumentOutOfRangeException>(() => ReminderPolicy.Trigger(Now.AddHours(2), 61, Now));
        // A reminder found more than an hour after its programme started is dropped unseen.
        Assert.Empty(store.TakeDue(Now.AddHours(2)));
        Assert.Empty(store.Rows);
    }

    [Fact]
    public void DailyReminderMovesToTheNextDayAfterFiring()
    {
        var store = new ReminderStore(directory);
        var row = store.Add("konto", Channel, At(-120), 0, true, Now);
        var local = Now.AddMinutes(-120).ToLocalTime();
        Assert.Equal((true, local.Hour, local.Minute), (row.Daily, row.Start.Hour, row.Start.Minute));
        // A start two hours ago moves to its next daily time.
        Assert.True(row.Start > Now);
        Assert.Single(store.TakeDue(row.Trigger));
        // After firing, the daily row stays, one day later.
        Assert.Equal(row.Start.AddDays(1), Assert.Single(store.Rows).Start);
    }

    [Fact]
    public void DailyTimesFollowDaylightSavingChanges()
    {
        var warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
        // 02:30 does not exist on the spring change and is moved past the gap.
        Assert.Equal(DateTimeOffset.Parse("2025-03-30T03:30+02:00"),
            ReminderPolicy.NextDaily(2, 30, 0, DateTimeOffset.Parse("2025-03-29T12:00+01:00"), warsaw).Start);
        // 02:30 happens twice in autumn; the earlier one is taken.
        Assert.Equal(TimeSpan.FromHours(2), ReminderPolicy.NextDaily(2, 30, 10, DateTimeOffset.Parse("2025-10-25T12:00+02:00"), warsaw).Start.Offset);
        // Hour 24 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => ReminderPolicy.NextDaily(24, 0, 0, Now));
    }
}
