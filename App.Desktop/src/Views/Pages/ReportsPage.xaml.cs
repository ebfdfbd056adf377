using System.Windows;
using System.Windows.Controls;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

/// <summary>The reports page: the year and audit period selection and the reports built from them.</summary>
public partial class ReportsPage
{
    public ReportsPage(ReportsViewModel viewModel)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    // A legend dot names its colour resource in its Tag; its background follows that resource.
    private void OnLegendDotLoaded(object sender, RoutedEventArgs e)
    {
        // A resource reference, not a copy, so the dot changes colour when the theme resource
        // changes.
        if (sender is Border dot && dot.Tag is string accent)
            dot.SetResourceReference(Border.BackgroundProperty, accent);
    }
}
