using System.Windows;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// A Start-overview row.
/// </summary>
public abstract record DashboardRow;

/// <summary>The status-cards row.</summary>
public sealed record DashboardTileRow(IReadOnlyList<DashboardTile> Tiles) : DashboardRow;

/// <summary>One whole dashboard area.</summary>
public sealed record DashboardBlockRow(DashboardWidget Widget, StartViewModel Vm) : DashboardRow;

/// <summary>
/// Two dashboard areas placed beside each other.
/// </summary>
public sealed record DashboardPairRow(DashboardBlockRow Left, DashboardBlockRow Right) : DashboardRow;
