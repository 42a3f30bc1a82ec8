/*
 * Tests AppPreferences, a settings store kept in settings.json inside the folder given to its
 * constructor. Each test gets a fresh temporary folder that Dispose deletes, so two instances
 * built on the same folder share one file and act as a restart. The tests cover change events and
 * persistence, selective import with an export round trip, rejected import text, and loading a
 * file with a retired key or damaged content.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public sealed class PreferencesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own folder and never
    /// sees another test's settings.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("minelin-settings-").FullName;
    string SettingsFile => Path.Combine(directory, "settings.json");

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void StoredValuesAreAnnouncedAndSurviveARestart()
    {
        var preferences = new AppPreferences(directory);
        string? changed = null;
        preferences.Changed += key => changed = key;
        preferences.Put("theme", "light");
        // A second instance on the same folder reads "light", so Put has written the file before
        // returning, and Changed reported the stored key.
        Assert.Equal(("theme", "light"), (changed, new AppPreferences(directory).String("theme")));
    }

    [Fact]
    public void ImportTakesOnlyKnownKeysOfTheRightKindAndChoice()
    {
        var preferences = new AppPreferences(directory);
        preferences.Put("resume", false);
        string? changed = null;
        preferences.Changed += key => changed = key;
        preferences.Import("""{"theme":"system","accent":"pink","clock":"yes","subtitles":true,"unknown":1}""");
        // Only theme and subtitles are taken: "pink" is refused so accent keeps "lime", "yes" is
        // not a bool so clock keeps true, resume keeps the false set earlier, and the whole import
        // raises one Changed event with "*".
        Assert.Equal(("*", "system", "lime", true, false, true), (changed, preferences.String("theme"), preferences.String("accent"),
            preferences.Bool("clock"), preferences.Bool("resume"), preferences.Bool("subtitles")));
        Assert.DoesNotContain("unknown", preferences.Export());
        var copy = new AppPreferences(Path.Combine(directory, "copy"));
        // Export's text is valid Import input for a store in another folder.
        copy.Import(preferences.Export());
        Assert.Equal(("system", true), (copy.String("theme"), copy.Bool("subtitles")));
    }

    [Fact]
    public void ImportRejectsOversizedOrMalformedTextAndChangesNothing()
    {
        var preferences = new AppPreferences(directory);
        // The 65,536 spaces push the text past the accepted size; the next call omits the closing
        // brace.
        Assert.Throws<SourceException>(() => preferences.Import("{\"theme\":\"light\"" + new string(' ', 65_536) + "}"));
        Assert.Throws<SourceException>(() => preferences.Import("{\"theme\":\"light\""));
        // Both failed imports leave theme at "dark", the value a store with nothing stored
        // reports.
        Assert.Equal("dark", preferences.String("theme"));
    }

    [Fact]
    public void LoadingDropsRetiredKeysAndSurvivesDamage()
    {
        File.WriteAllText(SettingsFile, """{"quality":"hd","theme":"light","clock":5}""");
        var preferences = new AppPreferences(directory);
        // The number 5 is not a bool, so clock falls back to true while theme keeps "light".
        Assert.Equal(("light", true), (preferences.String("theme"), preferences.Bool("clock")));
        // Loading rewrites the file without the retired key.
        Assert.DoesNotContain("quality", File.ReadAllText(SettingsFile));
        File.WriteAllText(SettingsFile, "not json");
        Assert.Equal("dark", new AppPreferences(directory).String("theme"));
    }
}
