using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

/// <summary>The month-closing page: the steps that belong to closing a chosen month.</summary>
public partial class MonthClosingPage
{
    public MonthClosingPage(MonthClosingViewModel viewModel, Services.Navigator navigator)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        DataContext = viewModel;

        // The month is set before loading, so the steps loaded are those of the handed-over month.
        Loaded += async (_, _) =>
        {
            // A caller may hand over the month to close; otherwise the view model keeps its own month.
            if (navigator.TakeParameter() is DateOnly month)
                viewModel.Month = month;

            await viewModel.LoadAsync();
        };
    }
}
