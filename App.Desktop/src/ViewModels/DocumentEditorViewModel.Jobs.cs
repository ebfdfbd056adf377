using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Validation;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// The document jobs of the editor's buttons and "More" menu: finalize, preview, PDF and
/// e-invoice, print, mail, follow-up documents, billing of an order, costing markups.
/// </summary>
public sealed partial class DocumentEditorViewModel
{
    // --- What the document allows ----------------------------------------------------------

    private bool IsFinal => _document.IsFinalized;
    /// <summary>
    /// An accepted offer still counts as open; only a rejected or cancelled one drops out of
    /// ordering and billing.
    /// </summary>
    private bool IsOpenOrder => IsFinal && _document.Type is DocumentType.Offer or DocumentType.OrderConfirmation
        && _document.Status is not (DocumentStatus.Rejected or DocumentStatus.Cancelled);
    /// <summary>
    /// An invoice that a later cancellation points to through CancelledById is no longer live, even
    /// if its own status was never set to Cancelled.
    /// </summary>
    private bool IsLiveInvoice => IsFinal && _document.Type == DocumentType.Invoice
        && _document.Status != DocumentStatus.Cancelled && _document.CancelledById is null;

    public bool CanFinalize => IsDraft;
    public bool CanDelete => IsDraft;
    public bool CanOpenPdf => IsFinal;
    public bool CanSendMail => IsFinal && _document.Status != DocumentStatus.Cancelled;
    public bool CanCopy => _document.Type != DocumentType.Reminder;
    public bool CanCreateRevision => IsFinal && IsOffer;
    /// <summary>
    /// Once an offer is accepted or rejected, neither decision is offered again.
    /// </summary>
    public bool CanDecideOffer => IsFinal && IsOffer && _document.Status is DocumentStatus.Finalized or DocumentStatus.Sent;
    public bool CanCreateOrderConfirmation => IsOpenOrder && IsOffer;
    public bool CanBill => IsOpenOrder;
    public bool CanCancel => IsLiveInvoice;
    public bool CanSetUpRecurring => IsFinal && IsInvoice && _document.Kind is InvoiceKind.Standard or InvoiceKind.Flat;

    // --- Finalize ----------------------------------------------------------------------------

    [RelayCommand]
    private async Task FinalizeAsync()
    {
        if (!IsDraft) return;
        ClearMessages();
        // The licence decides first; the service checks it again.
        if (_license.FinalizeBlockedReason() is { } blocked)
        {
            ShowErrors([blocked]);
            return;
        }
        // The correction arm must stay above the plain invoice arm, because switch arms are tried
        // in order and the plain arm would catch corrections too.
        var question = _document.Type switch
        {
            DocumentType.Reminder => Strings.Doc_FinalizeQuestionReminder,
            DocumentType.Invoice when _document.CorrectionOfId is not null => Strings.Doc_FinalizeQuestionCorrection,
            DocumentType.Invoice or DocumentType.Cancellation => Strings.Doc_FinalizeQuestionInvoice,
            _ => Strings.Doc_FinalizeQuestionOther,
        };
        if (!await _dialogs.ConfirmAsync(Strings.Doc_FinalizeTitle, question, Strings.Doc_Finalize)) return;
        // The form is stored before the service finalizes, so the finalized document is exactly
        // what the user sees; a failed save stops here.
        if (!await SaveCoreAsync()) return;

        // While IsBusy is set, the autosave tick skips its save.
        IsBusy = true;
        try
        {
            await _documents.FinalizeAsync(_document.Id);
        }
        catch (DomainValidationException ex)
        {
            ShowErrors(ex.Errors.Select(e => e.Message));
            return;
        }
        catch (KleinunternehmerLimitExceededException ex)
        {
            // The small-business limit is reported in a dialog, not in the error list.
            await _dialogs.ShowInfoAsync(Strings.Doc_KleinunternehmerTitle, ex.Message);
            return;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Finalizing document {Id} failed", _document.Id);
            ShowErrors([Strings.Doc_FinalizeFailed]);
            return;
        }
        finally
        {
            IsBusy = false;
        }
        Changed = true;
        // The reload switches the form to read-only and clears messages, so the success text must
        // come after it.
        await LoadAsync(_document.Id);
        SuccessMessage = Strings.Doc_Finalized;
    }

    // --- Preview, PDF, print -------------------------------------------------------------------

    /// <summary>Page images of the preview panel (PNG).</summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    [ObservableProperty] public partial bool IsPreviewOpen { get; set; }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        // A second press closes the panel instead of rendering again.
        if (IsPreviewOpen)
        {
            IsPreviewOpen = false;
            return;
        }
        BindingFlush.AllWindows();
        IReadOnlyList<byte[]> pages = [];
        // The preview is built from the unsaved form; on failure the old pages and panel state
        // stay as they were.
        if (!await RunAsync(async () => pages = await _documents.PreviewAsync(BuildDocument()))) return;
        PreviewPages.Clear();
        foreach (var page in pages) PreviewPages.Add(page);
        IsPreviewOpen = true;
    }

    [RelayCommand]
    private void OpenPdf()
    {
        ClearMessages();
        var path = _documents.PdfPath(_document);
        if (path is null || !File.Exists(path))
        {
            ShowErrors([Strings.Doc_PdfMissing]);
            return;
        }
        // With UseShellExecute the PDF opens in the program associated with the file type rather
        // than being run as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        BindingFlush.AllWindows();
        ClearMessages();
        try
        {
            // Rendered at the printer's resolution rather than the preview's default.
            var pages = await _documents.PreviewAsync(BuildDocument(), DocumentPrinter.Dpi);
            DocumentPrinter.Print(pages, Title);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Printing document {Id} failed", _document.Id);
            ShowErrors([Strings.Doc_PrintFailed]);
        }
    }

    /// <summary>
    /// Copies the stored file of a finalized document: the XML of an XRechnung, else the PDF
    /// (a ZUGFeRD PDF carries its XML inside).
    /// </summary>
    [RelayCommand]
    private void SaveAs()
    {
        ClearMessages();
        // An XML path that is returned but missing on disk does not fall back to the PDF.
        var xml = _document.InvoiceFormat == InvoiceFormat.XRechnung ? _documents.XmlPath(_document) : null;
        var source = xml ?? _documents.PdfPath(_document);
        if (source is null || !File.Exists(source))
        {
            ShowErrors([Strings.Doc_PdfMissing]);
            return;
        }
        // The filter follows which file is copied: XML only when an XML path was found.
        var target = _dialogs.SaveFile(xml is null ? DialogService.PdfFilter : DialogService.XmlFilter, Path.GetFileName(source));
        if (target is null) return;
        try
        {
            File.Copy(source, target, overwrite: true);
            SuccessMessage = string.Format(Strings.Doc_SavedAs, target);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Saving {Source} as {Target} failed", source, target);
            ShowErrors([Strings.Doc_SaveAsFailed]);
        }
    }

    [RelayCommand]
    private async Task SendMailAsync()
    {
        if (!IsFinal) return;
        var result = await SendMailWindow.ShowAsync(_services, _document);
        // Null means the mail window was closed without sending; otherwise the result is the text
        // to show.
        if (result is null) return;
        Changed = true;
        await LoadAsync(_document.Id);
        SuccessMessage = result;
    }

    // --- Follow-up documents ------------------------------------------------------------------

    /// <summary>Saves the current draft, then shows the new document in this window.</summary>
    private async Task OpenOtherAsync(Guid id)
    {
        Changed = true;
        // Does nothing unless the form changed since the last save, so after SaveCoreAsync it does
        // not store twice.
        await SaveQuietlyAsync();
        OpenOtherRequested?.Invoke(this, id);
    }

    /// <summary>Runs a job that yields a document and opens that document.</summary>
    private async Task<bool> CreateAndOpenAsync(Func<Task<Document>> create)
    {
        if (!await SaveCoreAsync()) return false;
        Document? created = null;
        // When RunAsync reports success the lambda has run to the end, so created is set.
        if (!await RunAsync(async () => created = await create())) return false;
        await OpenOtherAsync(created!.Id);
        return true;
    }

    [RelayCommand]
    private Task CopyAsync() => CreateAndOpenAsync(async () =>
    {
        // Built from the form, so unsaved edits go into the copy, which is dated today and stored
        // as a new draft.
        var copy = DocumentFactory.Copy(BuildDocument(), DateOnly.FromDateTime(DateTime.Today));
        await _documents.SaveDraftAsync(copy);
        return copy;
    });

    [RelayCommand]
    private Task CreateRevisionAsync() => CreateAndOpenAsync(() => _documents.CreateRevisionAsync(_document.Id));

    [RelayCommand]
    private Task CreateOrderConfirmationAsync() => DeriveAsync(DocumentType.OrderConfirmation);

    [RelayCommand]
    private Task CreateInvoiceAsync() => DeriveAsync(DocumentType.Invoice);

    /// <summary>Optional and alternative lines go over only where the user ticks them.</summary>
    private async Task DeriveAsync(DocumentType target)
    {
        if (!IsOpenOrder) return;
        // Null means the user cancelled; an empty set means no optional lines and the job goes on.
        if (AskOptionalLines() is not { } accepted) return;
        await CreateAndOpenAsync(() => _documents.DeriveAsync(_document.Id, target, accepted));
    }

    /// <summary>The accepted optional lines; empty when there are none, null when cancelled.</summary>
    private IReadOnlyCollection<Guid>? AskOptionalLines()
    {
        var optional = _document.Lines.Where(l => l.Kind is LineKind.Optional or LineKind.Alternative).ToList();
        return optional.Count == 0 ? [] : OptionalLinesWindow.Ask(optional);
    }

    [RelayCommand]
    private Task MarkAcceptedAsync() => DecideOfferAsync(DocumentStatus.Accepted, Strings.FollowUp_MarkedAccepted);

    [RelayCommand]
    private Task MarkRejectedAsync() => DecideOfferAsync(DocumentStatus.Rejected, Strings.FollowUp_MarkedRejected);

    private async Task DecideOfferAsync(DocumentStatus status, string done)
    {
        if (!CanDecideOffer) return;
        if (!await RunAsync(() => _documents.SetStatusAsync(_document.Id, status))) return;
        Changed = true;
        await LoadAsync(_document.Id);
        SuccessMessage = done;
    }

    /// <summary>Cancels a finalized invoice; the finalized cancellation invoice is shown.</summary>
    [RelayCommand]
    private async Task CancelInvoiceAsync()
    {
        if (!IsLiveInvoice
            || !await _dialogs.ConfirmAsync(Strings.Doc_CancelTitle, Strings.Doc_CancelQuestion, Strings.Doc_CancelConfirm))
            return;
        await CreateAndOpenAsync(() => _documents.CancelAsync(_document.Id));
    }

    /// <summary>Cancels the invoice and opens a corrected copy as draft.</summary>
    [RelayCommand]
    private async Task CorrectAsync()
    {
        if (!IsLiveInvoice
            || !await _dialogs.ConfirmAsync(Strings.Doc_CorrectTitle,
                string.Format(Strings.Doc_CorrectQuestion, _document.Number), Strings.Doc_CorrectConfirm))
            return;
        // The invoice is cancelled at once; the corrected copy opens as a draft.
        if (await CreateAndOpenAsync(() => _documents.CreateCorrectionAsync(_document.Id)))
            SuccessMessage = Strings.Doc_CorrectionDone;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (!IsDraft || !await _dialogs.ConfirmAsync(Strings.Doc_DeleteTitle, Strings.Doc_DeleteQuestion, Strings.Common_Delete))
            return;
        // Set before anything else so neither the autosave tick nor a closing save stores the
        // deleted draft again.
        _deleted = true;
        StopTimers();
        Changed = true;
        // The lambda keeps this id instead of reading _document later.
        var id = _document.Id;
        await _undo.DeleteAsync(id, Strings.Undo_DraftDeleted, () => _documents.DeleteDraftAsync(id));
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Billing of an order --------------------------------------------------------------------

    /// <summary>The billing dialog with the progress mode preselected.</summary>
    [RelayCommand]
    private Task BillAsync() => BillInModeAsync(BillingMode.Progress);

    [RelayCommand]
    private async Task CreateProgressAsync()
    {
        if (!CanBill) return;
        if (await ProgressInvoiceWindow.AskAsync(_services, _document) is { } id)
            await OpenOtherAsync(id);
    }

    [RelayCommand]
    private Task CreatePartialAsync() => BillInModeAsync(BillingMode.Partial);

    [RelayCommand]
    private Task CreateFinalAsync() => BillInModeAsync(BillingMode.Final);

    private async Task BillInModeAsync(BillingMode mode)
    {
        if (!CanBill) return;
        var (createdId, chosen) = await BillingWindow.AskAsync(_services, _document, mode);
        // The billing window either created the invoice itself or returns a mode that needs work
        // here; any other mode without an id ends the job.
        if (createdId is { } id)
        {
            await OpenOtherAsync(id);
            return;
        }
        switch (chosen)
        {
            case BillingMode.Full:
                await DeriveAsync(DocumentType.Invoice);
                break;
            case BillingMode.Final:
                await CreateFinalInvoiceAsync();
                break;
        }
    }

    /// <summary>
    /// The final invoice deducts the finalized invoices of the order. Invoices still unpaid are
    /// either deducted or cancelled first, as the user decides.
    /// </summary>
    private async Task CreateFinalInvoiceAsync()
    {
        var invoices = await _documents.GetProjectInvoicesAsync(_document.Id);
        // Only finalized invoices that are not paid are offered for cancelling.
        var unpaid = invoices.Where(i => i.Invoice.IsFinalized && !i.State.IsPaid).ToList();
        IReadOnlyCollection<Guid> cancel = [];
        if (unpaid.Count > 0)
        {
            if (UnpaidInvoicesWindow.Ask(unpaid) is not { } chosen) return;
            cancel = chosen;
        }
        // Both questions come before the job, so cancelling either one stores nothing.
        if (AskOptionalLines() is not { } accepted) return;
        await CreateAndOpenAsync(async () =>
        {
            // Cancellations run before the final invoice is built, so it deducts only the invoices
            // left standing; if one fails, the earlier ones in this loop are not undone here.
            foreach (var id in cancel) await _documents.CancelAsync(id);
            return await _documents.CreateFinalInvoiceAsync(_document.Id, accepted);
        });
    }

    // --- Recurring invoice, markups ---------------------------------------------------------------

    [RelayCommand]
    private async Task SetUpRecurringAsync()
    {
        if (!CanSetUpRecurring) return;
        if (await RecurringInvoiceWindow.AskAsync(_services, _document) is { } message)
        {
            Changed = true;
            SuccessMessage = message;
        }
    }

    /// <summary>Re-prices the lines of each cost kind to the markup the user sets over their cost.</summary>
    [RelayCommand]
    private void SetMarkups()
    {
        if (!IsDraft) return;
        var costing = Costing.Calculate(BuildDocument());
        var current = costing.Rows.ToDictionary(r => r.Kind, r => r.MarkupPercent);
        if (MarkupWindow.Ask(current) is not { } markups) return;
        foreach (var row in Lines)
        {
            // Each line is converted on its own so only the rows whose price ApplyMarkup changed
            // get a new unit price.
            var line = row.ToLine();
            foreach (var (kind, percent) in markups)
                if (Costing.ApplyMarkup([line], kind, percent) > 0)
                    row.UnitPrice = line.UnitPrice;
        }
    }
}
