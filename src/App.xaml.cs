/*
 * Starts the WPF application. Main lets Velopack run its install and update hooks, then builds and
 * runs App. OnStartup sets up a debug-level log file that rolls daily and keeps 7 files, then
 * initializes localization, global config, risk config, Firestore and the update service, in that
 * order. It then opens the dashboard when a remembered session's token can be refreshed, and the
 * login window otherwise. OnExit applies any pending update and then flushes the log.
 */
using System;
using System.Windows;
using lannotix.client.windows.Services;
using lannotix.client.windows.Services.Rtra;
using lannotix.client.windows.views;
using Serilog;
using Velopack;

namespace lannotix.client.windows
{
    public partial class App : Application
    {
        public services.FirebaseAuthService AuthService => services.FirebaseAuthService.Instance;

        [STAThread]
        public static void Main()
        {
            // Velopack handles its install/update hooks first, before any window exists.
            VelopackApp.Build().Run();
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// This is async void so it can await the token refresh. No window exists until that await
        /// completes, and an exception thrown after it is not observed by any caller.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(AppDataPaths.GetFile("app-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();
            Log.Information("Application starting");

            LocalizationService.Initialize();
            GlobalConfigService.Initialize();
            ScreenSinkRiskConfigService.Initialize();
            FirestoreDbProvider.Initialize(AppConfig.GetFirebaseProjectId());
            AppUpdateService.Instance.Start();

            // A remembered session whose token can be refreshed goes straight to the dashboard.
            Window first = SecureStorage.GetRememberMe() && !string.IsNullOrEmpty(SecureStorage.RetrieveUserId())
                && await AuthService.TryRefreshTokenAsync()
                ? new MainWindow()
                : new LoginView();
            // Made the main window explicitly because it is created after startup rather than from
            // a StartupUri.
            MainWindow = first;
            first.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs before CloseAndFlush, so anything logged while the update is applied still
            // reaches the file.
            AppUpdateService.Instance.ApplyUpdateOnExit();
            Log.Information("Application exiting");
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
