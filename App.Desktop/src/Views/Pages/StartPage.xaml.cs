using System.Windows;
using App.Desktop.Services;
using App.Desktop.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views.Pages;

/// <summary>The start page — a dashboard of the figures and entries the view model provides.</summary>
public partial class StartPage
{
    public StartPage(StartViewModel viewModel)
    {
        // No UseOwnScrolling here, so the dashboard grows and the frame scrolls it.
        InitializeComponent();

        // The start page leaves scrolling to the frame.
        DataContext = viewModel;
        // The figures are loaded each time the page is shown.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
