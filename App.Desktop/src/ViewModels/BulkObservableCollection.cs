using System.Collections.Specialized;
using System.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// Eine <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/>, die sich mit genau einer
/// <see cref="NotifyCollectionChangedAction.Reset"/>-Benachrichtigung komplett austauschen lässt.
///
/// Statt einzelner <see cref="NotifyCollectionChangedAction.Add"/>-Events wird nur ein einziges
/// <see cref="NotifyCollectionChangedAction.Reset"/>-Event gefeuert; die Sicht liest die Liste dann vollständig neu.
/// Zusätzlich werden <c>Count</c> und der Indexer (<c>Item[]</c>) neu gemeldet, damit Bindings,
/// die auf <c>Count</c> statt auf die Einträge reagieren, ebenfalls aktualisiert werden.
/// </summary>
public sealed class BulkObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    /// <summary>
    /// Replaces the whole content and raises one Reset instead of one Add event per item. An empty
    /// sequence leaves an empty list, which is still announced.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler tries to change the list while the event is
        // running. This keeps handlers from seeing a half-replaced list.
        CheckReentrancy();
        // Changes go through the inner Items list, which raises no events. Only the three
        // notifications below are sent.
        Items.Clear();
        foreach (var item in items) Items.Add(item);

        // Bindings to Count only listen to PropertyChanged, so a Reset on its own would not update
        // them.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // Reset comes last, so the view re-reads the list only once it is complete.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
