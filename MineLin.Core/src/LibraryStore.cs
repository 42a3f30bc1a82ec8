/*
 * Keeps one account's favourites, watch history, playback cycles, completion marks, sort and
 * version preferences, custom lists and channel order in memory, and mirrors them to a JSON file.
 * The constructor loads that file once. Each mutating method takes the shared lock, changes the
 * collections and, apart from Begin and Record, calls Save. Save serialises everything through the
 * Stored record into a temporary file and moves it over the real one. Resume, Finished and
 * LastSeen read History, Cycles and Completed, and a completion mark or a counted cycle overrides
 * any stored position. Progress, Begin, Record and OpenSeries feed those reads.
 */
namespace MineLin.Core;

/// <summary>Trwale przechowywane wybory i postęp użytkownika.</summary>
public sealed class LibraryStore
{
    /// <summary>
    /// Full path of this account's library file, fixed by the constructor; Save writes a sibling
    /// file with ".tmp" appended.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Every call to Save happens while this lock is held, so two threads cannot interleave a
    /// change with a serialisation of the same collections.
    /// </summary>
    private readonly object gate = new();
    public HashSet<string> Favorites { get; private set; } = new();
    public Dictionary<string, ResumeItem> History { get; private set; } = new();
    public Dictionary<string, WatchCycle> Cycles { get; private set; } = new();
    /// <summary>
    /// Per-key total of accepted spans from Record, summing end minus start each time.
    /// </summary>
    public Dictionary<string, long> WatchedMilliseconds { get; private set; } = new();
    public Dictionary<string, string> SortModes { get; private set; } = new();
    public HashSet<string> Completed { get; private set; } = new();
    public Dictionary<string, string> PreferredVersions { get; private set; } = new();
    /// <summary>
    /// Replaced with a new array on every change rather than edited in place.
    /// </summary>
    public IReadOnlyList<WatchList> Lists { get; private set; } = Array.Empty<WatchList>();
    public IReadOnlyList<string> ChannelOrder { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Id of the list whose entries OrderChannels rewrites; null makes it write ChannelOrder
    /// instead.
    /// </summary>
    public string? ActiveChannelList { get; private set; }
    /// <summary>
    /// Key to the Unix-millisecond time of the last OpenSeries call, capped at 500 entries.
    /// </summary>
    public Dictionary<string, long> OpenedSeries { get; private set; } = new();
    /// <summary>
    /// Points at the item most recently written by Progress; ClearHistory resets it to null.
    /// </summary>
    public ResumeItem? LastSession { get; private set; }

    /// <summary>
    /// The account identity goes straight into the file name, so each identity reads and writes its
    /// own file.
    /// </summary>
    public LibraryStore(string directory, string accountIdentity)
    {
        Directory.CreateDirectory(directory);
        // Jedno konto = jedna biblioteka.
        path = Path.Combine(directory, "library-" + accountIdentity + ".json");
        try
        {
            // Without a file every property keeps its empty default.
            if (!File.Exists(path)) return; // pierwszy start
            // Deserialize returns null for a JSON "null" document, hence the null-conditional
            // reads below.
            var stored = System.Text.Json.JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            // Each ?? covers a property the JSON lacked, since Stored leaves those parameters
            // null.
            Favorites = stored?.Favorites ?? new();
            History = stored?.History ?? new();
            Cycles = stored?.Cycles ?? new();
            WatchedMilliseconds = stored?.WatchedMilliseconds ?? new();
            SortModes = stored?.SortModes ?? new();
            Completed = stored?.Completed ?? new();
            PreferredVersions = stored?.PreferredVersions ?? new();
            Lists = stored?.Lists ?? Array.Empty<WatchList>();
            ChannelOrder = stored?.ChannelOrder ?? Array.Empty<string>();
            ActiveChannelList = stored?.ActiveChannelList;
            OpenedSeries = stored?.OpenedSeries ?? new();
            LastSession = stored?.LastSession;
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Uszkodzony plik nie może blokować startu — aplikacja działa jak po instalacji.
        }
    }

    /// <summary>
    /// Remove returns false when the key was absent, and only then is it added; the result reports
    /// the new state, e.g. toggling a favourite returns false.
    /// </summary>
    public bool Toggle(Entry entry)
    {
        lock (gate)
        {
            if (!Favorites.Remove(entry.Key)) Favorites.Add(entry.Key);
            Save();
            return Favorites.Contains(entry.Key);
        }
    }

    public void Progress(Entry entry, long position, long duration)
    {
        lock (gate)
        {
            // Negative position or duration is clamped to 0, and the whole record is replaced with
            // the current UTC time.
            History[entry.Key] = new ResumeItem(entry.Key, entry.Title, entry.Section, Math.Max(0, position),
                Math.Max(0, duration), DateTimeOffset.UtcNow, entry.ParentId);
            // After writing, the trim keeps the 500 newest items by Updated: at 501 entries
            // exactly the oldest one is dropped, and the just-written item survives because it
            // carries the current time.
            LastSession = History[entry.Key];
            // Zachowujemy stały limit: najstarsze zdarzenia można bez szkody usunąć.
            if (History.Count > 500)
                foreach (var key in History.Values.OrderByDescending(x => x.Updated).Skip(500).Select(x => x.Key).ToArray()) History.Remove(key);
            Save();
        }
    }

    public long Resume(Entry entry)
    {
        // Live entries and keys with no history resume at 0.
        if (entry.Section == Section.Live || !History.TryGetValue(entry.Key, out var value)) return 0;
        // Wygaszane napisy końcowe traktujemy jak koniec obejrzenia. Następne
        // Odtwórz wraca wtedy na początek, podczas gdy pozostała historia filmu
        // bez cyklu nadal odzyskuje oryginalne miejsce przerwania.
        if (!Completed.Contains(entry.Key) && !(Cycles.GetValueOrDefault(entry.Key)?.Counted ?? false))
            return ResumeRules.Position(value.Position, value.Duration, Cycles.GetValueOrDefault(entry.Key)?.Covered ?? 0);
        // Reached when the entry is marked completed or its cycle is counted, so playback starts
        // from the beginning.
        return 0;
    }

    public bool Finished(Entry entry)
    {
        // A completion mark or counted cycle wins; otherwise ResumeRules.AtCredits judges the
        // stored position against its duration, and no history means false.
        if (Completed.Contains(entry.Key) || (Cycles.GetValueOrDefault(entry.Key)?.Counted ?? false)) return true;
        return History.TryGetValue(entry.Key, out var value) && ResumeRules.AtCredits(value.Position, value.Duration);
    }

    public long LastSeen(Entry entry)
    {
        // Returns the entry's own last update in Unix milliseconds when it has history.
        if (History.TryGetValue(entry.Key, out var value)) return value.Updated.ToUnixTimeMilliseconds();
        // Odcinek można otworzyć z poziomu serialu, zanim zaczniemy odtwarzać
        // konkretny plik. Ostatnie oglądanie obejmuje wtedy cały serial.
        return entry.IsSeries ? History.Values.Where(h => h.ParentId == entry.Id).Select(h => h.Updated.ToUnixTimeMilliseconds()).DefaultIfEmpty(0).Max() : 0;
    }

    public void OpenSeries(Entry entry)
    {
        // Serial bez historii jest telewizyjny/ciągły: otwarcie go wysyła na
        // górę domu zgodnie z zachowaniem „ostatnio oglądanych”.
        if (!entry.IsSeries) return;
        // Non-series entries never reach this point.
        lock (gate)
        {
            OpenedSeries[entry.Key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (OpenedSeries.Count > 500)
                foreach (var key in OpenedSeries.OrderByDescending(x => x.Value).Skip(500).Select(x => x.Key).ToArray()) OpenedSeries.Remove(key);
            Save();
        }
    }

    public void Begin(Entry entry, long position, long duration)
    {
        if (entry.Section == Section.Live) return;
        // Begin takes the lock but does not save. The updated cycle and the removal from Completed
        // persist only when a later locked call saves.
        lock (gate)
        {
            // Starts from the stored cycle or a fresh one and stores what WatchCycle.Begin
            // returns. A start at or below 30,000 ms then clears the completion mark, e.g. 12,000
            // clears it and 45,000 keeps it.
            Cycles[entry.Key] = (Cycles.GetValueOrDefault(entry.Key) ?? new()).Begin(position, duration);
            // Świadomie otwierany początek daje ekran startowy. Przygotowanie do wznowienia
            // nie przesuwa jeszcze historii, więc przerwana wcześniejsza próba nie znika.
            if (position <= 30_000) Completed.Remove(entry.Key);
        }
    }

    public void Restart(Entry entry)
    {
        lock (gate)
        {
            Completed.Remove(entry.Key);
            // Other cycle fields are carried over by the with expression; only Counted and Ranges
            // are reset.
            Cycles[entry.Key] = (Cycles.GetValueOrDefault(entry.Key) ?? new()) with { Counted = false, Ranges = Array.Empty<PlayedRange>() };
            // The history item keeps its duration but gets position 0 and a fresh time; an entry
            // without history gets no new item.
            if (History.TryGetValue(entry.Key, out var item)) History[entry.Key] = item with { Position = 0, Updated = DateTimeOffset.UtcNow };
            Save();
        }
    }

    public void Record(Entry entry, long start, long end, long duration, bool history = true, bool resume = true)
    {
        lock (gate)
        {
            // Rejects negative starts, empty or backward spans, and spans over 3,500 ms; e.g.
            // 10,000 to 12,500 is accepted (2,500 ms), while 10,000 to 14,000 is dropped.
            if (start < 0 || end <= start || end - start > 3_500) return;
            // Czas nie może szybciej przejść z pozycji startowej do końcowej niż
            // wynosi circa 3 sekundy odczytu.
            if (history) WatchedMilliseconds[entry.Key] = WatchedMilliseconds.GetValueOrDefault(entry.Key) + end - start;
            if (entry.Section == Section.Live) return;   // telewizja nie zmienia wznowienia/ukończenia filmu
            // The cycle is updated when either flag is true.
            if (!history && !resume) return;
            var cycle = (Cycles.GetValueOrDefault(entry.Key) ?? new()).Record(start, end, duration);
            Cycles[entry.Key] = cycle;
            // Once the cycle reports Counted, the key is marked completed; nothing here is saved
            // until a later saving call.
            if (cycle.Counted) Completed.Add(entry.Key);
        }
    }

    public void Finish(Entry entry)
    {
        lock (gate)
        {
            // Marks completion regardless of position, so Resume then returns 0 and Finished
            // returns true.
            Completed.Add(entry.Key);
            Save();
        }
    }

    public void SetSort(Section section, string mode)
    {
        lock (gate)
        {
            // Keyed by the enum member's name.
            SortModes[section.ToString()] = mode;
            Save();
        }
    }

    public void PreferVersion(string canonical, string selected)
    {
        lock (gate)
        {
            // Overwrites any earlier choice for the same canonical key.
            PreferredVersions[canonical] = selected;
            Save();
        }
    }

    public void ToggleGroup(IReadOnlyList<Entry> entries)
    {
        lock (gate)
        {
            // If any entry of the group is a favourite, every entry's key is removed; otherwise
            // only the first entry's key is added. An empty group changes nothing but still saves.
            if (entries.Any(e => Favorites.Contains(e.Key)))
                foreach (var entry in entries) Favorites.Remove(entry.Key);
            else if (entries.Count > 0) Favorites.Add(entries[0].Key);
            Save();
        }
    }

    public void ClearHistory()
    {
        lock (gate)
        {
            // Historia oglądania i postępy — ulubione zawsze zostają.
            History.Clear();
            Cycles.Clear();
            WatchedMilliseconds.Clear();
            Completed.Clear();
            OpenedSeries.Clear();
            LastSession = null;
            Save();
        }
    }

    /// <summary>Tworzy listę filmów albo kanałów.</summary>
    public WatchList CreateList(string name, bool channels, IReadOnlyList<Entry>? entries = null)
    {
        lock (gate)
        {
            // Trimming happens before the length check, so a name of only spaces becomes empty and
            // is rejected.
            name = name.Trim();
            if (name.Length > 60 || name.Length == 0)
                throw new SourceException("Nazwa listy musi mieć od 1 do 60 znaków.", SourceError.Other);
            // Names collide case-insensitively only within the same kind, so a film list and a
            // channel list may share a name.
            if (Lists.Any(x => x.Channels == channels && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new SourceException("Lista o tej nazwie już istnieje.", SourceError.Other);
            // The id is a 32-digit hex GUID; at most the first given entry seeds the list.
            var list = new WatchList(Guid.NewGuid().ToString("N"), name, entries is { Count: > 0 } ? new[] { entries[0].Key } : Array.Empty<string>(), channels);
            Lists = Lists.Append(list).ToArray();
            Save();
            return list;
        }
    }

    /// <summary>Dodaje film do listy albo usuwa z niej wszystkie jego wersje.</summary>
    public void Membership(string id, IReadOnlyList<Entry> options, bool include)
    {
        // Returns before locking, so an empty option set saves nothing.
        if (options.Count == 0) return;
        lock (gate)
        {
            // Including appends only the first option's key, with Distinct preventing a duplicate;
            // excluding removes every option's key. An unknown id leaves all lists unchanged but
            // still saves.
            var keys = options.Select(e => e.Key).ToHashSet();
            Lists = Lists.Select(list => list.Id != id ? list : list with
            {
                Entries = include ? list.Entries.Append(options[0].Key).Distinct().ToArray()
                                  : list.Entries.Where(key => !keys.Contains(key)).ToArray()
            }).ToArray();
            Save();
        }
    }

    /// <summary>Usuwa całą listę; usunięcie domyślnej przywróca „Wszystkie kanały”.</summary>
    public void DeleteList(string id)
    {
        lock (gate)
        {
            Lists = Lists.Where(x => x.Id != id).ToArray();
            // Clearing the active id makes OrderChannels fall back to ChannelOrder.
            if (ActiveChannelList == id) ActiveChannelList = null;
            Save();
        }
    }

    public void RenameList(string id, string name)
    {
        lock (gate)
        {
            // An unknown id returns without throwing or saving.
            var list = Lists.FirstOrDefault(x => x.Id == id); if (list is null) return;
            name = name.Trim(); if (name.Length is > 60 or 0) throw new SourceException("Nazwa listy musi mieć od 1 do 60 znaków.", SourceError.Other);
            // The renamed list itself is excluded, so changing only the letter case of its own
            // name passes.
            if (Lists.Any(x => x.Id != id && x.Channels == list.Channels && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new SourceException("Lista o tej nazwie już istnieje.", SourceError.Other);
            Lists = Lists.Select(x => x.Id == id ? x with { Name = name } : x).ToArray(); Save();
        }
    }

    public void SelectChannelList(string id)
    {
        // The id is stored without checking that such a list exists.
        lock (gate) { ActiveChannelList = id; Save(); }
    }

    /// <summary>Zapisuje kolejność kanałów.</summary>
    public void OrderChannels(IReadOnlyList<string> order)
    {
        string? id;
        lock (gate)
        {
            // Lista ma pierwszeństwo: aktywna zapisuje własną kolejność,
            // a dopiero brak listy przełącza do trwałej kolejności telewizji.
            id = ActiveChannelList;
            // With an active list, its Entries become the given order; otherwise the global
            // ChannelOrder does.
            if (id is not null)
                Lists = Lists.Select(x => x.Id != id ? x : x with { Entries = order }).ToArray();
            else ChannelOrder = order;
            Save();
        }
    }

    /// <summary>Przywraca pierwotną kolejność kanałów.</summary>
    public void ResetChannelOrder()
    {
        // Only the global order is cleared; a list's own entry order is untouched.
        lock (gate) { ChannelOrder = Array.Empty<string>(); Save(); }
    }

    private void Save()
    {
        // Callers hold gate while this runs.
        var temporaryPath = path + ".tmp";
        try
        {
            // All twelve values are written in one snapshot; if writing or moving fails with an
            // I/O or access error, the in-memory state stays and the previous file is left in
            // place.
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(new Stored(
                Favorites, History, Cycles, WatchedMilliseconds, SortModes, Completed, PreferredVersions, Lists, ChannelOrder, ActiveChannelList,
                OpenedSeries, LastSession)));
            // Plik tymczasowy + zamiana unika pustego pliku przy przerwaniu procesu.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nieudana kopia plikowa nie zmienia bieżącej sesji.
        }
    }


    /// <summary>
    /// Shape of the JSON file; every parameter after History defaults to null when the JSON lacks
    /// it, which the constructor then replaces.
    /// </summary>
    private sealed record Stored(HashSet<string> Favorites, Dictionary<string, ResumeItem> History,
        Dictionary<string, WatchCycle> Cycles = null!, Dictionary<string, long> WatchedMilliseconds = null!,
        Dictionary<string, string> SortModes = null!, HashSet<string> Completed = null!,
        Dictionary<string, string> PreferredVersions = null!, IReadOnlyList<WatchList> Lists = null!,
        IReadOnlyList<string> ChannelOrder = null!, string? ActiveChannelList = null, Dictionary<string, long> OpenedSeries = null!, ResumeItem? LastSession = null);
}
