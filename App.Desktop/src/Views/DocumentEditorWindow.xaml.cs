using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using App.Core.Domain;
using App.Desktop.Services;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// The draft editor. Saves when you leave it.
/// </summary>
public partial class DocumentEditorWindow : FluentWindow
{
    private readonly DocumentEditorViewModel _viewModel;

    /// <summary>
    /// Guards the second pass through OnClosing: the first pass cancels, saves, then calls Close
    /// again, which must go through.
    /// </summary>
    private bool _closing;

    private DocumentEditorWindow(DocumentEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();

        // As soon as there are errors, the header is expanded so they can be seen.
        viewModel.Errors.CollectionChanged += (_, _) =>
        {
            if (viewModel.Errors.Count > 0)
                viewModel.IsHeaderExpanded = true;
        };

        // Opening another document loads it into this window.
        viewModel.OpenOtherRequested += async (_, id) => await viewModel.LoadAsync(id);

        // Lines grid columns follow the costing toggle.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DocumentEditorViewModel.ShowCosting))
            {
                var vis = viewModel.ShowCosting ? Visibility.Visible : Visibility.Collapsed;
                CostColumn.Visibility = vis;
                MarkupColumn.Visibility = vis;
                MarginColumn.Visibility = vis;
            }
        };
    }

    /// <summary>
    /// Shows the editor modally and returns the view model's Changed flag once the window has
    /// closed.
    /// </summary>
    public static bool Open(IServiceProvider services, Guid documentId)
    {
        var viewModel = services.GetRequiredService<DocumentEditorViewModel>();
        var window = new DocumentEditorWindow(viewModel) { Owner = Application.Current.MainWindow };
        // Loading waits for Loaded so the named controls exist before focus is set; an expanded
        // header means the customer box gets focus first.
        window.Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync(documentId);
            if (viewModel.IsHeaderExpanded)
                window.CustomerBox.Focus();
            else
                window.CatalogSearch.Focus();
        };
        window.ShowDialog();
        return viewModel.Changed;
    }

    /// <summary>
    /// Closing is cancelled once so the async save can finish, then the window is closed for real
    /// on a later dispatcher turn.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closing)
            return;

        e.Cancel = true;
        _closing = true;
        // Timers are stopped before the save so none of them fires against a window that is going
        // away.
        _viewModel.StopTimers();

        // Whatever is still in a field — the line being typed, the header box with
        // focus — is not stored until its binding source updates. Flush it before
        // the save reads the view model, or the last thing typed is quietly lost.
        BindingFlush.AllWindows();

        await _viewModel.SaveQuietlyAsync();
        // Close is queued rather than called directly because the window is still inside its own
        // closing handler.
        Dispatcher.BeginInvoke(Close);
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        MoreMenu.DataContext = DataContext;
        MoreMenu.PlacementTarget = MoreButton;
        MoreMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        MoreMenu.IsOpen = true;
    }

    // --- Articles -----------------------------------------------------------------------

    /// <summary>
    /// Enter chooses from the catalog search, Esc closes the list, Down-arrow moves from
    /// the filter box into the list.
    /// </summary>
    private void OnCatalogSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Passing null leaves the choice of catalog match to the view model.
            _viewModel.ChooseCatalogMatch(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _viewModel.IsCatalogOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _viewModel.CatalogMatches.Count > 0)
        {
            // Layout is forced so the first item container exists before focus moves into it;
            // without it the container can still be null.
            CatalogList.UpdateLayout();
            (CatalogList.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.MoveFocus(
                new TraversalRequest(FocusNavigationDirection.First));
            e.Handled = true;
        }
    }

    private void OnCatalogListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter on the focused suggestion (a button whose DataContext is the match) inserts it.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is CatalogSuggestion match)
            _viewModel.ChooseCatalogMatch(match);
        _viewModel.IsCatalogOpen = false;
        CatalogSearch.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Hands the chosen template to the view model. The combo is cleared again so the same
    /// template can be taken twice.
    /// </summary>
    private void OnIntroTemplateChosen(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box)
            return;
        if (box.SelectedItem is not TextTemplate template)
            return;
        _viewModel.UseIntroTemplateCommand.Execute(template);
        // Clearing the selection re-arms SelectionChanged, and the resulting null pass returns at
        // the type check above.
        box.SelectedItem = null;
    }

    private void OnClosingTemplateChosen(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box)
            return;
        if (box.SelectedItem is not TextTemplate template)
            return;
        _viewModel.UseClosingTemplateCommand.Execute(template);
        box.SelectedItem = null;
    }

    // --- Lines --------------------------------------------------------------------------

    /// <summary>
    /// Grid keys, for drafts only — Enter on the last row adds a new line, Alt+↑/↓ moves,
    /// Ctrl+D duplicates, Ctrl+Delete removes.
    /// </summary>
    private void OnLinesKeyDown(object sender, KeyEventArgs e)
    {
        if (!_viewModel.IsDraft)
            return;

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+Up and
        // Alt+Down are only seen here.
        var key = (e.Key == Key.System ? e.SystemKey : e.Key);

        switch (key)
        {
            // Enter on the last row adds the next line; in the long text (AcceptsReturn) it stays a
            // line break, as on every other row.
            case Key.Enter when !ctrl && LinesGrid.SelectedIndex == _viewModel.Lines.Count - 1
                                && e.OriginalSource is not System.Windows.Controls.TextBox { AcceptsReturn: true }:
                // Safe even when nothing is being edited.
                LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                _viewModel.AddLineCommand.Execute(null);
                FocusSelectedRow();
                e.Handled = true;
                break;

            case Key.D when ctrl:
                LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                _viewModel.DuplicateLineCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Delete when ctrl:
                // The pending edit is cancelled, not committed, since the line is about to be
                // removed.
                LinesGrid.CancelEdit();
                _viewModel.RemoveLineCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Up when alt:
                // Each command runs only after the open cell is committed, so the typed value goes
                // with the line being moved or copied.
                LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                _viewModel.MoveUpCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Down when alt:
                LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                _viewModel.MoveDownCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The labour amount is kept only on lump-sum lines (see DocumentLineRow.ToLine), so only
    /// there can it be edited.
    /// </summary>
    private void OnLinesBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Column == LaborColumn && e.Row.Item is DocumentLineRow { IsLumpSum: false })
            e.Cancel = true;
    }

    /// <summary>
    /// Scrolls to the selected line and starts editing its third column.
    /// </summary>
    private void FocusSelectedRow()
    {
        if (_viewModel.SelectedLine == null)
            return;

        LinesGrid.ScrollIntoView(_viewModel.SelectedLine);
        // Column index 2 assumes the grid has at least three columns, and hidden costing columns
        // still count toward it.
        LinesGrid.CurrentCell = new DataGridCellInfo(_viewModel.SelectedLine, LinesGrid.Columns[2]);
        LinesGrid.BeginEdit();
    }
}
