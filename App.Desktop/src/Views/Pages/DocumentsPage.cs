/*
 * Builds the offer and invoice pages from one list control and one view model type. The base page
 * first initializes the view model for its section, then copies its title and configures the
 * list's buttons and columns. When the page loads, a new-document request taken from the navigator
 * is created before the list loads. Row activation in the list opens the selected document through
 * the view model's command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using App.Core.Domain;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.ViewModels;
using App.Desktop.Views.Controls;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.Views.Pages;

public partial class DocumentListView : UserControl
{
    public DocumentListView() => this.InitializeComponent();

    /// <summary>
    /// Null whenever the DataContext is not a DocumentsViewModel; both row handlers then do
    /// nothing.
    /// </summary>
    private DocumentsViewModel? ViewModel => this.DataContext as DocumentsViewModel;

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (this.ViewModel?.Selected is { } row)
            this.ViewModel.OpenCommand.Execute(row);
    }

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && this.ViewModel?.Selected is { } row)
        {
            e.Handled = true;
            this.ViewModel.OpenCommand.Execute(row);
        }
    }

    // Offers and invoices share the list; only the new-button label and the convert column differ.
    internal void Configure(bool offers)
    {
        EmptyNewButton.Content = offers ? Strings.Offers_New : Strings.Invoices_New;
        ConvertColumn.Visibility = offers ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Follow-ups belong to offers; payments, corrections and flat-rate invoices to invoices.
        FollowUpButton.Visibility = ConvertColumn.Visibility;
        // The chained assignment gives these five invoice-only buttons one shared visibility, the
        // inverse of the convert column and follow-up button.
        OpenItemsButton.Visibility = BankImportButton.Visibility = PaymentButton.Visibility = CorrectButton.Visibility = NewFlatButton.Visibility =
            offers ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}

/// <summary>Shared base for the document sections — one list, two titles.</summary>
public abstract class DocumentsPageBase : Page
{
    protected DocumentsPageBase(DocumentsViewModel viewModel, Navigator navigator, bool offers)
    {
        // The view model is set up for its section before its Title is read and before the list
        // view is bound to it.
        viewModel.Initialize(offers);
        this.Title = viewModel.Title;
        PageLayout.UseOwnScrolling(this);
        DocumentListView view = new() { DataContext = viewModel };
        view.Configure(offers);
        this.Content = view;
        this.Loaded += async (_, _) =>
        {
            // A new-document request passed on navigation is created before the list loads.
            if (navigator.TakeParameter() is NewDocumentRequest request)
                await viewModel.CreateAsync(request.Type, request.Kind);
            await viewModel.LoadAsync();
        };
    }

    /// <summary>
    /// Kind defaults to Standard, so a request that names only the document type gets a standard
    /// kind.
    /// </summary>
    public sealed record NewDocumentRequest(DocumentType Type, InvoiceKind Kind = InvoiceKind.Standard);
}

/// <summary>
/// The offers section: the shared list, with offer-only controls shown.
/// </summary>
public sealed class OffersPage : DocumentsPageBase
{
    public OffersPage(DocumentsViewModel viewModel, Navigator navigator) : base(viewModel, navigator, offers: true)
    {
    }
}

/// <summary>
/// The invoices section: the same list, with invoice-only buttons shown.
/// </summary>
public sealed class InvoicesPage : DocumentsPageBase
{
    public InvoicesPage(DocumentsViewModel viewModel, Navigator navigator) : base(viewModel, navigator, offers: false)
    {
    }
}
