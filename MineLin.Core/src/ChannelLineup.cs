/*
 * Reorders channel entries by a saved key list and renumbers them from 1, and moves one key to a
 * new place in that list.
 */
namespace MineLin.Core;

public static class ChannelLineup
{
    public static IReadOnlyList<Entry> Apply(IReadOnlyList<Entry> channels, IReadOnlyList<string> order, bool customList)
    {
        if (order.Count == 0 && !customList)
        {
            return channels;
        }

        var known = channels.ToDictionary(item => item.Key);
        // Repeated keys keep their first place and keys with no matching channel are dropped, so
        // order [C, X, C] over channels A, B, C yields C, then A and B when the list is not
        // custom.
        var sequence = order.Distinct().Where(known.ContainsKey).Select(key => known[key]);
        if (!customList)
        {
            var selected = order.Distinct().ToHashSet();
            sequence = sequence.Concat(channels.Where(item => !selected.Contains(item.Key)));
        }

        return sequence.Select((entry, index) => entry with { Number = index + 1 }).ToArray();
    }

    public static IReadOnlyList<string> Move(IReadOnlyList<string> order, string key, int index)
    {
        var values = order.ToList();
        if (!values.Remove(key))
        {
            return order;
        }

        // The index is clamped after removal, so index 9 in a three-key list puts the key last.
        values.Insert(Math.Clamp(index, 0, values.Count), key);
        return values;
    }
}
