/*
 * Opens a received e-invoice file as a modal, read-only window and lets the user write its XML to
 * a file of their choice. OpenAsync reads the bytes and parses them through IEInvoiceService,
 * turning a read or parse failure into a message string instead of a window. Only on success does
 * it build the view model, show the dialog and return null.
 */
using System.IO;
using System.Windows;
using App.Core.EInvoicing;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace App.Desktop.Views;

/// <summary>
/// Read-only view of a received e-invoice, with a way to keep the XRechnung for the books.
/// </summary>
public partial class EInvoiceViewerWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly EInvoiceViewerViewModel _viewModel;
    private readonly DialogService _dialogs;

    private EInvoiceViewerWindow(EInvoiceViewerViewModel viewModel, DialogService dialogs)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _dialogs = dialogs;
        DataContext = viewModel;
    }

    /// <summary>Reads <paramref name="path"/> and shows it. Returns a message if it could not be read.</summary>
    public static async Task<string?> OpenAsync(IServiceProvider services, string path)
    {
        // Declared outside the try so both remain assigned after it; each catch returns, so the
        // code below runs only with a parsed invoice.
        byte[] content;
        ReceivedInvoice invoice;
        try
        {
            content = await File.ReadAllBytesAsync(path);
            // Parsing runs through Task.Run so it happens off the UI thread; only the file name,
            // not the full path, is passed with the bytes.
            invoice = await Task.Run(() => services.GetRequiredService<IEInvoiceService>()
                .Read(content, Path.GetFileName(path)));
        }
        catch (EInvoiceReadException ex)
        {
            // A file that is not a readable e-invoice is logged at Information only, and its
            // exception message goes back to the caller for display.
            Log.Information(ex, "Not a readable e-invoice: {File}", Path.GetFileName(path));
            return ex.Message;
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "Could not read {File}", path);
            return Strings.EInvoice_FileUnreadable;
        }

        // The active window owns the dialog so it stays above whichever window opened it; with
        // none active, the main window is used.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        var window = new EInvoiceViewerWindow(new EInvoiceViewerViewModel(invoice, Path.GetFileName(path)),
            services.GetRequiredService<DialogService>()) { Owner = owner };
        window.ShowDialog();
        return null;
    }

    private void OnSaveXml(object sender, RoutedEventArgs e)
    {
        // The suggested name is the source file name with its extension swapped, so "invoice.pdf"
        // becomes "invoice.xml"; a null path skips writing.
        var path = _dialogs.SaveFile(DialogService.XmlFilter,
            Path.ChangeExtension(_viewModel.FileName, ".xml"));
        if (path != null)
        {
            try
            {
                File.WriteAllBytes(path, _viewModel.Invoice.Xml);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Could not write {File}", path);
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
