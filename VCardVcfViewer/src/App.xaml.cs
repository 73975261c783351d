/*
 * Starts the application in one of two modes. With exactly one argument matching either telemetry
 * switch, in any casing, it calls SelnoToTelemetry to open the install or uninstall page and shuts
 * down without showing a window. Otherwise it registers the error handlers, applies the saved
 * theme and validates the stored license, and only then builds the main window and its view model.
 */
using System;
using System.Threading;
using System.Windows;
using VCardVcfViewer.Infrastructure;
using VCardVcfViewer.Mvvm;
using VCardVcfViewer.Services;
using VCardVcfViewer.Themes;
using VCardVcfViewer.ViewModels;
using VCardVcfViewer.Views;

namespace VCardVcfViewer;

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length == 1 && (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.Args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                if (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase)) SelnoToTelemetry.OpenInstallPage();
                else SelnoToTelemetry.OpenUninstallPage();
            }
            finally
            {
                // Shutdown sits in finally so the process exits even when opening the page throws.
                Shutdown();
            }
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        CommandErrorReporter.Handler = ex => ThemedMessageDialog.ShowError(
            "The requested action could not be completed: " + ex.Message,
            "vCard/VCF Viewer");

        FileUserSettingsService settings = new FileUserSettingsService();
        // Any saved theme other than Dark, in any casing, starts in Light mode.
        ThemeManager.Initialize(string.Equals(settings.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light);

        FileLicenseService licenseService = new FileLicenseService();
        await licenseService.ValidateStoredLicenseAsync(CancellationToken.None);

        MainWindow window = new MainWindow
        {
            DataContext = new MainViewModel(new VCardReader(), new ContactExportService(), settings, licenseService, new WpfDialogService())
        };
        MainWindow = window;
        window.Show();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ThemedMessageDialog.ShowError("vCard/VCF Viewer encountered an unexpected error: " + e.Exception.Message, "vCard/VCF Viewer");
        // Marking the exception handled keeps the application running after the message is shown.
        e.Handled = true;
    }
}
