/*
 * Gathers twelve settings editors into one view model and feeds them to a tabbed page.
 * SettingsPageViewModel only stores the editors it is given and exposes each as a property for the
 * page's bindings. On each Loaded event, SettingsPage first takes any navigator parameter and
 * selects the matching tab, then awaits the editors' loading. The tab therefore changes before any
 * editor has finished loading.
 */
using System.Windows;
using System.Windows.Controls;
using App.Desktop.Services;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

/// <summary>
/// The settings page's view model: one editor per settings area, all loaded together.
/// </summary>
public sealed class SettingsPageViewModel
{
    /// <summary>
    /// Every editor comes in through this constructor and is kept for the page's lifetime, since
    /// every property is get-only.
    /// </summary>
    public SettingsPageViewModel(CompanyProfileEditorViewModel company, NumberRangesViewModel numberRanges,
        TextTemplatesViewModel templates, UnitsViewModel units, BackupViewModel backup, SettingsViewModel appearance,
        LayoutViewModel layout, MailSettingsViewModel mail, DunningSettingsViewModel dunning, DatevSettingsViewModel datev,
        LicenseViewModel license, UpdatesViewModel updates)
    {
        Company = company;
        NumberRanges = numberRanges;
        Templates = templates;
        Units = units;
        Backup = backup;
        Appearance = appearance;
        Layout = layout;
        Mail = mail;
        Dunning = dunning;
        Datev = datev;
        License = license;
        Updates = updates;
    }

    public CompanyProfileEditorViewModel Company { get; }

    public NumberRangesViewModel NumberRanges { get; }

    public TextTemplatesViewModel Templates { get; }

    public UnitsViewModel Units { get; }

    public BackupViewModel Backup { get; }

    public SettingsViewModel Appearance { get; }

    public LayoutViewModel Layout { get; }

    public MailSettingsViewModel Mail { get; }

    public DunningSettingsViewModel Dunning { get; }

    public DatevSettingsViewModel Datev { get; }

    public LicenseViewModel License { get; }

    public UpdatesViewModel Updates { get; }

    /// <summary>
    /// Editors load one after another, each awaited before the next starts, so an exception thrown
    /// by one stops the editors listed after it from loading.
    /// </summary>
    public async Task LoadAsync()
    {
        // Appearance and License load synchronously; the other ten are awaited.
        Appearance.Load();
        await Company.LoadAsync();
        await NumberRanges.LoadAsync();
        await Templates.LoadAsync();
        await Units.LoadAsync();
        await Backup.LoadAsync();
        await Layout.LoadAsync();
        await Mail.LoadAsync();
        await Dunning.LoadAsync();
        await Datev.LoadAsync();
        License.Load();
        await Updates.LoadAsync();
    }
}

/// <summary>The settings page shell: a tabbed organiser around the settings editors.</summary>
public partial class SettingsPage
{
    /// <summary>Deep-link targets (Navigator parameter) for jumping straight to a tab — keep in sync with the strings used by
    /// other pages.</summary>
    public const string CompanyTabName = "company";

    /// <summary>
    /// Each of these names has its own arm in the tab switch in the constructor below.
    /// </summary>
    public const string BackupTabName = "backup";
    public const string MailTabName = "mail";
    public const string DunningTabName = "dunning";
    public const string AdvisorTabName = "advisor";
    public const string DatevTabName = "datev";
    public const string LicenseTabName = "license";

    public SettingsPage(SettingsPageViewModel viewModel, Navigator navigator)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        DataContext = viewModel;

        // The parameter is taken before loading, so a deep link picks its tab at once; a string
        // that matches no name leaves the current tab selected.
        Loaded += async (_, _) =>
        {
            // Deep-linking from other pages works by settling on a tab matching the optional parameter.
            if (navigator.TakeParameter() is string tab)
                Tabs.SelectedItem = tab switch
                {
                    CompanyTabName => CompanyTab,
                    BackupTabName => BackupTab,
                    MailTabName => MailTab,
                    DunningTabName => DunningTab,
                    AdvisorTabName => AdvisorTab,
                    DatevTabName => DatevTab,
                    LicenseTabName => LicenseTab,
                    _ => Tabs.SelectedItem,
                };

            // This runs on every Loaded event, so each editor is loaded again whenever the page is
            // shown anew.
            await viewModel.LoadAsync();
        };
    }
}
