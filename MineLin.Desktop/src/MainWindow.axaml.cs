/*
 * Builds, in code rather than markup, the templates for two lists: programme entries become
 * clickable buttons wired to ProgrammeClick, and channel rows become four-column grids, plus a
 * wrap panel for laying out channels. Each template property returns a new template object on
 * every read, and each generated control binds to paths on the item it is given.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MineLin.Core;
using LibVLCSharp.Shared;
using Key = Avalonia.Input.Key;

namespace MineLin.Desktop;

public partial class MainWindow : Window
{
	private IDataTemplate ProgrammeTemplate => new FuncDataTemplate<object>((_, _) =>
	{
		// The empty Binding sets Tag to the item itself, so the clicked item is reachable from the
		// sender in the click handler.
		var button = new Button
		{
			[!Control.TagProperty] = new Binding(),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 0, 0, 6)
		};
		button.Click += ProgrammeClick;

		var details = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 12
		};
		// Channel title and time sit side by side under the programme title, read through nested
		// paths on the item.
		details.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Channel.Title"),
			Classes = { "muted" }
		});
		details.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Programme.Time"),
			Classes = { "muted" }
		});

		var content = new StackPanel();
		content.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Programme.Title")
		});
		content.Children.Add(details);

		button.Content = content;
		return button;
	});

	private IDataTemplate ChannelTemplate => new FuncDataTemplate<object>((_, _) =>
	{
		// Columns hold the number (48), poster (56), title and group filling the remaining width
		// (*), then the play marker sized to its content (Auto).
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("48,56,*,Auto"),
			Margin = new Thickness(8, 9)
		};

		// The number takes column 0 by default; the dynamic resource lets the accent brush follow
		// later resource changes.
		grid.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Number"),
			[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppAccentBrush"),
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center
		});

		var poster = new Poster
		{
			[!Poster.UrlProperty] = new Binding("Poster"),
			Width = 44,
			Height = 36,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(poster, 1);
		grid.Children.Add(poster);

		var text = new StackPanel { Spacing = 4 };
		Grid.SetColumn(text, 2);
		text.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Title"),
			FontSize = 16,
			TextTrimming = TextTrimming.CharacterEllipsis
		});
		text.Children.Add(new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding("Group"),
			Classes = { "muted" },
			FontSize = 12
		});
		grid.Children.Add(text);

		var play = new TextBlock
		{
			Text = "▶",
			[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppAccentBrush"),
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(16, 0, 16, 0)
		};
		Grid.SetColumn(play, 3);
		grid.Children.Add(play);

		return grid;
	});

	/// <summary>
	/// A horizontal WrapPanel flows channel rows across and wraps them onto a new line when the
	/// width runs out.
	/// </summary>
	private ITemplate<Panel?> ChannelsPanelTemplate => new FuncTemplate<Panel?>(() => new WrapPanel
	{
		Orientation = Orientation.Horizontal
	});
}
