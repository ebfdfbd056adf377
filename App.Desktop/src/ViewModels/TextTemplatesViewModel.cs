/*
 * Lists the document text templates and lets the user pick, create, edit and delete one, checking
 * placeholders as the text is typed. Selecting an item copies its template into the Edit
 * properties. Saving builds a new TextTemplate from those properties under _editId. New clears the
 * selection and sets _isNew, which keeps the editor shown through HasSelection. After a save or
 * delete, LoadAsync rebuilds the list from the service and reselects an item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Core.Domain;
using App.Core.Templates;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;

namespace App.Desktop.ViewModels;

/// <summary>
/// The standard text blocks for documents. <c>{placeholder}</c> in the text is filled in when the
/// document is produced; see <see cref="TextTemplateRenderer"/> for the current list.
/// </summary>
public sealed partial class TextTemplatesViewModel : EditorViewModel
{
    private readonly TextTemplateService _service;
    private readonly DialogService _dialogs;

    public TextTemplatesViewModel(TextTemplateService service, DialogService dialogs)
    {
        _service = service;
        _dialogs = dialogs;
        // Each known placeholder is wrapped in braces and the names are separated by two spaces,
        // so names a and b become "{a}  {b}" inside the help text.
        PlaceholderHelp = string.Format(
            Strings.Templates_PlaceholderHelp,
            string.Join("  ", TextTemplateRenderer.KnownPlaceholders.Select(p => "{" + p + "}")));
    }

    public ObservableCollection<TextTemplateListItem> Templates { get; } = [];
    public IReadOnlyList<Option<TextTemplateArea>> AreaOptions => Options.TextTemplateAreas;
    public string PlaceholderHelp { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial TextTemplateListItem? Selected { get; set; }

    /// <summary>
    /// Returns early on null so that New, which clears Selected first, can fill the Edit fields
    /// itself without them being overwritten here.
    /// </summary>
    partial void OnSelectedChanged(TextTemplateListItem? value)
    {
        if (value is null)
        {
            return;
        }
        _isNew = false;
        _editId = value.Template.Id;
        EditName = value.Template.Name;
        EditArea = value.Template.Area;
        EditText = value.Template.Text;
        EditIsDefault = value.Template.IsDefault;
        ClearMessages();
    }

    [ObservableProperty] public partial string EditName { get; set; } = "";
    [ObservableProperty] public partial TextTemplateArea EditArea { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnknownPlaceholderWarning))]
    public partial string EditText { get; set; } = "";

    [ObservableProperty] public partial bool EditIsDefault { get; set; }

    bool _isNew;
    Guid _editId;

    /// <summary>
    /// _isNew is a plain field, so a change to it reaches the view only when New raises this
    /// property by hand.
    /// </summary>
    public bool HasSelection => Selected is not null || _isNew;

    /// <summary>
    /// Works on what is being typed rather than what is saved, since this is the moment to notice a
    /// misspelled placeholder.
    /// </summary>
    public string? UnknownPlaceholderWarning
    {
        get
        {
            var unknown = TextTemplateRenderer.FindUnknownPlaceholders(EditText);
            // A null result and an empty result both give null, meaning no warning.
            return unknown is null || unknown.Count == 0
                ? null
                : string.Format(Strings.Templates_UnknownPlaceholders, string.Join(", ", unknown.Select(u => "{" + u + "}")));
        }
    }

    public async Task LoadAsync(Guid? select = null)
    {
        Templates.Clear();
        foreach (var template in await _service.ListAsync())
        {
            Templates.Add(new(template, Options.Label(Options.TextTemplateAreas, template.Area)));
        }
        // A null or unmatched id falls back to the first item. With an empty list, Selected
        // becomes null and the Edit fields keep their old values.
        Selected = Templates.FirstOrDefault(t => t.Template.Id == select) ?? Templates.FirstOrDefault();
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        _isNew = true;
        // The id is chosen here, so the first save creates the template under it and LoadAsync can
        // then reselect it by that id.
        _editId = Guid.NewGuid();
        EditName = Strings.Templates_NewName;
        EditArea = TextTemplateArea.OfferIntroduction;
        EditText = "";
        EditIsDefault = false;
        // Setting Selected to null above raised HasSelection while _isNew was still false, so it
        // is raised again now.
        OnPropertyChanged(nameof(HasSelection));
        ClearMessages();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        BindingFlush.AllWindows();
        var template = new TextTemplate
        {
            Id = _editId,
            Name = EditName,
            Area = EditArea,
            Text = EditText,
            IsDefault = EditIsDefault,
        };
        if (await RunAsync(() => _service.SaveAsync(template), Strings.Common_Saved))
        {
            _isNew = false;
            // LoadAsync reselects the item, and OnSelectedChanged then calls ClearMessages, so the
            // success message is kept here and restored afterwards.
            var message = SuccessMessage;
            await LoadAsync(template.Id);
            SuccessMessage = message;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // There is nothing stored to delete while an unsaved new template is being edited.
        if (_isNew || Selected is null)
        {
            return;
        }
        if (!await _dialogs.ConfirmAsync(Strings.Templates_DeleteTitle, string.Format(Strings.Templates_DeleteQuestion, Selected.Template.Name), Strings.Common_Delete))
        {
            return;
        }
        await RunAsync(() => _service.DeleteAsync(Selected.Template.Id), null);
        await LoadAsync();
    }
}
