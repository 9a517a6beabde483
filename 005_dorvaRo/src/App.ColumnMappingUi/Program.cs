using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Factories;
using DorvaRo.Infrastructure.Integration;
using DorvaRo.Infrastructure.Logging;
using DorvaRo.Infrastructure.NoSql;
using DorvaRo.Infrastructure.Observability;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Infrastructure.Update;
using DorvaRo.Licensing;
using DorvaRo.Licensing.Api;
using DorvaRo.Licensing.Crypto;
using DorvaRo.Licensing.Hardware;
using DorvaRo.Licensing.Services;
using DorvaRo.Localization;
using DorvaRo.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UiStrings = global::Resources.UiStrings;

namespace App.ColumnMappingUi;

/// <summary>
/// Entry point of the application.
///
/// Two personalities in one executable:
///   - Command-line switches => headless commands (benchmark, job run, settings, ...) that return an exit code.
///   - Otherwise             => the WinForms main shell.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // -benchmark: measure on THIS machine; no Main window is needed at all.
        if (args.Contains("-benchmark", StringComparer.OrdinalIgnoreCase))
        {
            return SmokeTestRunner.Run(args.Contains("-expand-demo-data", StringComparer.OrdinalIgnoreCase));
        }

        // Configure culture/work folders synchronously so file writes work even in CLI mode.
        var settingsForCulture = new AppSettingsStore();
        L.SetCulture(settingsForCulture.Current.Language);
        WorkDirs.Configure(settingsForCulture.Current.WorkFolder, settingsForCulture.Current.TempFolder);

        // Remove old run logs once per program start; off the startup path, fire and forget.
        var keepDays = settingsForCulture.Current.RunLogRetentionDays;
        if (keepDays > 0)
        {
            _ = Task.Run(() => WorkDirs.CleanRunLogs(keepDays));
        }

        var services = BuildServices(settingsForCulture);

        if (CliCommands.IsHelpArgument(args))
        {
            return CliCommands.PrintBanner();
        }

        if (CliCommands.IsStatusArgument(args))
        {
            return CliCommands.PrintVersion();
        }

        if (CliCommands.IsRunArgument(args))
        {
            return CliCommands.WriteJobTemplate(args);
        }

        if (CliCommands.IsSettingsArgument(args))
        {
            using var benchmarkProvider = services.BuildServiceProvider();
            return CliCommands.RunReferenceBenchmark(args, benchmarkProvider);
        }

        if (CliCommands.IsVersionArgument(args))
        {
            return CliCommands.ProtectSecret(args);
        }

        if (args.Contains(UiStrings.Li(), StringComparer.OrdinalIgnoreCase))
        {
            using var mcpProvider = services.BuildServiceProvider();
            return CliCommands.RunMcpServer(mcpProvider);
        }

        if (args.Contains(UiStrings.LJ(), StringComparer.OrdinalIgnoreCase))
        {
            return ServiceCollectionRunner.Run(services);
        }

        if (CliCommands.IsJobFileArgument(args))
        {
            using var jobProvider = services.BuildServiceProvider();
            using (StartTelemetry(jobProvider))
            {
                return CliCommands.RunJob(args, jobProvider);
            }
        }

        StartupTasks.Run();

        // Apply the selected theme each time the UI starts (GUI only; CLI/headless has no UI).
        DarkModeTheme.ApplyMode(settingsForCulture.Current.Theme);

        if (args.Contains(UiStrings.Lj(), StringComparer.OrdinalIgnoreCase))
        {
            if (TrayHost.IsAlreadyRunning())
            {
                return 0;
            }

            MainShellForm.StartHidden = true;
        }
        else if (args.Length == 0 && !AppDataDir.IsOverridden && TrayHost.IsAlreadyRunning() && TrayHost.SignalShowExisting())
        {
            return 0;
        }

        return RunGui(services);
    }

    /// <summary>Service collection without a built provider; the GUI shares this container as its root.</summary>
    /// <param name="settingsForCulture">Türkçe: Kültür/çalışma klasörü yapılandırması için yüklenmiş ayarlar.</param>
    private static ServiceCollection BuildServices(AppSettingsStore settingsForCulture)
    {
        var services = new ServiceCollection();

        var licenseLevel = Environment.GetEnvironmentVariable(UiStrings.LK()) == UiStrings.Lk()
            ? LogLevel.Debug
            : LogLevel.Information;

        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddFilter(UiStrings.aDe(), licenseLevel);
            // Primary log: the separate category is only written at Warning+, everything else at Trace.
            builder.AddFile(o =>
            {
                o.FileNamePrefix = UiStrings.pk();
                o.MinLevel = LogLevel.Information;
                o.CategoryMinLevel = category =>
                    category.StartsWith(UiStrings.aDe(), StringComparison.Ordinal)
                        ? LogLevel.Warning
                        : LogLevel.Trace;
            });

            // Separate log file that only holds the separate category, at the configured level.
            builder.AddFile(o =>
            {
                o.FileNamePrefix = UiStrings.aDg();
                o.MinLevel = licenseLevel;
                o.CategoryFilter = category => category.StartsWith(UiStrings.aDe(), StringComparison.Ordinal);
            });
        });

        services.AddSingleton<IProfileRepository>(_ => new ProfileRepository(Environment.GetEnvironmentVariable(UiStrings.aDF())));
        services.AddSingleton<IEncryptionService, EncryptionService>();
        services.AddSingleton<IProviderFactory, ProviderFactory>();
        services.AddSingleton<INoSqlConnectorFactory, NoSqlConnectorFactory>();
        services.AddSingleton<ISyncHistory>(_ => new SyncHistoryStore());
        services.AddSingleton<ISyncCheckpoint>(_ => new SyncCheckpointStore());
        services.AddSingleton<IAppSettings>(_ => settingsForCulture);

        // Gets the jobs folder from the GUI setting.
        ScheduleHelper.ConfiguredJobsFolder = () => settingsForCulture.Current.JobsFolder;

        services.AddSingleton<IHardwareIdentityProvider, WindowsHardwareIdentityProvider>();
        services.AddSingleton<DorvaRo.Licensing.Storage.ILicenseStorage>(_ => new DorvaRo.Licensing.Storage.LocalLicenseStorage());
        services.AddSingleton<LicenseSignatureVerifier>();

        var appVersion = GetAppVersion();
        services.AddSingleton<ILicenseApiClient>(sp => new HttpsLicenseApiClient(
            sp.GetRequiredService<HttpClient>(),
            null,
            appVersion,
            sp.GetService<ILogger<HttpsLicenseApiClient>>()));
        services.AddSingleton(sp => new LicenseService(
            sp.GetRequiredService<IHardwareIdentityProvider>(),
            sp.GetRequiredService<DorvaRo.Licensing.Storage.ILicenseStorage>(),
            sp.GetRequiredService<LicenseSignatureVerifier>(),
            sp.GetRequiredService<ILicenseApiClient>(),
            appVersion,
            sp.GetService<ILogger<LicenseService>>(),
            RuntimeInformation.OSDescription,
            WindowsEdition.Detect()));
        services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<ILicenseGate>(sp => sp.GetRequiredService<LicenseService>());

        // Update check against the release channel. Informational only: the paid-product boundary is the license gate.
        var infoVersion = typeof(Program).Assembly
                              .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? appVersion;
        services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
        services.AddSingleton<IUpdateChecker>(sp => new HttpUpdateChecker(infoVersion,
            sp.GetRequiredService<HttpClient>(), null, sp.GetService<ILogger<HttpUpdateChecker>>()));
        services.AddSingleton(sp => new UpdateInstaller(infoVersion, sp.GetRequiredService<HttpClient>()));
        services.AddSingleton<IUpdateLinkProvider>(sp => new HttpUpdateLinkProvider(sp.GetRequiredService<HttpClient>(), infoVersion, sp.GetService<ILogger<HttpUpdateLinkProvider>>()));
        services.AddSingleton<IUpdateCredentialProvider>(sp => new StoredLicenseUpdateCredentialProvider(sp.GetRequiredService<DorvaRo.Licensing.Storage.ILicenseStorage>()));

        // Version history panel (GUI only); its source comes from an embedded resource.
        services.AddSingleton<IReleaseHistoryProvider>(sp => new DorvaRo.Infrastructure.Update.HttpReleaseHistoryProvider(
            ReadEmbeddedText(UiStrings.oq()),
            sp.GetRequiredService<HttpClient>(),
            licenseFingerprint: null,
            sp.GetService<ILogger<DorvaRo.Infrastructure.Update.HttpReleaseHistoryProvider>>(),
            () => sp.GetRequiredService<ILicenseService>().Current.IsActivated));

        services.AddSingleton<IPostbackFailureLog>(_ => new PostbackFailureLog());
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<ICompareService, CompareService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IDataGeneratorService, DataGeneratorService>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<IIntegrationSecrets, DpapiIntegrationSecrets>();
        services.AddSingleton<IIntegrationDestinationFactory>(sp =>
            new IntegrationDestinationFactory(
                new BrokerDestinationFactory(),
                sp.GetRequiredService<IProfileRepository>(),
                sp.GetRequiredService<IProviderFactory>()));
        services.AddSingleton<IIntegrationService>(sp => new IntegrationService(
            sp.GetRequiredService<IProfileRepository>(),
            sp.GetRequiredService<IProviderFactory>(),
            sp.GetRequiredService<IIntegrationDestinationFactory>(),
            sp.GetRequiredService<IIntegrationSecrets>(),
            sp.GetRequiredService<ILicenseGate>(),
            null));
        services.AddSingleton<DorvaRo.Application.Services.IReferenceBenchmark>(sp => new DorvaRo.Application.Services.ReferenceBenchmark(
            sp.GetRequiredService<IProfileRepository>(),
            sp.GetRequiredService<IProviderFactory>()));
        services.AddSingleton<ReferenceBenchmarkJob>();
        services.AddSingleton(sp => new JobRunner(
            sp.GetRequiredService<IProfileRepository>(),
            sp.GetRequiredService<IProviderFactory>(),
            sp.GetRequiredService<ISyncService>(),
            sp.GetRequiredService<ICompareService>(),
            sp.GetRequiredService<IExportService>(),
            sp.GetService<ILogger<JobRunner>>(),
            sp.GetRequiredService<IIntegrationService>(),
            sp.GetRequiredService<IEncryptionService>(),
            sp.GetRequiredService<IDataGeneratorService>()));

        services.AddSingleton<MainShellForm>();

        return services;
    }

    /// <summary>
    /// Starts the anonymous usage telemetry and crash reporter from the settings. The returned bootstrapper
    /// is disposed by the caller so pending events are flushed before shutdown.
    /// </summary>
    /// <param name="services">Root container; resolves <see cref="IAppSettings"/> and the host <see cref="ILoggerFactory"/>.</param>
    private static TelemetryBootstrapper? StartTelemetry(IServiceProvider services)
    {
        var tel = services.GetRequiredService<DorvaRo.Infrastructure.Services.IAppSettings>().Current.Telemetry;

        return TelemetryBootstrapper.Start(
          tel,
          GetAppVersion(),
          services.GetService<ILoggerFactory>()?.CreateLogger(UiStrings.LL()),
          DorvaRo.Infrastructure.Services.SecretProtector.Unprotect(tel?.AuthSecretProtected ?? UiStrings.af()));
    }

    /// <summary>The installed release version WITHOUT a build-metadata suffix. Prefers the informational version
    /// (strips "+commit") over the assembly version.</summary>
    internal static string GetAppVersion()
    {
        var asm = typeof(Program).Assembly;
        var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var v = informational ?? asm.GetName().Version?.ToString() ?? UiStrings.Ji();
        var plus = v.IndexOf('+');
        return plus > 0 ? v.Substring(0, plus) : v;
    }

    /// <summary>Reads an embedded UTF-8 text resource; null when it is missing.</summary>
    /// <param name="manifestName">Türkçe: Manifest adı.</param>
    private static string? ReadEmbeddedText(string manifestName)
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream(manifestName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Built DI container; valid only while <see cref="RunGui"/> is on the stack.</summary>
    internal static IServiceProvider? Services { get; private set; }

    /// <summary>Main shell with crash reporting, telemetry and a license refresh before the window opens.</summary>
    private static int RunGui(ServiceCollection services)
    {
        using var provider = services.BuildServiceProvider();
        Services = provider;
        var logger = provider.GetRequiredService<ILogger<LauncherLogCategory>>();
        var filter = new HelpKeyMessageFilter();

        InstallCrashReporting(logger);
        ControlNamer.ScheduleNaming();

        logger.LogInformation(UiStrings.Ll(), GetAppVersion());

        using (StartTelemetry(provider))
        {
            // Refresh the license from the server at start-up; on timeout the shell shows the cached state.
            try
            {
                var refreshed = provider.GetRequiredService<ILicenseService>().RefreshAsync().Wait(TimeSpan.FromSeconds(5));
                if (!refreshed)
                {
                    logger.LogWarning("License refresh did not complete before the GUI startup (timeout); the shell shows the cached/offline state instead.");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, UiStrings.Lm());
            }

            try
            {
                Application.AddMessageFilter(filter);
                Application.Run(provider.GetRequiredService<MainShellForm>());
            }
            finally
            {
                Application.RemoveMessageFilter(filter);
                logger.LogInformation("DorvaRo GUI closed.");
            }

            if (RestartRequested)
            {
                try { _ = Process.Start(EngineLauncher.StartInfo()); }
                catch { }
            }

            return 0;
        }
    }

    /// <summary>Set by the main shell (post-install auto-restart); the GUI re-launches the EXE once the message loop exits.</summary>
    public static bool RestartRequested { get; set; }

    /// <summary>Global handlers: a GUI app has no console, so without this exceptions die or become hard to diagnose.</summary>
    private static void InstallCrashReporting(ILogger logger)
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // Exceptions on the UI thread (event handlers).
        Application.ThreadException += (_, e) => ReportCrash(logger, e.Exception, isTerminating: false);

        // Exceptions on any non-UI thread.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception ?? new InvalidOperationException("Non-exception unhandled: " + e.ExceptionObject);
            ReportCrash(logger, ex, e.IsTerminating);
        };

        // Unobserved task exceptions.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            logger.LogError(e.Exception, "Unobserved task exception");
            e.SetObserved();
        };
    }

    private static void ReportCrash(ILogger logger, Exception exception, bool isTerminating)
    {
        logger.LogError(exception, "Unhandled exception (terminating={Terminating})", isTerminating);

        var choice = MessageBox.Show(
            L.T("crash.message", exception.Message),
            L.T("crash.title"),
            MessageBoxButtons.YesNo,
            isTerminating ? MessageBoxIcon.Error : MessageBoxIcon.Warning);

        if (choice == DialogResult.Yes)
        {
            try { Clipboard.SetText(exception.ToString()); }
            catch { /* copying details is only a convenience */ }

            OpenIssueInBrowser(exception);
        }
    }

    /// <summary>Opens a prefilled crash report mail in the default mail client.</summary>
    private static void OpenIssueInBrowser(Exception exception)
    {
        var title = Uri.EscapeDataString(UiStrings.ak() + GetAppVersion() + UiStrings.LP() + exception.GetType().Name);
        var body = Uri.EscapeDataString(
            $"{UiStrings.ak()}{GetAppVersion()}{UiStrings.GX()}{Environment.OSVersion}{UiStrings.Lp()}");

        try
        {
            _ = Process.Start(new ProcessStartInfo(UiStrings.LQ() + title + UiStrings.Lq() + body) { UseShellExecute = true });
        }
        catch
        {
            /* No mail client; the details are already on the clipboard. */
        }
    }

    /// <summary>Logger category of the launcher.</summary>
    private sealed class LauncherLogCategory
    {
    }

    /// <summary>F1 on a focused control opens the help, regardless of which form has the focus.</summary>
    private sealed class HelpKeyMessageFilter : IMessageFilter
    {
        private const int WmKeyDown = 0x0100;
        public bool PreFilterMessage(ref Message message)
        {
            if (message.Msg != WmKeyDown || message.WParam != (IntPtr)0x70)
            {
                return false;
            }

            HelpLauncher.Show(Control.FromHandle(message.HWnd) ?? Form.ActiveForm);
            return true;
        }
    }
}
