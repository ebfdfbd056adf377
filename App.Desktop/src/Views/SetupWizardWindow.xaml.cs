/*
 * Hosts the first-run setup wizard over SetupWizardViewModel. It switches the Next button's label
 * to Finish on the last step and scrolls back to the top when the step changes or either error
 * list changes.
 */
using System.ComponentModel;
using System.Windows;
using App.Core;
using App.Desktop.ViewModels;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class SetupWizardWindow : FluentWindow
{
    private readonly SetupWizardViewModel _viewModel;
    private bool _finished;

    public SetupWizardWindow(SetupWizardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Title = Desktop.Resources.Strings.Setup_Title + " – " + AppInfo.ProductName;
        TitleBar.Title = Title;
        UpdateNextButton();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SetupWizardViewModel.IsLastStep))
                UpdateNextButton();
            if (e.PropertyName == nameof(SetupWizardViewModel.CurrentIndex))
                Scroller.ScrollToTop();
        };
        viewModel.Company.Errors.CollectionChanged += (_, _) => Scroller.ScrollToTop();
        viewModel.NumberRanges.Errors.CollectionChanged += (_, _) => Scroller.ScrollToTop();
        viewModel.Finished += (_, _) =>
        {
            // Set before Close, so OnClosing does not run CompleteAsync again after the view model
            // has finished.
            _finished = true;
            Close();
        };
        // LoadAsync starts once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // This override does not cancel the close; CompleteAsync runs after the base handler, and
        // the close does not wait for it.
        base.OnClosing(e);
        // Closing via the title-bar X counts as "finished" – the wizard must not reappear.
        if (!_finished)
            await _viewModel.CompleteAsync();
    }

    private void UpdateNextButton()
    {
        NextButton.Content = _viewModel.IsLastStep
            ? Desktop.Resources.Strings.Setup_Finish
            : Desktop.Resources.Strings.Setup_Next;
    }
}
