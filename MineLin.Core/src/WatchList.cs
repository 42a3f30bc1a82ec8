/*
 * Named list of entry identifiers that displays as its name.
 */
namespace MineLin.Core;

public sealed record WatchList(string Id, string Name, IReadOnlyList<string> Entries, bool Channels = false)
{
    public override string ToString() => Name;
}
