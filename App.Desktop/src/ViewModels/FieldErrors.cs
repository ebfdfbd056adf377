using App.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// Pro Feld genau eine, die zuerst gemeldete Fehlermeldung. Feldnamen werden
/// auf den Teil nach dem letzten Punkt gekürzt.
/// </summary>
public sealed class FieldErrors : ObservableObject
{
    private readonly Dictionary<string, string> _messages = new(StringComparer.Ordinal);

    public string? this[string field] => _messages.GetValueOrDefault(field);

    public void Set(IEnumerable<ValidationError> errors)
    {
        _messages.Clear();
        foreach (var error in errors)
        {
            // With no dot, LastIndexOf gives -1 and the whole name is kept; "Order.Address.City"
            // becomes "City".
            var name = error.Field[(error.Field.LastIndexOf('.') + 1)..];
            // TryAdd keeps the first message per shortened name, so later errors for the same
            // field are dropped.
            _messages.TryAdd(name, error.Message);
        }

        // "Item[]" makes WPF re-read every indexer binding at once.
        OnPropertyChanged("Item[]");
    }

    public void Clear()
    {
        if (_messages.Count > 0)
        {
            _messages.Clear();
            OnPropertyChanged("Item[]");
        }
    }
}
