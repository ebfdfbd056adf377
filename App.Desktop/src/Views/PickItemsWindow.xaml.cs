/*
 * Shows a list of items with tick boxes and returns the ids of the ticked ones. Ask uses the
 * active window, or else the main window, as owner and shows the dialogue modally. After OK it
 * reads the Selected flag of each PickItem. The window keeps the caller's own PickItem objects, so
 * their flags stay set after it closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Lets the user pick several items from a list.
/// </summary>
public partial class PickItemsWindow : FluentWindow
{
    private readonly IReadOnlyList<PickItem> _items;

    private PickItemsWindow(string title, string hint, IReadOnlyList<PickItem> items)
    {
        InitializeComponent();
        Title = title;
        Bar.Title = title;
        Hint.Text = hint;
        _items = items;
        Items.ItemsSource = items;
        // With no items the Empty hint shows instead, and OK then returns an empty list rather
        // than null.
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Returns the ids of the items the user ticked, or <c>null</c>.</summary>
    public static IReadOnlyList<Guid>? Ask(string title, string hint, IReadOnlyList<PickItem> items)
    {
        var owner = System.Windows.Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        var window = new PickItemsWindow(title, hint, items) { Owner = owner };

        // Null means cancelled or closed; an empty list means OK with nothing ticked.
        return window.ShowDialog() != true
            ? null
            : window._items.Where(i => i.Selected).Select(i => i.Id).ToList();
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>One row of <see cref="PickItemsWindow"/>.</summary>
public sealed class PickItem
{
    public PickItem(Guid id, string title, string detail)
    {
        Id = id;
        Title = title;
        Detail = detail;
    }

    public Guid Id { get; }
    public string Title { get; }
    public string Detail { get; }
    public bool Selected { get; set; }

    /// <summary>
    /// Joins title and detail with one space, so "Invoice 17" and "due" give "Invoice 17 due".
    /// </summary>
    public override string ToString() => Title + " " + Detail;
}
