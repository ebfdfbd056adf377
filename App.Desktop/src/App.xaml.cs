/*
 * Starts and stops the WPF desktop application. Startup sets German formatting and global
 * exception logging, picks the data folder, configures logging, builds the dependency container
 * and upgrades the database. It then applies the theme, runs the setup wizard if needed, shows the
 * main window and starts backup, license and update work in the background. Exit makes a backup if
 * the database changed, applies an agreed update, disposes the container and flushes the log. The
 * _services field links the two phases and stays null if startup fails before the container is
 * built.
 */
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using App.Core;
using App.Core.Bookkeeping;
using App.Core.Documents;
using App.Core.EInvoicing;
using App.Core.Licensing;
using App.Core.Security;
using App.Core.Settings;
using App.Data;
using App.Data.Backup;
using App.Data.Services;
using App.Data.Settings;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Desktop.Views.Pages;
using App.Desktop.ViewModels;
using App.Desktop.Views.Controls;
using App.Documents;
using App.EInvoice;
using App.Export;
using App.Licensing;
using App.Mail;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace App.Desktop;

/// <summary>Composition root: builds the host, configures logging and launches the main window.</summary>
public partial class DesktopApplication : Application
{
    /// <summary>
    /// Set once in OnStartup and read in OnExit, which skips its backup and update steps while this
    /// is null.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// Because this is async void, an exception thrown after the try block is raised on the
    /// dispatcher and reaches OnDispatcherUnhandledException instead of the catch blocks below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Runs before any window or element exists, so every element created later gets the German
        // language metadata.
        UseGermanFormats();
        // Handlers go in early, so failures in the remaining startup steps are also logged.
        RegisterGlobalExceptionHandlers();
        WheelScrolling.Register();
        WindowStyling.Register();

        DataPaths paths;
        MainWindow window;
        try
        {
            // The argument prefix is matched ignoring case, so "--DATA-FOLDER=D:\Data" yields
            // "D:\Data". A bare "--data-folder=" yields an empty string and falls through to the
            // environment variable.
            var overridePath = e.Args.FirstOrDefault(
                a => a.StartsWith("--data-folder=", StringComparison.OrdinalIgnoreCase))
                ?.Substring("--data-folder=".Length);
            var folder = string.IsNullOrEmpty(overridePath)
                ? Environment.GetEnvironmentVariable("NORBEMEX_DATA_FOLDER")
                : overridePath;
            // Precedence is command-line argument, then environment variable, then the bootstrap
            // config file. The null-forgiving operator is valid because the empty check just ruled
            // out null.
            paths = new DataPaths(string.IsNullOrEmpty(folder)
                ? BootstrapConfig.Load(BootstrapConfig.DefaultFile).ResolveDataFolder()
                : folder!);
            // The folder must exist before logging is configured, because the log folder lives
            // inside it.
            paths.EnsureCreated();

            Services.Logging.Configure(paths.LogFolder);
            Log.Information("Application starting, version {Version}", AppInfo.Version);

            _services = ConfigureServices(paths);
            // The upgrade runs before any service reads the database, so settings and the main
            // window only see the current schema. Outcomes other than Upgraded are not logged.
            var upgradeResult = await _services.GetRequiredService<DatabaseUpgrade>().RunAsync();
            if (upgradeResult.Outcome == DatabaseUpgradeOutcome.Upgraded)
            {
                Log.Information("Database updated ({Count} migrations), backup {Backup}",
                    upgradeResult.AppliedMigrations.Count, upgradeResult.BackupFile);
            }
        }
        catch (DatabaseUpgradeException upgradeFailure)
        {
            Log.Fatal(upgradeFailure, "Database update failed, rolled back: {RolledBack}, backup {Backup}",
                upgradeFailure.RolledBack, upgradeFailure.BackupFile);
            MessageBox.Show(
                upgradeFailure.RolledBack
                    ? Strings.Error_UpdateRolledBack
                    : string.Format(Strings.Error_UpdateNotRolledBack, upgradeFailure.BackupFile),
                Strings.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start, and returning prevents the main window from being
            // created. OnExit still runs afterwards.
            Shutdown(1);
            return;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Startup failed");
            MessageBox.Show(Strings.Error_StartupFailed, Strings.Error_Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Reached only when the try block finished, so _services is non-null here.
        var settings = _services.GetRequiredService<ISettingsStore>();
        var theme = _services.GetRequiredService<ThemeService>();
        // Light is used when no theme has been stored yet.
        theme.Apply(await settings.GetAsync(SettingKeys.Theme, ThemePreference.Light));

        // ShowDialog blocks until the wizard closes, so the main window is created only
        // afterwards.
        if (!await settings.GetAsync(SettingKeys.SetupCompleted, false))
        {
            _services.GetRequiredService<SetupWizardWindow>().ShowDialog();
        }

        window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        // From here the application ends when the main window closes, even if other windows are
        // still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        theme.Attach(window);
        window.Show();

        // None of the three tasks is awaited. Each catches and logs its own exceptions, so they
        // run alongside the UI without delaying the window.
        RunAutomaticBackupIfDueAsync(_services.GetRequiredService<BackupService>());
        RefreshLicenseAsync(_services.GetRequiredService<LicenseManager>());
        CheckForUpdatesAsync(_services.GetRequiredService<UpdateService>());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null when startup failed before ConfigureServices returned.
        if (_services is not null)
        {
            BackupOnExitIfChanged(_services.GetRequiredService<BackupService>(),
                _services.GetRequiredService<DataPaths>(),
                _services.GetRequiredService<ISettingsStore>());
            // Applies a downloaded update after the backup, so the data are secured first.
            _services.GetRequiredService<UpdateService>().ApplyIfAgreed();
        }

        Log.Information("Application exiting with code {ExitCode}", e.ApplicationExitCode);
        // Disposal comes after the backup and update steps because both still resolve services.
        // The log is flushed last so every earlier entry is written.
        _services?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Domain services, gates and the main window are singletons, so one instance is shared for the
    /// whole run. View models, pages and the setup wizard are transient, so each resolution gets a
    /// fresh instance.
    /// </summary>
    private static ServiceProvider ConfigureServices(DataPaths paths)
    {
        var services = new ServiceCollection();

        services.AddSingleton(paths);
        // The context factory is a singleton, and contexts are created from it per use.
        services.AddDbContextFactory<AppDbContext>(o => Database.Configure(o, paths.DatabaseFile),
            ServiceLifetime.Singleton);

        services.AddSingleton<ISettingsStore, DbSettingsStore>();
        services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        services.AddSingleton<CompanyProfileService>();
        services.AddSingleton<CustomerService>();
        services.AddSingleton<ProjectService>();
        services.AddSingleton<AppointmentService>();
        services.AddSingleton<PhotoService>();
        services.AddSingleton<AnalyticsService>();
        services.AddSingleton<BankImportService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<UnitService>();
        services.AddSingleton<TextTemplateService>();
        services.AddSingleton<NumberRangeService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseUpgrade>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<IDocumentRenderer, QuestPdfDocumentRenderer>();
        services.AddSingleton<IEInvoiceService, ZugferdEInvoiceService>();

        services.AddSingleton<IDeviceIdentity, WindowsDeviceIdentity>();
        services.AddSingleton<ITrialMarker, RegistryTrialMarker>();
        // The license file sits directly in the data root as "license.dat".
        services.AddSingleton<ILicenseStore>(sp => new FileLicenseStore(
            System.IO.Path.Combine(sp.GetRequiredService<DataPaths>().Root, "license.dat"),
            sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<ITrialMarker>()));
        services.AddSingleton(_ => LicenseDefaults.Create(AppInfo.Version));
        services.AddSingleton<ILicenseApi>(sp => new HttpLicenseApi(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            sp.GetRequiredService<LicenseConfig>().ServerUrl ?? new Uri("https://localhost/")));
        services.AddSingleton<LicenseManager>();
        services.AddSingleton<ILicenseGate, DesktopLicenseGate>();
        services.AddSingleton<IFeatureGate, DesktopFeatureGate>();

        services.AddSingleton<DocumentService>();
        services.AddSingleton<MailService>();
        // The instance is created here at registration time, not on first resolution.
        services.AddSingleton(new MailProviderDetector());
        services.AddSingleton<MailAccount>();

        services.AddSingleton<PaymentService>();
        services.AddSingleton<RecurringInvoiceService>();
        services.AddSingleton<ExpenseService>();
        services.AddSingleton<MonthClosingService>();
        services.AddSingleton<IMonthOverviewRenderer, MonthOverviewRenderer>();

        services.AddSingleton<ThemeService>();
        services.AddSingleton<Navigator>();
        services.AddSingleton<UndoService>();
        services.AddSingleton<DialogService>();
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<SetupWizardWindow>();
        services.AddSingleton<MainWindow>();

        services.AddTransient<StartViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<CompanyProfileEditorViewModel>();
        services.AddTransient<NumberRangesViewModel>();
        services.AddTransient<TextTemplatesViewModel>();
        services.AddTransient<UnitsViewModel>();
        services.AddTransient<BackupViewModel>();
        services.AddTransient<SettingsPageViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<CustomerEditorViewModel>();
        services.AddTransient<ProjectsViewModel>();
        services.AddTransient<CalendarViewModel>();
        services.AddTransient<FollowUpViewModel>();
        services.AddTransient<PhotosViewModel>();
        services.AddTransient<AppointmentViewModel>();
        services.AddTransient<ProjectViewModel>();
        services.AddTransient<BillingViewModel>();
        services.AddTransient<CustomerFileViewModel>();
        services.AddTransient<BankImportViewModel>();
        services.AddTransient<CatalogViewModel>();
        services.AddTransient<CatalogItemEditorViewModel>();
        services.AddTransient<ImportViewModel>();
        services.AddTransient<DocumentsViewModel>();
        services.AddTransient<DocumentEditorViewModel>();
        services.AddTransient<LayoutViewModel>();
        services.AddTransient<MailSettingsViewModel>();
        services.AddTransient<SendMailViewModel>();
        services.AddTransient<DunningSettingsViewModel>();
        services.AddTransient<PaymentViewModel>();
        services.AddTransient<OpenItemsViewModel>();
        services.AddTransient<ExpensesViewModel>();
        services.AddTransient<ExpenseEditorViewModel>();
        services.AddTransient<MonthClosingViewModel>();
        services.AddTransient<DatevSettingsViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<UpdatesViewModel>();
        services.AddTransient<HelpViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<StartPage>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<CustomersPage>();
        services.AddTransient<ProjectsPage>();
        services.AddTransient<CalendarPage>();
        services.AddTransient<CatalogPage>();
        services.AddTransient<OffersPage>();
        services.AddTransient<InvoicesPage>();
        services.AddTransient<ExpensesPage>();
        services.AddTransient<MonthClosingPage>();
        services.AddTransient<ReportsPage>();
        services.AddTransient<HelpPage>();

        // ValidateOnBuild resolves every registration's dependencies now, so a missing dependency
        // fails startup in the general catch instead of later in a page.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>
    /// Culture is set for the current thread and as the default for new threads. The
    /// LanguageProperty override is needed because WPF bindings format with the element's Language,
    /// not the thread culture, so 1234.5 displays as "1.234,5".
    /// </summary>
    private static void UseGermanFormats()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;

        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    private static async Task CheckForUpdatesAsync(UpdateService updates)
    {
        try
        {
            // The check runs in the background; failures are only logged.
            await Task.Run(() => updates.CheckAsync());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
        }
    }

    /// <summary>
    /// Unlike the update check, this awaits on the calling context without Task.Run.
    /// </summary>
    private static async Task RefreshLicenseAsync(LicenseManager licenses)
    {
        try
        {
            await licenses.RefreshIfDueAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License refresh failed");
        }
    }

    private static async Task RunAutomaticBackupIfDueAsync(BackupService backups)
    {
        try
        {
            // The due check runs on the caller's context, and only the backup itself is moved to
            // the thread pool.
            if (!await backups.IsAutomaticBackupDueAsync()) return;

            var result = await Task.Run(() => backups.CreateAsync(BackupKind.Automatic));
            Log.Information("Automatic backup created: {File}", result.Backup.FileName);
            // A failed copy to the second target is only a warning, because the primary backup
            // file was still created.
            if (result.SecondaryError is not null)
                Log.Warning("Copy to second backup target failed: {Error}", result.SecondaryError);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Automatic backup failed");
        }
    }

    /// <summary>
    /// OnExit cannot await, so this blocks. Task.Run keeps the awaits off the UI thread that is
    /// waiting. If two minutes pass, Wait returns false without throwing and exit continues.
    /// Exceptions from the task arrive wrapped by Wait and are caught below.
    /// </summary>
    private static void BackupOnExitIfChanged(BackupService backups, DataPaths paths, ISettingsStore settings)
    {
        try
        {
            Task.Run(async () =>
            {
                var lastAt = await settings.GetAsync<DateTime?>(SettingKeys.BackupLastAt, null);
                // Takes the newest write time of the database file and its "-wal" companion,
                // skipping missing files. If neither exists, the result is DateTime.MinValue, and
                // no backup is made unless none was ever recorded.
                var databaseWriteTime = new[] { paths.DatabaseFile, paths.DatabaseFile + "-wal" }
                    .Where(File.Exists).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
                // The five-second margin ignores writes made right around the last backup. With
                // the last backup at 10:00:00, a write at 10:00:04 is skipped, while one at
                // 10:00:06 triggers a backup.
                if (lastAt is null || databaseWriteTime > lastAt.Value.AddSeconds(5))
                {
                    var result = await backups.CreateAsync(BackupKind.Automatic);
                    Log.Information("Backup on exit created: {File}", result.Backup.FileName);
                }
            }).Wait(TimeSpan.FromMinutes(2));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Backup on exit failed");
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // UI-thread exceptions are handled here and the application keeps running.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Exceptions from other threads are only logged, and the process still terminates when
        // IsTerminating is true.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception (terminating: {Terminating})", args.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            // Marks the exception observed after it has been logged.
            args.SetObserved();
        };
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled UI exception");
        MessageBox.Show(Strings.Error_Unexpected, Strings.Error_Title,
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // Setting Handled keeps the application running after the warning is shown.
        e.Handled = true;
    }
}
