/*
 * Shows the downloads kept by the model's download store as a list, with one templated panel per
 * row whose buttons depend on the row's state. Each button runs an async action, and the listed
 * exception types end up as text in the notice line at the bottom. The window watches the model's
 * PropertyChanged. It reloads the list when downloads change, and closes itself if the model swaps
 * in a different store. Closing the window cancels a copy export that is still running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed class DownloadsWindow : Window
{
    private readonly MainModel model;
    /// <summary>
    /// Captured once at construction; Changed compares it with model.Downloads to detect a replaced
    /// store. When null, the list is empty and the store actions do nothing.
    /// </summary>
    private readonly DownloadStore? store;
    private readonly ListBox list = new();
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Passed to Export and cancelled then disposed in Closed, so a copy that is still being
    /// written stops once the window goes away.
    /// </summary>
    private readonly CancellationTokenSource closing = new();

    public DownloadsWindow(MainModel model)
    {
        this.model = model;
        store = model.Downloads;
        Title = "Pobrane · MineLin";
        Width = 900; Height = 680; MinWidth = 650; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Four rows: heading, explanation, the list taking all remaining height, and the notice
        // line.
        var root = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 14 };
        root.Children.Add(new TextBlock { Text = "Pobrane", FontSize = 28, FontWeight = FontWeight.SemiBold });
        var explanation = new TextBlock { Text = "Filmy i odcinki zapisane na tym urządzeniu. Po zakończeniu możesz zapisać kopię w wybranym folderze.", TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(explanation, 1); root.Children.Add(explanation);
        Grid.SetRow(list, 2); root.Children.Add(list);
        Grid.SetRow(notice, 3); root.Children.Add(notice);
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<SavedDownload?>((row, _) =>
        {
            var panel = new StackPanel { Margin = new Thickness(10), Spacing = 9 };
            // A null item yields an empty panel with no buttons.
            if (row is null) return panel;
            panel.Children.Add(new TextBlock { Text = row.Entry.Title, FontSize = 19, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = row.Label + " · " + row.Progress });
            if (row.Message.Length > 0) panel.Children.Add(new TextBlock { Text = row.Message, TextWrapping = TextWrapping.Wrap });
            // Shown only while running with a known size; for example Total 200 and Bytes 50 fill
            // a quarter of the bar.
            if (row.State == DownloadState.Running && row.Total > 0)
                panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = row.Total, Value = row.Bytes, Height = 4 });
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(actions);
            // Wraps each action so SourceException, IO, access and cancellation errors become
            // notice text; any other exception type is not caught here.
            void Add(string label, Func<Task> action)
            {
                var button = new Button { Content = label, Margin = new Thickness(0, 0, 9, 5) };
                button.Click += async (_, _) =>
                {
                    try { await action(); }
                    catch (Exception error) when (error is SourceException or IOException or UnauthorizedAccessException or OperationCanceledException)
                        { notice.Text = error is SourceException ? error.Message : error is OperationCanceledException ? "Anulowano." : "Nie można zapisać lub usunąć pliku. Sprawdź uprawnienia i wolne miejsce."; }
                };
                actions.Children.Add(button);
            }
            if (row.State == DownloadState.Completed)
            {
                Add("Odtwórz offline", () => model.PlayOffline(row.Id));
                Add("Zapisz kopię…", async () =>
                {
                    if (store is null) return;
                    // Strips characters invalid in file names plus leading and trailing spaces and
                    // dots; a title made only of those leaves an empty name, replaced by
                    // "MineLin" below.
                    var safe = new string(row.Entry.Title.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim(' ', '.');
                    // Caps the suggested base name at 100 characters before the extension is
                    // appended.
                    if (safe.Length > 100) safe = safe[..100];
                    var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Zapisz kopię pobranego filmu",
                        SuggestedFileName = (safe.Length == 0 ? "MineLin" : safe) + "." + row.Extension,
                        DefaultExtension = row.Extension
                    });
                    if (target is null) return;
                    var local = target.TryGetLocalPath();
                    // Refuses a target that resolves to the store's own offline file, which Export
                    // reads from. The check only runs when the picker returns a local path.
                    if (local is not null && Path.GetFullPath(local) == Path.GetFullPath(new Uri(store.Offline(row.Id).Url).LocalPath))
                        throw new SourceException("Wybierz inny plik docelowy niż oryginalny plik aplikacji.", SourceError.Other);
                    notice.Text = "Zapisywanie kopii…";
                    Stream output = await target.OpenWriteAsync();
                    Exception? failure = null;
                    try
                    {
                        // Truncates an existing file so a shorter copy leaves no stale trailing
                        // bytes.
                        output.SetLength(0);
                        await store.Export(row.Id, output, closing.Token);
                        notice.Text = "Zapisano kopię pliku.";
                    }
                    catch (Exception error) { failure = error; }
                    if (output is not null) await output.DisposeAsync();
                    if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                });
            }
            else
            {
                // Queued or running rows can be paused; every other unfinished state re-enqueues
                // the entry through the model.
                if (row.State is DownloadState.Queued or DownloadState.Running) Add("Wstrzymaj", () => { store?.Pause(row.Id); return Task.CompletedTask; });
                else Add("Ponów / wznów", () => model.EnqueueDownload(row.Entry));
            }
            // Every row gets a delete button. The store removes the entry only after the user
            // confirms.
            Add(row.State == DownloadState.Completed ? "Usuń plik" : "Anuluj i usuń", async () =>
            {
                if (store is not null && await Dialogs.Confirm(this, "Usunąć pobrany materiał?", row.Entry.Title, "Usuń"))
                    await store.Remove(row.Id);
            });
            return panel;
        });
        model.PropertyChanged += Changed;
        // Unsubscribing stops model events reaching a closed window; the token is cancelled before
        // disposal so a running export sees the cancellation.
        Closed += (_, _) => { model.PropertyChanged -= Changed; closing.Cancel(); closing.Dispose(); };
        Content = root; Reload();
    }
    private void Changed(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A replaced store closes the window rather than showing the old one. A null property name
        // counts as a change to everything and reloads.
        if (!ReferenceEquals(model.Downloads, store)) Close();
        else if (e.PropertyName is null or nameof(model.Downloads)) Reload();
    }
    private void Reload()
    {
        list.ItemsSource = store?.Rows ?? Array.Empty<SavedDownload>();
        // The empty-list hint appears only when a store exists with zero rows; a null store leaves
        // the notice as it was.
        if (store?.Rows.Count == 0) notice.Text = "Nie masz pobranych materiałów. W szczegółach filmu lub przy odcinku wybierz Pobierz.";
    }
}
