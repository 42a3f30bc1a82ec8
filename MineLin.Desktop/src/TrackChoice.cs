/*
 * Pairs an id with a name and shows only the name as its text.
 */
namespace MineLin.Desktop;

public sealed record TrackChoice(int Id, string Name)
{
    public override string ToString() => Name;
}
