using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using MineLin.Core;

namespace MineLin.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the poster card of the home shelves in code with the same layout and colours as the
    /// card template in MainWindow.axaml, sized by the shelves' HomeCardWidth and HomePosterHeight,
    /// so a change to the look of one must be copied to the other.
    /// </summary>
    IDataTemplate Card()
    {
        return new FuncDataTemplate<object>((o,_)=>{
            // Width and height bind through the window's DataContext rather than the item,
            // because the card sizes live on the window's data context and the item only supplies
            // Poster, Title and Subtitle. A path like "$parent[Window]" cannot be resolved in code,
            // so the window is found through RelativeSource.
            Avalonia.Data.Binding OnWindow(string path) => new(path) { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };
            var poster=new Poster(); poster[!Poster.UrlProperty]=new Avalonia.Data.Binding("Poster"); poster[!HeightProperty]=OnWindow("DataContext.HomePosterHeight");
            // The Tag binding with no path holds the whole item, which EntryClick reads to know
            // which entry was opened.
            var b=new Button { [!TagProperty]=new Avalonia.Data.Binding(), [!WidthProperty]=OnWindow("DataContext.HomeCardWidth"), [!HeightProperty]=OnWindow("DataContext.HomePosterHeight"), Padding=new Thickness(0), Margin=new Thickness(0,0,16,8), Background=new SolidColorBrush(Color.Parse("#0e141e")), CornerRadius=new CornerRadius(12), BorderBrush=new SolidColorBrush(Color.Parse("#33ffffff")), BorderThickness=new Thickness(1), HorizontalContentAlignment=HorizontalAlignment.Stretch, VerticalContentAlignment=VerticalAlignment.Stretch,
                Content=new Border { CornerRadius=new CornerRadius(11), ClipToBounds=true, Child=new Grid { Children={
                    poster,
                    new Border { Background=new LinearGradientBrush { StartPoint=new RelativePoint(.5,0,RelativeUnit.Relative), EndPoint=new RelativePoint(.5,1,RelativeUnit.Relative), GradientStops={ new GradientStop(Color.Parse("#14000000"),0), new GradientStop(Color.Parse("#38080d14"),.45), new GradientStop(Color.Parse("#f0070b12"),1) } } },
                    new StackPanel { VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(12,10), Spacing=3, Children={
                        new TextBlock { [!TextBlock.TextProperty]=new Avalonia.Data.Binding("Title"), Foreground=new SolidColorBrush(Colors.White), FontSize=16, FontWeight=FontWeight.Bold, TextWrapping=TextWrapping.Wrap, MaxLines=2, TextTrimming=TextTrimming.CharacterEllipsis },
                        new TextBlock { [!TextBlock.TextProperty]=new Avalonia.Data.Binding("Subtitle"), Foreground=new SolidColorBrush(Color.Parse("#c8d6e4")), FontSize=12, TextTrimming=TextTrimming.CharacterEllipsis }
                    } } } } } };
            // Handlers are attached to each new button the template creates, so every generated
            // card gets its own click, hover and focus wiring.
            b.Click+=EntryClick; b.PointerEntered+=CardHover; b.GotFocus+=CardFocus; return b; });
    }
    IDataTemplate Episode()
    {
        return new FuncDataTemplate<object>((o,_)=>{
            var g=new Grid { ColumnDefinitions=new ColumnDefinitions("56,*"), Children={
                new TextBlock { [!TextBlock.TextProperty]=new Avalonia.Data.Binding("Episode"), [!TextBlock.ForegroundProperty]=new DynamicResourceExtension("AppAccentBrush") },
                new TextBlock { [!TextBlock.TextProperty]=new Avalonia.Data.Binding("Title"), [Grid.ColumnProperty]=1, TextWrapping=TextWrapping.Wrap }
            } };
            // The episode button and the download button share the same item as their Tag, so
            // EpisodeClick and DownloadClick both act on one episode.
            var b=new Button { [!TagProperty]=new Avalonia.Data.Binding(), Content=g, HorizontalAlignment=HorizontalAlignment.Stretch, HorizontalContentAlignment=HorizontalAlignment.Left, Margin=new Thickness(0,0,0,8) };
            b[!BackgroundProperty]=new DynamicResourceExtension("AppCardBrush");
            b.Click+=EpisodeClick;
            // The outer grid's Auto column keeps the download button at its natural width while
            // the episode button fills the rest of the row.
            var download=new Button { Content="Pobierz", Margin=new Thickness(10,0,0,8), [!TagProperty]=new Avalonia.Data.Binding(), [Grid.ColumnProperty]=1 }; download.Click+=DownloadClick; return new Grid { ColumnDefinitions=new ColumnDefinitions("*,Auto"), Children={ b,download } }; });
    }
    Panel WrappedCards() => new WrapPanel{ Margin=new Thickness(0,0,9,0) };
    Panel Rows() => new StackPanel{ Orientation=Orientation.Horizontal };
}
