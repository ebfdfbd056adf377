namespace App.Desktop.ViewModels;

/// <summary>
/// One row of the import preview. The checkbox reads and writes the underlying preview row's
/// Include flag through the given delegates.
/// </summary>
public sealed class ImportPreviewItem(int rowNumber, string title, string details, string notes,
    bool hasErrors, Func<bool> getInclude, Action<bool> setInclude) : System.ComponentModel.INotifyPropertyChanged
{
    public int RowNumber { get; } = rowNumber;
    public string Title { get; } = title;
    public string Details { get; } = details;
    public string Notes { get; } = notes;
    public bool HasErrors { get; } = hasErrors;

    public bool Include
    {
        get => getInclude();
        set
        {
            if (value == getInclude()) return;
            setInclude(value);
            PropertyChanged?.Invoke(this, new(nameof(Include)));
            IncludeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised after the user ticks or unticks the row.</summary>
    public event EventHandler? IncludeChanged;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
