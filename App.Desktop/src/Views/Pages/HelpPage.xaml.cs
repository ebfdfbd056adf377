using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

/// <summary>The in-app handbook, shown as a scrollable markdown view.</summary>
public partial class HelpPage
{
    public HelpPage(HelpViewModel viewModel)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        // Images in the handbook are resolved through the help content.
        HandbookView.ImageLoader = HelpContent.Image;
        DataContext = viewModel;
    }
}
