/*
 * Wraps the Win32 file and folder dialogs and WPF-UI message boxes behind methods that return
 * plain results: a path or null, a possibly empty path list, or a bool for confirmation. Every
 * dialog is parented to Owner, which picks the application's currently active window or falls back
 * to the main window. The filter constants use the "label|patterns" format and are passed by
 * callers into OpenFile, OpenFiles or SaveFile.
 */
using Microsoft.Win32;
using Wpf.Ui.Controls;
using App.Desktop.Resources;

namespace App.Desktop.Services;

/// <summary>
/// Einheitliche Dateidialoge. Funktionale Filter sind Daten und bleiben davon unberührt.
/// </summary>
public sealed class DialogService
{
    /// <summary>
    /// The label before the pipe can list fewer extensions than the patterns after it; here *.xlsm
    /// and *.txt are accepted without being shown.
    /// </summary>
    public const string ExcelFilter = "Excel- oder CSV-Datei (*.xlsx;*.csv)|*.xlsx;*.xlsm;*.csv;*.txt";
    public const string ImageFilter = "Bilder (*.png;*.jpg)|*.png;*.jpg;*.jpeg";
    public const string BackupFilter = "Datensicherung (*.zip)|*.zip";
    public const string PdfFilter = "PDF-Datei (*.pdf)|*.pdf";
    public const string ExcelSaveFilter = "Excel-Datei (*.xlsx)|*.xlsx";
    public const string XmlFilter = "XRechnung (*.xml)|*.xml";
    public const string EInvoiceFilter = "E-Rechnung (*.xml;*.pdf)|*.xml;*.pdf";
    public const string ReceiptFilter = "Beleg (*.pdf;*.jpg;*.png;*.xml)|*.pdf;*.jpg;*.jpeg;*.png;*.xml";
    public const string ZipFilter = "ZIP-Datei (*.zip)|*.zip";
    public const string WordFilter = "Word-Dokument (*.docx)|*.docx";
    /// <summary>
    /// Also accepts *.camt, *.sta and *.txt, which the label does not mention.
    /// </summary>
    public const string BankStatementFilter =
        "Kontoauszug (*.xml;*.csv;*.zip)|*.xml;*.csv;*.zip;*.camt;*.sta;*.txt";
    public const string PhotoFilter = "Fotos (*.jpg;*.png;*.bmp;*.gif;*.tif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff";

    public string? OpenFile(string filter, string? title = null)
    {
        // CheckFileExists makes the dialog reject names of files that do not exist.
        var dialog = new OpenFileDialog { Filter = filter, Title = title ?? "", CheckFileExists = true };
        // ShowDialog returns bool?, and only an explicit true counts, so cancelling yields null.
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> OpenFiles(string filter, string? title = null)
    {
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            Title = title ?? "",
            CheckFileExists = true,
            Multiselect = true,
        };
        // On cancel this returns an empty array rather than null, so callers can iterate the
        // result directly.
        return dialog.ShowDialog(Owner) == true ? dialog.FileNames : [];
    }

    public string? SaveFile(string filter, string defaultFileName)
    {
        // AddExtension appends the selected filter's extension when the typed name has none, e.g.
        // "Rechnung" with PdfFilter becomes "Rechnung.pdf".
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultFileName,
            AddExtension = true,
        };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    public async Task ShowInfoAsync(string title, string message)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = message,
            CloseButtonText = Strings.Common_Ok,
            Owner = Owner,
        };
        // The result is discarded because the box offers only a close button.
        await box.ShowDialogAsync();
    }

    /// <summary>
    /// Reuses the info box with the fixed error title.
    /// </summary>
    public Task ShowErrorAsync(string message) => ShowInfoAsync(Strings.Error_Title, message);

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirmText,
            CloseButtonText = Strings.Common_Cancel,
            Owner = Owner,
        };
        // Only the primary button counts as confirmation; the cancel button or closing the box
        // gives false.
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }

    /// Das aktuell aktive Fenster, ersatzweise das Hauptfenster.
    private static System.Windows.Window? Owner =>
        System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;
}
