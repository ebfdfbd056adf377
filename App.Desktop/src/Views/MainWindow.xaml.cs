using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using App.Core;
using App.Desktop.Services;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;
using App.Desktop.Views.Pages;
using App.Licensing;

using Serilog;

using Wpf.Ui.Controls;

using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace App.Desktop.Views;

public partial class MainWindow : FluentWindow
{
    private readonly UpdateService _updates;
    private readonly Navigator _navigator;
    private readonly UndoService _undo;
    private readonly DispatcherTimer _undoHide = new() { Interval = UndoService.Delay };
    private readonly Dictionary<AppSection, RadioButton> _navButtons = new();
    private AppSection? _tabsFor;

    public MainWindow(Navigator navigator, UpdateService updates, UndoService undo, LicenseManager licenses)
    {
        InitializeComponent();

        // The badge names the trial while it runs - which plan it is stops
        // mattering then.
        ShowEdition(licenses.GetStatus());
        // StatusChanged may fire from a background thread; Invoke keeps the badge update on the
        // dispatcher thread.
        licenses.StatusChanged += (_, _) => Dispatcher.Invoke(() => ShowEdition(licenses.GetStatus()));

        _updates = updates;
        _navigator = navigator;
        _undo = undo;

        updates.ReadyChanged += (_, _) => Dispatcher.Invoke(ShowUpdateState);
        undo.NoticeChanged += (_, notice) => Dispatcher.Invoke(() => ShowUndo(notice));
        // The hide timer runs on the dispatcher, so its tick can call ShowUndo directly without
        // Invoke.
        _undoHide.Tick += (_, _) => ShowUndo(null);

        Title = AppInfo.ProductName;
        // The window title stays set for the taskbar and task switching, while the drawn title bar
        // shows no text.
        TitleBar.Title = "";

        // On a small or scaled screen the designed size would protrude from the
        // monitor. Capping by the work area keeps the title bar's buttons
        // visible and reachable.
        var area = SystemParameters.WorkArea;
        // The 16 pixels leave a small margin inside the work area, so a 1400 by 900 design on a
        // 1366 by 768 work area becomes 1350 by 752.
        Width = Math.Min(Width, area.Width - 16);
        Height = Math.Min(Height, area.Height - 16);

        VersionText.Text = AppInfo.ProductName + " " + AppInfo.Version;

        BuildSidebar();

        navigator.Attach(ContentFrame);
        // Every navigation, including back and forward inside the frame, refreshes the sidebar
        // selection and tabs.
        navigator.Navigated += (_, pageType) => ShowSection(pageType);

        PreviewKeyDown += OnShortcut;

        // A pending change is committed before the window closes.
        Closing += async (_, e) =>
        {
            if (!_undo.HasPending)
            {
                return;
            }

            // Closing cannot await, so the first close is cancelled, the commit is awaited, and
            // Close is called again; by then HasPending is expected to be false, otherwise the
            // loop repeats.
            e.Cancel = true;
            await _undo.CommitAsync();
            Close();
        };

        Loaded += (_, _) =>
        {
            // Started through a file type association (double-clicking an
            // e-invoice).
            var einvoiceFile = EInvoiceFileFromArguments();
            if (einvoiceFile is not null)
            {
                // A file argument takes precedence over --page; the file path is handed to the
                // expenses page as the navigation parameter.
                navigator.Navigate(typeof(ExpensesPage), einvoiceFile);
                return;
            }

            // Starting page from `--page=<page>`. Without an argument the
            // overview (StartPage).
            navigator.Navigate(StartPageFromArguments() ?? typeof(StartPage));
        };
    }

    /// <summary>
    /// The sidebar badge: which plan this copy is. Trial, Pro and Basic are
    /// three different answers to "what can this do?", and this is the one
    /// place a customer sees them.
    ///
    /// AutomationProperties.Name matters as much as the text: the badge names
    /// the plan, which is the whole point of it.
    /// </summary>
    private void ShowEdition(LicenseStatus status)
    {
        // A trial reason wins over the edition, so a trial of the Pro plan still reads as trial.
        var pro = status.ProductEdition == ProductEdition.Pro;
        EditionText.Text = status.Reason == LicenseReason.TrialRunning ? Strings.Nav_Edition_Trial
            : pro ? Strings.Nav_Edition_Pro : Strings.Nav_Edition_Basic;

        var name = Editions.DisplayName(status.ProductEdition);
        EditionBadge.ToolTip = name;
        AutomationProperties.SetName(EditionBadge, name);
    }

    private void BuildSidebar()
    {
        foreach (var group in AppSections.Groups)
        {
            var header = new TextBlock
            {
                Text = group.Title,
                Style = (Style)FindResource("NavGroupHeader")
            };
            // The first group header loses its top margin so the list starts flush under the
            // badge.
            if (NavItems.Children.Count == 0)
            {
                header.Margin = new Thickness(header.Margin.Left, 0, header.Margin.Right, header.Margin.Bottom);
            }
            NavItems.Children.Add(header);

            foreach (var section in group.Sections)
            {
                NavItems.Children.Add(CreateNavButton(section));
            }
        }

        foreach (var section in AppSections.Footer)
        {
            FooterItems.Children.Add(CreateNavButton(section));
        }
    }

    private RadioButton CreateNavButton(AppSection section)
    {
        // Icon and text in one row. The icon takes the section's own color key.
        var icon = new SymbolIcon
        {
            Symbol = section.Symbol,
            FontSize = 20,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(SymbolIcon.ForegroundProperty, section.ColorKey);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = section.Title, VerticalAlignment = VerticalAlignment.Center });

        // "Pro" badge on sections that need a feature. It is the sidebar's
        // answer to "why can't I open this?" - shown, not hidden!
        if (section.Feature is not null)
        {
            row.Children.Add(new ProBadge { Margin = new Thickness(10, 0, 0, 0) });
        }

        var button = new RadioButton
        {
            Content = row,
            GroupName = "Sidebar",
            Style = (Style)FindResource("NavItem"),
        };

        // Every section gets a color of its own: a tint as background and the
        // full color as border. The rest comes from the style.
        button.SetResourceReference(Control.BackgroundProperty, section.ColorKey + ".Tint");
        button.SetResourceReference(Control.BorderBrushProperty, section.ColorKey);
        AutomationProperties.SetName(button, section.Title);

        button.Click += (_, _) =>
        {
            // Clicking the section you are already in, on any of its tabs, does nothing instead of
            // resetting to the main page; a null current page is mapped to object, which no
            // section contains.
            if (!section.Contains(_navigator.CurrentPageType ?? typeof(object)))
            {
                _navigator.Navigate(section.MainPage);
            }
        };

        _navButtons[section] = button;
        return button;
    }

    /// <summary>
    /// Active button: the page's own section, and its tabs when it has more
    /// than one. Also scrolls the page back up, because the scroll viewer
    /// would otherwise keep the position of the previous page.
    /// </summary>
    private void ShowSection(Type pageType)
    {
        var section = AppSections.Of(pageType);
        foreach (var (candidate, button) in _navButtons)
        {
            button.IsChecked = candidate == section;
        }

        // Visibility is set again each time because a page may have changed it.
        PageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        PageScroll.ScrollToTop();

        // A section with a single tab shows no tab bar, and clearing _tabsFor forces the tabs to
        // rebuild when a multi-tab section is entered again.
        if (section is null || section.Tabs.Count < 2)
        {
            TabsBar.Visibility = Visibility.Collapsed;
            _tabsFor = null;
            return;
        }

        TabsBar.Visibility = Visibility.Visible;
        // Tab buttons are rebuilt only when the section changes; moving between tabs of the same
        // section just updates their checked state below.
        if (_tabsFor != section)
        {
            _tabsFor = section;
            TabItems.Children.Clear();
            foreach (var tab in section.Tabs)
            {
                var button = new RadioButton
                {
                    Content = tab.Title,
                    GroupName = "SectionTabs",
                    Tag = tab.PageType,
                    Style = (Style)FindResource("SectionTab"),
                };
                button.SetResourceReference(Control.BorderBrushProperty, section.ColorKey);
                button.Click += (_, _) =>
                {
                    if (_navigator.CurrentPageType != tab.PageType)
                    {
                        _navigator.Navigate(tab.PageType);
                    }
                };
                TabItems.Children.Add(button);
            }
        }

        foreach (RadioButton button in TabItems.Children)
        {
            button.IsChecked = (Type)button.Tag == pageType;
        }
    }

    /// <summary>
    /// Ctrl+N and Ctrl+F go to the active page. F1 opens the help, Ctrl+1..9
    /// jump to the sidebar sections and Ctrl+Z undoes the last change while the
    /// undo bar offers it.
    /// </summary>
    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // An exact comparison, so Ctrl+Shift or Ctrl+Alt combinations do not count as Ctrl
        // shortcuts.
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;

        // With Alt held the key arrives as SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ctrl+N new / Ctrl+F search are forwarded to the active page. Where a
        // page has nothing of its own bound, the shortcut is not handled.
        if (ctrl && key == Key.N)
        {
            e.Handled = Shortcut.Run(_navigator.CurrentPage, ShortcutRole.New);
            return;
        }

        if (ctrl && key == Key.F)
        {
            e.Handled = Shortcut.Run(_navigator.CurrentPage, ShortcutRole.Search);
            return;
        }

        if (key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
        {
            _navigator.Navigate(typeof(HelpPage));
            e.Handled = true;
            return;
        }

        // Ctrl+1..9 jump to the respective sidebar section.
        if (ctrl && key >= Key.D1 && key <= Key.D9 && key - Key.D1 < AppSections.All.Count)
        {
            _navigator.Navigate(AppSections.All[key - Key.D1].MainPage);
            e.Handled = true;
            return;
        }

        // Ctrl+Z undoes the last change - but only while the bar offers it, and
        // not inside a text box, which keeps its own undo.
        if (ctrl && key == Key.Z && UndoBar.IsVisible && UndoButton.IsVisible &&
            Keyboard.FocusedElement is not TextBox)
        {
            _undo.Undo();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shows or hides the undo bar. Once shown it hides itself again after
    /// UndoService.Delay.
    /// </summary>
    private void ShowUndo(UndoNotice? notice)
    {
        // Restarting the timer on every notice gives a new message the full delay instead of the
        // rest of the previous one.
        _undoHide.Stop();
        if (notice is null)
        {
            UndoBar.Visibility = Visibility.Collapsed;
            return;
        }

        UndoText.Text = notice.Message;
        UndoButton.Visibility = notice.CanUndo ? Visibility.Visible : Visibility.Collapsed;
        UndoBar.Visibility = Visibility.Visible;
        _undoHide.Start();
    }

    private void OnUndo(object sender, RoutedEventArgs e) => _undo.Undo();

    /// <summary>
    /// The update notice: a banner instead of a dialog.
    /// </summary>
    private void ShowUpdateState()
    {
        var update = _updates.Ready;
        if (update is null)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateBanner.Visibility = Visibility.Visible;
        // Once installation is scheduled for exit, the text says so and the consent buttons are
        // hidden, since there is nothing left to decide.
        UpdateBannerText.Text = _updates.InstallOnExit
            ? string.Format(Strings.Update_WillInstall, update.Version)
            : string.Format(Strings.Update_Available, update.Version);
        UpdateBannerButtons.Visibility = _updates.InstallOnExit ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnUpdateAgree(object sender, RoutedEventArgs e)
    {
        // Disabled during the call so a second click cannot start a second agreement while the
        // first is running.
        UpdateAgreeButton.IsEnabled = false;
        try
        {
            await _updates.AgreeAsync();
        }
        catch (Exception ex)
        {
            // The banner stays up and the customer can simply try again.
            Log.Error(ex, "Backup before update failed");
            UpdateBannerText.Text = Strings.Update_BackupFailed;
        }
        finally
        {
            UpdateAgreeButton.IsEnabled = true;
        }
    }

    private async void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        await _updates.PostponeAsync();
    }

    /// <summary>
    /// A path to an electronic invoice from the command line, if the app was
    /// started through the file type association (double-clicking an invoice
    /// in Windows Explorer).
    /// </summary>
    private static string? EInvoiceFileFromArguments()
    {
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            // Option arguments such as --page are skipped; the first existing .xml or .pdf path
            // wins, and any later files are ignored.
            if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // XML or PDF invoices only
            if ((argument.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                 || argument.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                && File.Exists(argument))
            {
                return argument;
            }
        }

        return null;
    }

    /// <summary>
    /// Parameter "--page=XxxPage" opens that page instead of the overview.
    /// </summary>
    private static Type? StartPageFromArguments()
    {
        var argument = Environment.GetCommandLineArgs()
            .FirstOrDefault(a => a.StartsWith("--page=", StringComparison.OrdinalIgnoreCase));
        if (argument is null)
        {
            return null;
        }

        // The page name is taken relative to the StartPage namespace, and case is ignored, so
        // --page=helppage finds HelpPage; an unknown name yields null and falls back to the
        // overview.
        var typeName = typeof(StartPage).Namespace + "." + argument["--page=".Length..];
        return typeof(StartPage).Assembly.GetType(typeName, throwOnError: false, ignoreCase: true);
    }
}
