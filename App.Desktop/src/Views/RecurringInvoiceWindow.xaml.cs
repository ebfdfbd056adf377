/*
 * Builds a recurring-invoice schedule from a template invoice in a modal dialog and saves it
 * through RecurringInvoiceService. The constructor prefills the name, a monthly interval and the
 * next date. OnSave assembles the entity from the controls, then either closes with a confirmation
 * message or keeps the dialog open and shows an error bar. AskAsync shows the dialog synchronously
 * and returns that message, which stays null when the dialog closes without a successful save.
 */
using System.Windows;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Core.Validation;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Creates a recurring-invoice schedule from an existing invoice.
/// </summary>
public partial class RecurringInvoiceWindow : FluentWindow
{
    private readonly RecurringInvoiceService _service;
    private readonly Document _template;

    private RecurringInvoiceWindow(RecurringInvoiceService service, Document template)
    {
        InitializeComponent();
        _service = service;
        _template = template;

        NameBox.Text = template.Subject;
        IntervalBox.SelectedValue = RecurrenceInterval.Monthly;
        var servicePeriodEnd = template.ServicePeriodEnd ?? template.ServiceDate ?? template.Date;
        // The next date is the first day of the month after the service period end, falling back
        // to the service date and then the invoice date; an end in mid-March gives the first of
        // April, and one in December gives the first of January of the following year.
        NextBox.SelectedDate = new DateTime(servicePeriodEnd.Year, servicePeriodEnd.Month, 1).AddMonths(1);

        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Confirmation text shown after saving, or <c>null</c>.</summary>
    public string? ResultMessage { get; private set; }

    public static Task<string?> AskAsync(IServiceProvider services, Document template)
    {
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        var dialog = new RecurringInvoiceWindow(services.GetRequiredService<RecurringInvoiceService>(), template)
        {
            Owner = owner
        };
        dialog.ShowDialog();
        return Task.FromResult(dialog.ResultMessage);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Hides any message left by an earlier failed attempt before trying again.
        ErrorBar.IsOpen = false;
        var recurring = new RecurringInvoice
        {
            TemplateDocumentId = _template.Id,
            Name = NameBox.Text,
            Interval = IntervalBox.SelectedValue is RecurrenceInterval interval ? interval : RecurrenceInterval.Monthly,
            NextDate = DateOnly.FromDateTime(NextBox.SelectedDate ?? DateTime.Today)
        };
        try
        {
            await _service.SaveAsync(recurring);
            ResultMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Recurring_Saved,
                recurring.Name,
                recurring.NextDate.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture));
            Close();
        }
        catch (DomainValidationException ex)
        {
            // Validation failures show every message, one per line, and the dialog stays open for
            // correction.
            ErrorBar.Message = string.Join("\n", ex.Errors.Select(x => x.Message));
            ErrorBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and replaced by a generic message, and the dialog stays
            // open.
            Log.Error(ex, "Saving recurring invoice failed");
            ErrorBar.Message = Strings.Error_SaveFailed;
            ErrorBar.IsOpen = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
