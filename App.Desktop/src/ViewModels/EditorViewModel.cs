using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Core.Validation;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// Base of the editing view models: runs an action with busy flag, error list and success
/// message, and tells whether the edited values differ from the last saved ones.
/// </summary>
public abstract partial class EditorViewModel : ObservableObject
{
    /// <summary>Fields are included for tuples; cycles between entities are cut.</summary>
    private static readonly JsonSerializerOptions StateOptions = new()
    {
        IncludeFields = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };

    private string? _savedState;

    /// <summary>The messages of the last failed action, for the error list above the form.</summary>
    public ObservableCollection<string> Errors { get; } = [];

    /// <summary>The validation messages by field, for the fields' own error texts.</summary>
    public FieldErrors FieldErrors { get; } = new();

    [ObservableProperty]
    public partial string? SuccessMessage { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// True when the values differ from the state remembered by <see cref="RememberSavedState"/>;
    /// false before anything was remembered.
    /// </summary>
    public bool HasUnsavedChanges => _savedState is not null && CurrentState() != _savedState;

    /// <summary>Marks the current values as saved; call after loading and after saving.</summary>
    public void RememberSavedState() => _savedState = CurrentState();

    /// <summary>The edited values as text; editors compare it to tell unsaved changes.</summary>
    protected virtual string CurrentState() => "";

    /// <summary>Serialises the given values for <see cref="CurrentState"/>.</summary>
    protected static string StateOf(params object?[] values) => JsonSerializer.Serialize(values, StateOptions);

    public void ClearMessages()
    {
        Errors.Clear();
        FieldErrors.Clear();
        SuccessMessage = null;
    }

    public void ShowErrors(IEnumerable<string> messages)
    {
        ClearMessages();
        foreach (var message in messages)
        {
            Errors.Add(message);
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> while busy. Validation errors are shown by message and by
    /// field, any other failure is logged and shown as a save error; on success
    /// <paramref name="successMessage"/> is shown. Returns whether the action succeeded.
    /// </summary>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null)
    {
        ClearMessages();
        IsBusy = true;
        try
        {
            await action();
            SuccessMessage = successMessage;
            return true;
        }
        catch (DomainValidationException ex)
        {
            ShowErrors(ex.Errors.Select(e => e.Message));
            FieldErrors.Set(ex.Errors);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{ViewModel}: action failed", GetType().Name);
            ShowErrors([Strings.Error_SaveFailed]);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
