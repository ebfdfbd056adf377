using System.Collections.ObjectModel;
using App.Core.Documents;
using App.Data.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Offers waiting for an answer: open one in the editor or ask the customer again by mail.
/// </summary>
public sealed partial class FollowUpViewModel(DocumentService documents, IServiceProvider services) : EditorViewModel
{
    /// <summary>Days since the last contact after which an offer is listed, as on the start page.</summary>
    private const int Days = OfferFollowUp.DefaultDays;

    public ObservableCollection<FollowUpRow> Items { get; } = [];

    [ObservableProperty]
    public partial FollowUpRow? Selected { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; private set; }

    /// <summary>True once an offer was opened and changed or followed up; the caller reloads then.</summary>
    public bool Changed { get; private set; }

    public async Task LoadAsync()
    {
        var items = await documents.ListOfferFollowUpsAsync(Days);
        Items.Clear();
        foreach (var item in items)
            Items.Add(new FollowUpRow(item));
        IsEmpty = Items.Count == 0;
    }

    [RelayCommand]
    private async Task OpenAsync(FollowUpRow? row)
    {
        row ??= Selected;
        if (row is not null && DocumentEditorWindow.Open(services, row.Item.Offer.Id))
        {
            Changed = true;
            await LoadAsync();
        }
    }

    /// <summary>Sends the follow-up mail; the offer is stamped as followed up and leaves the list.</summary>
    [RelayCommand]
    private async Task AskAsync(FollowUpRow? row)
    {
        row ??= Selected;
        if (row is null || await SendMailWindow.ShowAsync(services, row.Item.Offer, followUp: true) is not { } message)
            return;
        Changed = true;
        await LoadAsync();
        SuccessMessage = message;
    }
}
