using System.Windows;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// A section heading that introduces a group of cards.
/// </summary>
public sealed record DashboardHeadingRow(string Title) : DashboardRow;
