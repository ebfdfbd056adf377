/*
 * Prepares a document's email, lets the user edit it, then either sends it directly or hands it to
 * the mail program. LoadAsync composes either a first mail or a follow-up from the document,
 * copies its fields into the bound properties and attachment rows, and reads the account
 * configuration to set IsConfigured. Current snapshots the edited fields when a command runs.
 * After a successful handover, MarkAsync stamps the document as sent or followed up, ResultMessage
 * is set and CloseRequested asks the view to close. LoadAsync has to run first, because until then
 * the commands act on an empty Document.
 */
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Services;
using App.Desktop.Resources;
using App.Mail;
using App.Mail.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using System.Linq;

namespace App.Desktop.ViewModels;

/// <summary>
/// Backs the "send by email" dialog.
/// 
/// It builds the mail from the document and lets the user check, change or
/// discard it. Once something was actually handed over, the document is
/// marked as sent.
/// </summary>
public sealed partial class SendMailViewModel : EditorViewModel
{
    private readonly MailAccount _mail;
    private readonly DocumentService _documents;
    /// <summary>
    /// Replaced by LoadAsync; before that, marking and logging would use this empty document's Id
    /// and Number.
    /// </summary>
    private Document _document = new();

    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string _subject = "";
    [ObservableProperty] private string _body = "";
    [ObservableProperty] private bool _copyToSelf;
    /// <summary>
    /// NotifyPropertyChangedFor raises a change for IsNotConfigured as well, so bindings to that
    /// computed inverse refresh whenever IsConfigured changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotConfigured))]
    public partial bool IsConfigured { get; private set; }

    public SendMailViewModel(
        MailAccount account, DocumentService documents)
    {
        _mail = account;
        _documents = documents;
        Attachments = new ObservableCollection<AttachmentRow>();
    }

    public bool IsNotConfigured => !IsConfigured;
    public ObservableCollection<AttachmentRow> Attachments { get; }
    public string? ResultMessage { get; private set; }
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Whether the mail we prepared is a reminder rather than the first
    /// sending - it changes the status stamped afterwards.
    /// </summary>
    public bool IsFollowUp { get; private set; }

    public async Task LoadAsync(Document document, bool followUp = false)
    {
        _document = document;
        IsFollowUp = followUp;
        // The flag picks the compose call and is kept in IsFollowUp, so MarkAsync later stamps the
        // status that matches the kind of mail.
        var mail = followUp
            ? await _mail.ComposeFollowUpAsync(document)
            : await _mail.ComposeAsync(document);
        To = mail.To;
        Subject = mail.Subject;
        Body = mail.Body;
        CopyToSelf = mail.CopyToSelf;

        // Cleared first so that loading a second document does not keep the previous document's
        // attachments.
        Attachments.Clear();
        foreach (var attachment in mail.Attachments)
            Attachments.Add(new AttachmentRow(attachment));

        // Read after composing, so IsConfigured keeps its previous value, false on a fresh
        // instance, until this call returns.
        var config = await _mail.LoadAsync();
        IsConfigured = config.CanSendDirectly;
    }

    /// <summary>
    /// To and Subject are trimmed, Body is kept verbatim, and the attachments are copied into a new
    /// collection, so later edits to the rows do not change a mail that is already built.
    /// </summary>
    private OutgoingMail Current() => new(
        To.Trim(), Subject.Trim(), Body,
        [.. Attachments.Select(a => a.Attachment)],
        CopyToSelf);

    [RelayCommand]
    private async Task SendAsync()
    {
        // A recipient of only spaces, such as "   ", is rejected here before IsBusy is set or
        // anything is sent.
        if (string.IsNullOrWhiteSpace(To))
        {
            ShowErrors(new[] { Strings.SendMail_ToMissing });
            return;
        }
        ClearMessages();
        IsBusy = true;
        try
        {
            var mail = Current();
            await _mail.SendAsync(mail);
            // Reached only if SendAsync returned without throwing, so the document is marked only
            // after the mail was handed over.
            await MarkAsync(MailAccount.ViaSmtp, mail.To);
            ResultMessage = string.Format(Strings.SendMail_Sent, mail.To);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (MailException e)
        {
            Log.Warning(e, "Sending document {Number} failed", _document.Number);
            ShowErrors(new[] { e.Message });
        }
        catch (Exception e)
        {
            Log.Error(e, "Sending document {Number} failed", _document.Number);
            ShowErrors(new[] { MailTexts.Error_Unknown });
        }
        finally
        {
            // Runs on success and on both catch paths, so the busy state never stays set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenInMailProgramAsync()
    {
        // Unlike SendAsync, this path has no recipient check and does not set IsBusy, so an empty
        // To still opens a draft.
        ClearMessages();
        try
        {
            var mail = Current();
            await _mail.OpenInMailProgramAsync(mail);
            // For example, if To is "" or "  ", the document is recorded as handed to the mail
            // program with "-" as the recipient.
            await MarkAsync(MailAccount.ViaMailProgram,
                string.IsNullOrWhiteSpace(mail.To) ? "-" : mail.To);
            ResultMessage = Strings.SendMail_DraftOpened;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (MailException e)
        {
            // Mail errors reach the user without being logged; only unexpected exceptions are
            // logged.
            ShowErrors(new[] { e.Message });
        }
        catch (Exception e)
        {
            Log.Error(e, "Opening mail draft failed");
            ShowErrors(new[] { Strings.SendMail_DraftFailed });
        }
    }

    /// <summary>
    /// via is MailAccount.ViaSmtp or MailAccount.ViaMailProgram, and recipient is the text the
    /// caller chose to record.
    /// </summary>
    private Task MarkAsync(string via, string recipient) =>
        IsFollowUp
            ? _documents.MarkFollowedUpAsync(_document.Id, via, recipient)
            : _documents.MarkSentAsync(_document.Id, via, recipient);

    /// <summary>
    /// Only asks the view to close: the document is not marked and ResultMessage keeps its earlier
    /// value.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
