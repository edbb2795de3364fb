/*
 * Starts the teacher console inside OnStartup: it enforces one running copy, hooks crash logging
 * into three unhandled-exception sources, gets a usable licence, then alternates login and
 * dashboard dialogs. The order matters: a second copy exits before anything is created, and the
 * crash hooks are mounted before licence and login so that failures there are recorded. The
 * licence value passes from the stored check or the activation dialog into login. It is then
 * replaced by whatever login returns before each dashboard opens. One database instance is shared
 * by every step.
 */
using System.Text.Json;
using System.Windows;
using Elrator.Core.Data;
using Elrator.Core.Diagnostics;
using Elrator.Core.Licensing;
using Elrator.UI;

namespace Elrator.Teacher;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>Global crash logger instance mounted across Teacher sessions in memory.</summary>
    public static CrashReportManager? CrashReporter { get; private set; }

    /// <summary>
    /// Exit disposes and clears this guard; ProcessExit disposes it only while it is still set.
    /// </summary>
    private SessionSingleInstanceGuard? _singleInstance;

    /// <summary>
    /// Handles application startup, user session gating, and dynamic dashboard routing.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstance = SessionSingleInstanceGuard.Acquire("Teacher", () =>
        {
            // The callback hops to the UI dispatcher before touching windows, because WPF windows
            // may only be used from the thread that owns them.
            Dispatcher.InvokeAsync(() =>
            {
                var target = MainWindow;
                // Between sessions MainWindow may be null or a dashboard that has already closed.
                // In that case the first loaded window, such as the login or activation dialog, is
                // brought forward instead.
                if (target == null || !target.IsLoaded)
                {
                    foreach (Window window in Windows)
                    {
                        if (window.IsLoaded)
                        {
                            target = window;
                            break;
                        }
                    }
                }

                if (target != null)
                {
                    if (!target.IsVisible) target.Show();
                    if (target.WindowState == WindowState.Minimized) target.WindowState = WindowState.Normal;
                    target.Activate();
                }
            });
        });
        // A second copy releases its guard and ends with code 0 before base startup, so it never
        // creates the database, crash logger or any window.
        if (!_singleInstance.IsPrimaryInstance)
        {
            _singleInstance.Dispose();
            _singleInstance = null;
            System.Environment.Exit(0);
            return;
        }

        base.OnStartup(e);

        // Muat tema UI segera sebelum Window manapun dipanggil
        UiAppearanceManager.Initialize();

        // Set application shutdown mode to OnExplicitShutdown initially so offline activation window can stay open
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Crash auto-upload stays on unless the stored setting is exactly "0"; a missing setting
        // reads as "1".
        var db = new ElratorDatabase();

        // Mount crash reporter BEFORE login/license checks
        CrashReporter = new CrashReportManager(
            role: "Teacher",
            appVersion: UiAppearanceManager.AppVersionRaw,
            enableCloudUpload: true,
            customLogsDir: null,
            customEndpointUrl: null)
        {
            AutoUploadEnabled = db.GetSetting("AutoUploadCrashLogs", "1") != "0"
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object, so a thrown non-Exception value is not recorded.
            if (args.ExceptionObject is Exception ex)
            {
                CrashReporter.RecordException("APPDOMAIN_FATAL", ex);
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashReporter.RecordException("TASK_UNOBSERVED", args.Exception);
            // The task exception is marked observed only after it has been logged.
            args.SetObserved();
        };

        DispatcherUnhandledException += (_, args) =>
        {
            CrashReporter.RecordException("UI_UNHANDLED", args.Exception);
            MessageBox.Show($"Terjadi kendala terisolasi (log teknis telah dicatat): {args.Exception.Message}",
                "Elrator Teacher", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Setting Handled keeps the dispatcher running after the warning, so the exception
            // does not end the application.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Disposal errors are swallowed here because the process is already ending.
            try { _singleInstance?.Dispose(); } catch { /* exit cleanup best-effort */ }
        };

        Exit += (_, _) =>
        {
            CrashReporter.Dispose();
            _singleInstance?.Dispose();
            _singleInstance = null;
        };


        // Periksa keutuhan lisensi resmi
        var licenseCheck = LicenseManager.LoadOfficialOrBuiltInTrial();
        LicensePayload license;

        // Both a failed check and a valid result with no licence object lead to activation.
        // Cancelling or activating nothing shuts the application down.
        if (!licenseCheck.IsValid || licenseCheck.License == null)
        {
            var activationWindow = new ActivationWindow(licenseCheck.Message);
            var activationResult = activationWindow.ShowDialog();

            if (activationResult != true || activationWindow.ActivatedLicense == null)
            {
                Shutdown();
                return;
            }

            license = activationWindow.ActivatedLicense;
        }
        else
        {
            license = licenseCheck.License;

            // Sinkronkan lisensi lokal di background secara tidak blokir UI thread (batas maksimum 5 detik)
            // Setiap error jaringan atau server offline akan ditelan sebagai terisolasi.
            if (!string.IsNullOrWhiteSpace(license.SerialKey))
            {
                var serialToSync = license.SerialKey;
                // The sync runs fire-and-forget and its result is discarded, so the local licence
                // object used below is never changed by it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        // The version is formatted as major.minor.build, for example 3.4.12, with
                        // a fixed fallback string when the assembly has no version.
                        string appVer = ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "5.2.1";
                        await OnlineLicenseClient.SyncOnlineAsync(serialToSync, appVer, null, null, null, cts.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Offline / Network timeout: biarkan aplikasi berjalan dengan status lisensi saat ini
                        // karena masa berlaku telah divalidasi oleh LicenseManager di atas.
                    }
                });
            }
        }

        // Tampilkan sesi login; ganti kelas/siswa dari dalam dasbor tanpa memulai ulang aplikasi.
        while (true)
        {
            // A new login window is built on every pass with the current licence. Explicit
            // shutdown mode keeps the application alive between these modal dialogs.
            var loginWindow = new LoginWindow(db, license);
            var loginResult = loginWindow.ShowDialog();

            if (loginResult != true || loginWindow.LoggedInAccount == null)
            {
                Shutdown();
                return;
            }

            // The licence is taken from login, so a licence changed during login reaches the
            // dashboard and the next pass.
            license = loginWindow.ActiveLicense;
            var mainWindow = new MainWindow(db, license, loginWindow.SelectedClassName, loginWindow.LoggedInAccount!, loginWindow.SelectedSubject);
            MainWindow = mainWindow;
            mainWindow.ShowDialog();
            // Only a logout loops back to login; closing the dashboard any other way shuts down.
            if (mainWindow.LogoutRequested)
            {
                continue;
            }
            Shutdown();
            return;
        }
    }

}
