/*
 * Swaps in a new snapshot of rows with as few change events as possible: an unchanged list raises
 * none, a list that only grew raises one Add for the new tail, and anything else raises one Reset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace MineLin.Desktop;
public sealed class BatchCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IReadOnlyList<T> rows)
    {
        CheckReentrancy(); IList<T> items = Items; EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        // Length of the matching prefix: current [a,b] against rows [a,b,c,d] gives 2.
        int common = 0; while (common < items.Count && common < rows.Count && comparer.Equals(items[common], rows[common])) common++;
        if (common == items.Count && common == rows.Count) return; // Same list: keep scroll and focus untouched.
        if (common == items.Count && common > 0)
        {
            // Adding through Items skips per-item events, so c and d go out together as one Add at
            // index 2.
            List<T> extra = new(rows.Count - common); for (int i = common; i < rows.Count; i++) { extra.Add(rows[i]); items.Add(rows[i]); }
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, extra, common));
        }
        else { items.Clear(); foreach (T row in rows) items.Add(row); Raise(new(NotifyCollectionChangedAction.Reset)); }
    }
    private void Raise(NotifyCollectionChangedEventArgs change) { OnPropertyChanged(new(nameof(Count))); OnPropertyChanged(new("Item[]")); OnCollectionChanged(change); }
}
