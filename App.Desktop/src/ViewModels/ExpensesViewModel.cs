/*
 * Runs the expense list: it loads expenses for a chosen period and search text, lists files
 * waiting in an inbox folder, and opens the editor window for new, chosen, dropped or inbox files.
 * LoadAsync is the central reload. Setting Period, a debounced search change, an undo change and
 * every editor run that saved something all lead back to it. A FileSystemWatcher on the inbox
 * folder reloads only the inbox part, marshalled onto the UI thread. Dispose stops the pending
 * search delay, the watcher and the undo subscription.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using App.Core.Settings;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// The expense list: period filter, search, files dropped or chosen, and the inbox folder whose new
/// files are taken over as expenses.
/// </summary>
public sealed partial class ExpensesViewModel(
    ExpenseService service,
    ISettingsStore settings,
    DialogService dialogs,
    UndoService undo,
    IServiceProvider services) : ObservableObject, IDisposable
{
    /// <summary>
    /// The latest pending search delay; each new keystroke cancels the one before.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    private FileSystemWatcher? _inboxWatcher;
    /// <summary>
    /// LoadAsync runs many times, so this flag keeps the undo handler from being added twice.
    /// </summary>
    private bool _listensToUndo;

    public BulkObservableCollection<ExpenseListItem> Expenses { get; } = [];

    public ObservableCollection<InboxFile> InboxFiles { get; } = [];

    public IReadOnlyList<Option<ExpensePeriod>> Periods { get; } =
    [
        new(ExpensePeriod.ThisMonth, Strings.Period_ThisMonth),
        new(ExpensePeriod.LastMonth, Strings.Period_LastMonth),
        new(ExpensePeriod.ThisYear, Strings.Period_ThisYear),
        new(ExpensePeriod.All, Strings.Period_All),
    ];

    [ObservableProperty] public partial Option<ExpensePeriod>? Period { get; set; }
    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial ExpenseListItem? Selected { get; set; }
    [ObservableProperty] public partial string? ErrorMessage { get; set; }
    [ObservableProperty] public partial string CountText { get; private set; } = "";
    [ObservableProperty] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string InboxText { get; private set; } = "";

    /// <summary>Loads the list for the current period and search, and the inbox files.</summary>
    public async Task LoadAsync()
    {
        if (!_listensToUndo)
        {
            _listensToUndo = true;
            // A weak handler, so the undo service does not keep this view model alive; Dispose
            // removes it.
            WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
        }

        // Setting the period runs its change handler, which loads again.
        if (Period is null)
        {
            // Periods[2] is ThisYear, the default period; returning avoids a second load next to
            // the one the change handler starts.
            Period = Periods[2];
            return;
        }

        var (from, to) = Range(Period.Value, DateOnly.FromDateTime(DateTime.Today));
        // Expenses whose deletion is still pending in the undo service are hidden, so a deleted
        // expense leaves the list at once.
        var items = (await service.ListAsync(from, to, Search)).Where(i => !undo.IsPending(i.Id)).ToList();
        Expenses.ReplaceAll(items);
        CountText = string.Format(CultureInfo.CurrentCulture, "{0} {1} · {2}", items.Count, Strings.Expenses_Count,
            items.Sum(i => i.Gross).ToString("#,##0.00 €", CultureInfo.CurrentCulture));
        // A search without results does not count as empty, so the empty-state view shows only
        // when there are no expenses at all.
        IsEmpty = items.Count == 0 && string.IsNullOrWhiteSpace(Search);
        await LoadInboxAsync();
    }

    private async Task LoadInboxAsync()
    {
        // null when no inbox folder has been set.
        var folder = await settings.GetAsync<string?>(SettingKeys.ExpenseInboxFolder, null);
        var files = await service.ListInboxAsync(folder);
        InboxFiles.Clear();
        foreach (var file in files)
            InboxFiles.Add(file);
        InboxText = string.IsNullOrWhiteSpace(folder) ? Strings.Inbox_NotSet
            : files.Count == 0 ? Strings.Inbox_Empty
            : $"{Strings.Inbox_New} ({files.Count})";
        // Called after every inbox load; the watcher is recreated only when the folder differs.
        Watch(folder);
    }

    /// <summary>Watches the inbox folder, so files saved into it appear without a reload.</summary>
    private void Watch(string? folder)
    {
        // The same path returns early; with no folder set and no watcher, null equals null and
        // nothing changes.
        if (_inboxWatcher?.Path == folder)
            return;
        _inboxWatcher?.Dispose();
        _inboxWatcher = null;
        // A blank or missing folder leaves no watcher.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;
        // Only created, renamed and deleted files trigger a reload; a change to an existing file's
        // content does not.
        _inboxWatcher = new FileSystemWatcher(folder) { EnableRaisingEvents = true };
        _inboxWatcher.Created += OnInboxChanged;
        _inboxWatcher.Renamed += OnInboxChanged;
        _inboxWatcher.Deleted += OnInboxChanged;
    }

    /// <summary>The watcher reports on a worker thread; the list is reloaded on the UI thread.</summary>
    private void OnInboxChanged(object sender, FileSystemEventArgs e) =>
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await LoadInboxAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Reading the inbox folder failed");
            }
        });

    /// <summary>
    /// An undo or a confirmed deletion changes which items are pending, so the whole list is
    /// reloaded.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();

    /// <summary>The dates of a period; an open end is null.</summary>
    private static (DateOnly? From, DateOnly? To) Range(ExpensePeriod period, DateOnly today)
    {
        // The first of the current month; for any day in March, LastMonth spans from 1 February to
        // the day before 1 March.
        var month = new DateOnly(today.Year, today.Month, 1);
        return period switch
        {
            ExpensePeriod.ThisMonth => (month, null),
            ExpensePeriod.LastMonth => (month.AddMonths(-1), month.AddDays(-1)),
            ExpensePeriod.ThisYear => (new DateOnly(today.Year, 1, 1), null),
            _ => (null, null),
        };
    }

    /// <summary>
    /// Not awaited; any period change reloads with the current search.
    /// </summary>
    partial void OnPeriodChanged(Option<ExpensePeriod>? value) => _ = LoadAsync();

    partial void OnSearchChanged(string value) => _ = ReloadDelayedAsync();

    private async Task ReloadDelayedAsync()
    {
        // Each keystroke cancels the previous delay, so only text left unchanged for 250 ms leads
        // to a load.
        _searchDelay?.Cancel();
        var cancel = _searchDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cancel.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Opens the editor for each file in turn; unsupported files are reported.</summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        ErrorMessage = null;
        // Tracks whether any editor saved, so the list is reloaded once after all files instead of
        // after each one.
        var saved = false;
        foreach (var path in paths)
        {
            if (!File.Exists(path) || !ExpenseService.IsAllowed(path))
            {
                // Processing continues with the next file; only the name of the last unsupported
                // file stays in the message.
                ErrorMessage = Strings.Expenses_FileNotSupported + " " + Path.GetFileName(path);
                continue;
            }

            // Editors open one after another, each awaited before the next file.
            saved |= await ExpenseEditorWindow.OpenAsync(services, null, path);
        }

        if (saved)
            await LoadAsync();
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (await ExpenseEditorWindow.OpenAsync(services, null))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(ExpenseListItem? item)
    {
        // A command parameter wins; otherwise the selected row is edited.
        item ??= Selected;
        if (item is not null && await ExpenseEditorWindow.OpenAsync(services, item.Id))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task ChooseFilesAsync()
    {
        var files = dialogs.OpenFiles(DialogService.ReceiptFilter, Strings.Expense_ChooseFile);
        // An empty result means the dialog chose nothing, and nothing is added.
        if (files.Count > 0)
            await AddFilesAsync(files);
    }

    /// <summary>Shows a received e-invoice in the viewer; a file that isn't one shows its message.</summary>
    [RelayCommand]
    private async Task OpenEInvoiceAsync()
    {
        if (dialogs.OpenFile(DialogService.EInvoiceFilter, Strings.EInvoice_Open) is { } path)
            ErrorMessage = await EInvoiceViewerWindow.OpenAsync(services, path);
    }

    [RelayCommand]
    private async Task ChooseInboxAsync()
    {
        if (dialogs.PickFolder(Strings.Inbox_ChooseTitle) is not { } folder)
            return;
        // Stored first, so LoadInboxAsync reads the new folder back and moves the watcher to it.
        await settings.SetAsync<string?>(SettingKeys.ExpenseInboxFolder, folder);
        await LoadInboxAsync();
    }

    /// <summary>Takes an inbox file over as an expense; the editor moves it aside once saved.</summary>
    [RelayCommand]
    private async Task TakeOverAsync(InboxFile? file)
    {
        // After a save, the editor moves the file aside, and the reload drops it from the inbox
        // list.
        if (file is not null && await ExpenseEditorWindow.OpenAsync(services, null, inboxFile: file.Path))
            await LoadAsync();
    }

    public void Dispose()
    {
        // Cancelling stops a pending search delay from loading into a disposed view model.
        _searchDelay?.Cancel();
        _inboxWatcher?.Dispose();
        _inboxWatcher = null;
        if (_listensToUndo)
        {
            _listensToUndo = false;
            WeakEventManager<UndoService, EventArgs>.RemoveHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
        }
    }
}
