using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace MineLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gives the view's lists the item templates built in code, and lets the card sizes follow the
    /// width of the content area. The overlay's lists live in another window, so they are set directly.
    /// </summary>
    private void ApplyTemplates()
    {
        Resources["Card"] = Card();
        Resources["Rows"] = new FuncTemplate<Panel?>(Rows);
        CardGrid.ItemsPanel = new FuncTemplate<Panel?>(WrappedCards);
        LiveList.ItemTemplate = ChannelTemplate;
        LiveList.ItemsPanel = ChannelsPanelTemplate;
        ProgrammeList.ItemTemplate = ProgrammeTemplate;
        EpisodeList.ItemTemplate = Episode();
        RelatedPartsList.ItemTemplate = CreateRelatedItemTemplate();
        RelatedSimilarList.ItemTemplate = CreateVodCardTemplate();
        RelatedSimilarList.ItemsPanel = CreateHorizontalItemsPanel();
        EndCardTitles.ItemTemplate = CreateVodCardTemplate();
        EndCardTitles.ItemsPanel = CreateHorizontalItemsPanel();
        PanelEpisodeList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEpisodeRow());
        ContentGrid.SizeChanged += (_, e) => model.CatalogWidth(e.NewSize.Width);
    }
}

/// <summary>
/// Leaves the source alone when a new list clears the selection, so the bound choice can come back
/// with the new list (the sort box, whose choices differ between live TV and the other sections).
/// </summary>
public sealed class KeepSelection : Avalonia.Data.Converters.IValueConverter
{
    public static readonly KeepSelection Instance = new();
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value;
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value ?? Avalonia.Data.BindingOperations.DoNothing;
}
