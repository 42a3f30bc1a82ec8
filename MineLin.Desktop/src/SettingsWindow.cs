/*
 * Builds a two-column settings window: a category list on the left and, on the right, a scrollable
 * page that is rebuilt from the preference definitions whenever the selection changes. Toggles and
 * combo boxes write changes straight into model.Preferences. Extra pages add buttons for clearing
 * history or the poster cache and for exporting or importing preferences as JSON. All action
 * buttons share one notice text block for feedback and errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed class SettingsWindow : Window {
  private readonly MainModel model;
  /// <summary>
  /// Page container that Display empties and refills on each category change.
  /// </summary>
  private readonly StackPanel body = new() { Spacing = 14, Margin = new Thickness(24) };
  /// <summary>
  /// One notice block shared by every page, so Display re-attaches it and resets its text each
  /// time.
  /// </summary>
  private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap };

  public SettingsWindow(MainModel model) {
    this.model = model;
    Title = "Ustawienia · MineLin";
    Width = 960;
    Height = 720;
    MinWidth = 760;
    MinHeight = 500;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    var root = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };
    // Distinct keeps the order in which categories first appear in the definitions, and the two
    // fixed pages are appended after them.
    var categories = new ListBox { ItemsSource = AppPreferences.Definitions.Select(x => x.Category).Distinct().Concat(new[] { "Pamięć i kopia ustawień", "O aplikacji" }).ToArray(), Margin = new Thickness(12) };
    categories.SelectionChanged += (_, _) => { if (categories.SelectedItem is string category) Display(category); };
    root.Children.Add(categories);
    var scroll = new ScrollViewer { Content = body };
    Grid.SetColumn(scroll, 1);
    root.Children.Add(scroll);
    Content = root;
    // Set after the handler is attached, so the change fires SelectionChanged and renders the
    // first page.
    categories.SelectedIndex = 0;
  }

  private void Display(string category) {
    body.Children.Clear();
    body.Children.Add(new TextBlock { Text = category, FontSize = 26, FontWeight = FontWeight.SemiBold });
    // The preferSoftwareAudio entry is never shown, even in its own category.
    foreach (var definition in AppPreferences.Definitions.Where(x => x.Category == category && x.Key != "preferSoftwareAudio")) {
      var stack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 7) };
      // The type of the default value picks the control: a bool gets a toggle, and anything else
      // is treated as a string chosen from a list.
      if (definition.Default is bool) {
        var toggle = new ToggleSwitch { Content = definition.Label, IsChecked = (bool)model.Preferences.Value(definition) };
        toggle.IsCheckedChanged += (_, _) => model.Preferences.Put(definition.Key, toggle.IsChecked == true);
        stack.Children.Add(toggle);
      } else {
        stack.Children.Add(new TextBlock { Text = definition.Label, FontWeight = FontWeight.SemiBold });
        // With no Choices the combo box is empty and can never write a value.
        var choices = definition.Choices ?? Array.Empty<PreferenceChoice>();
        // If the stored value matches no choice, SelectedItem is null and nothing appears
        // selected.
        var combo = new ComboBox { ItemsSource = choices, SelectedItem = choices.FirstOrDefault(x => x.Value == (string)model.Preferences.Value(definition)), HorizontalAlignment = HorizontalAlignment.Stretch };
        // The type check skips null selections, so clearing the combo never writes a value.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is PreferenceChoice choice) model.Preferences.Put(definition.Key, choice.Value); };
        stack.Children.Add(combo);
      }
      if (definition.Description.Length > 0)
        stack.Children.Add(new TextBlock { Text = definition.Description, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 12 });
      body.Children.Add(stack);
    }
    if (category == "Dźwięk")
      body.Children.Add(new TextBlock { Text = "Odtwarzacz desktopowy korzysta z wbudowanych dekoderów dźwięku. Nie wymaga przełączania dekodera znanego z Androida.", TextWrapping = TextWrapping.Wrap });
    if (category is "Odtwarzanie" or "Napisy")
      body.Children.Add(new TextBlock { Text = "Obraz jest zawsze w jakości dostawcy (bez limitów i przycinania). Zmiana bufora i domyślnego wyglądu napisów działa od kolejnego uruchomienia materiału. Parametry obrazu sprawdzisz w odtwarzaczu: ⚙ → Informacje o obrazie (I).", TextWrapping = TextWrapping.Wrap });
    if (category == "Historia i prywatność")
      AddAction("Wyczyść historię", async () => { if (await Confirm("Wyczyścić historię?", "Usuniesz pozycje wznowienia, statystyki i liczniki obejrzeń. Ulubione oraz konta pozostaną.")) { model.ClearHistory(); notice.Text = "Wyczyszczono historię."; } });
    if (category == "Pamięć i kopia ustawień") {
      AddAction("Wyczyść pamięć plakatów", () => { Poster.ClearCache(); notice.Text = "Wyczyszczono pamięć plakatów."; return Task.CompletedTask; });
      AddAction("Eksportuj ustawienia", Export);
      AddAction("Importuj ustawienia", Import);
      body.Children.Add(new TextBlock { Text = "Kopia ustawień nie zawiera haseł, kont ani list.", TextWrapping = TextWrapping.Wrap });
    }
    if (category == "O aplikacji")
      body.Children.Add(new TextBlock { Text = "MineLin Desktop · wersja rozwojowa\n\nInterfejs: Avalonia\nOdtwarzanie: VideoLAN LibVLC / LibVLCSharp\nIkony: Google Material Icons (Apache 2.0)\n\nLogo pochodzi z aplikacji MineLin na Androida. Pełne licencje znajdują się w folderze Licencje paczki aplikacji.", TextWrapping = TextWrapping.Wrap });
    // Clear earlier removed the notice from body, so it can be added again here as the last child.
    body.Children.Add(notice);
    notice.Text = "";
  }

  private void AddAction(string title, Func<Task> action) {
    var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Left };
    // Only file and SourceException failures reach the notice; a SourceException shows its own
    // message, and other exceptions are not caught here.
    button.Click += async (_, _) => { try { await action(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SourceException) { notice.Text = ex is SourceException source ? source.Message : "Nie udało się odczytać lub zapisać pliku."; } };
    body.Children.Add(button);
  }

  private async Task Export() {
    var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Eksportuj ustawienia", SuggestedFileName = "MineLin-ustawienia.json", DefaultExtension = "json", FileTypeChoices = new[] { new FilePickerFileType("Ustawienia JSON") { Patterns = new[] { "*.json" } } } });
    // A null file means the picker was cancelled.
    if (file is null) return;
    await using var output = await file.OpenWriteAsync();
    // Truncates an existing file so a shorter export leaves no old bytes after the new JSON.
    output.SetLength(0);
    await using var writer = new StreamWriter(output);
    await writer.WriteAsync(model.Preferences.Export());
    notice.Text = "Zapisano ustawienia bez haseł i kont.";
  }

  private async Task Import() {
    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Importuj ustawienia", AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType("Ustawienia JSON") { Patterns = new[] { "*.json" } } } });
    if (files.Count == 0) return;
    await using var input = await files[0].OpenReadAsync();
    using var reader = new StreamReader(input);
    // One slot larger than the limit, so a single read can tell "exactly at the limit" from "over
    // it".
    var buffer = new char[65_537];
    var count = await reader.ReadBlockAsync(buffer, default);
    // The limit counts characters, not bytes. For example, a 70,000-character file fills all
    // 65,537 slots, count exceeds 65,536, and the import is rejected before Import runs.
    if (count > 65_536) throw new SourceException("Kopia przekracza limit 64 KB.", SourceError.Other);
    model.Preferences.Import(new string(buffer, 0, count));
    notice.Text = "Przywrócono ustawienia.";
  }

  /// <summary>
  /// Returns true only when the clear button is pressed; the cancel button closes the dialog with
  /// false.
  /// </summary>
  private async Task<bool> Confirm(string title, string text) {
    var window = new Window { Title = title, Width = 460, Height = 230, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    var panel = new StackPanel { Margin = new Thickness(24), Spacing = 20 };
    panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
    var clear = new Button { Content = "Wyczyść" };
    clear.Click += (_, _) => window.Close(true);
    var cancel = new Button { Content = "Anuluj" };
    cancel.Click += (_, _) => window.Close(false);
    buttons.Children.Add(clear);
    buttons.Children.Add(cancel);
    panel.Children.Add(buttons);
    window.Content = panel;
    // Shown modally with this window as owner, so the settings window waits until the dialog
    // closes.
    return await window.ShowDialog<bool>(this);
  }
}
