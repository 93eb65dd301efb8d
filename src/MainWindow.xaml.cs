/*
 * Builds the signed-in user's service graph in the constructor, where the focus rules and focus
 * evaluator share one FocusNegativeService and the tracker and Layer 3 state manager share one
 * DataManager. It also restores the last persisted risk score and session type before anything
 * runs. Service events reach the cards through OnUi, because they may fire on other threads.
 * Loaded starts the services in a fixed order. Closed, logout and session expiry all end in
 * StopServices, which the _stopped flag limits to a single run.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using lannotix.client.windows.Services.Rtra;
using lannotix.client.windows.views;
using Serilog;

namespace lannotix.client.windows
{
    /// <summary>
    /// The dashboard, and the composition root: it starts the signed-in user's services, feeds each card from
    /// them on the UI thread, submits the activity records every 5 minutes, and tears everything down at logout.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string WEB_DASHBOARD_URL = "https://web.flowapp.example/dashboard";

        /// <summary>
        /// 300000 ms is 5 minutes. The timer is enabled in its initializer, so it counts from
        /// construction, and its Elapsed fires on a thread-pool thread.
        /// </summary>
        private readonly System.Timers.Timer submissionTimer = new System.Timers.Timer(300000) { AutoReset = true, Enabled = true };
        /// <summary>
        /// Read once; every user-keyed service below is given this same id.
        /// </summary>
        private readonly string _userId = SecureStorage.RetrieveUserId();
        private readonly UserDocumentService _userDocument = new UserDocumentService();
        private readonly CoachAdviceRepository _coachAdvice = new CoachAdviceRepository();
        private readonly CommitmentRepository _commitment = new CommitmentRepository();
        private readonly CircleRepository _circle = new CircleRepository();
        private readonly AppStatsRepository _appStats = new AppStatsRepository();
        private readonly FocusNegativeService _focusNegative = new FocusNegativeService();
        private readonly FocusRulesRepository _focusRules;
        private readonly DataManager _dataManager;
        private readonly AppFocusEvaluator _focusEvaluator;
        private readonly ActivityTracker _tracker;
        private readonly Layer3StateManager _layer3;
        private FocusWarningOverlay _focusWarning;
        private CoachAdviceDisplayData _lastAdvice;
        private Newtonsoft.Json.Linq.JToken _lastGroup;
        private bool _stopped;

        public MainWindow()
        {
            InitializeComponent();
            // Created here rather than as field initializers because they depend on other fields.
            // _focusRules and _focusEvaluator both receive the same _focusNegative.
            _focusRules = new FocusRulesRepository(_focusNegative);
            _dataManager = new DataManager(_userId);
            _focusEvaluator = new AppFocusEvaluator(_focusNegative);
            _tracker = new ActivityTracker(_dataManager, _focusEvaluator);
            // The local engine and the orchestrator use the same _focusRules, and the manager
            // persists through the shared _dataManager.
            _layer3 = Layer3StateManager.CreateInstance(
                new RiskAssessmentOrchestrator(new Layer3LocalEngine(_focusRules), new Layer2ApiService(), _focusRules), _dataManager);
            // Showing the persisted values right away fills the risk and streak bars before the
            // first assessment. An unknown session type name leaves the streak bar unchanged.
            var persisted = _layer3.ReadPersistedState();
            if (persisted != null)
            {
                RiskBar.Value = persisted.RiskScore;
                if (Enum.TryParse<Models.Rtra.SessionType>(persisted.SessionTypeName, out var sessionType)) StreakBar.UpdateLiveSessionType(sessionType);
            }

            // An async event handler is async void, so exceptions must be caught here. The user
            // mode is applied to commitment and app stats before the coach advice is awaited.
            _userDocument.CoachFieldsChanged += async fields =>
            {
                try
                {
                    _commitment.SetUserMode(fields.Mode);
                    _appStats.SetUserMode(fields.Mode);
                    await _coachAdvice.OnUserFieldsChangedAsync(fields);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "MainWindow: failed to apply the coach fields");
                }
            };
            _userDocument.SocialCountsChanged += _circle.OnSocialCountsChanged;
            // The group is kept so that a language change can replay it.
            _userDocument.GroupChanged += group => _commitment.OnGroupDataChanged(_lastGroup = group);
            _userDocument.LastSlotsChanged += slots => OnUi(() => StreakBar.UpdateStreak(CurrentStreakData.FromLastSlots(slots)));
            _userDocument.DisplayNameChanged += _ => OnUi(HamburgerMenu.RefreshUserDisplayName);
            _coachAdvice.AdviceUpdated += data => OnUi(() =>
            {
                CoachAdviceCard.Visibility = Visibility.Visible;
                // _lastAdvice is kept for TimestampTick and cleared by AdviceExpired.
                CoachAdviceCard.UpdateFromAdvice(_lastAdvice = data);
            });
            _coachAdvice.AdviceExpired += () => OnUi(() =>
            {
                _lastAdvice = null;
                CoachAdviceCard.Visibility = Visibility.Collapsed;
            });
            _coachAdvice.TimestampTick += () => OnUi(() =>
            {
                // Only the relative time text is refreshed, and only while advice is shown.
                if (_lastAdvice?.Advice != null) CoachAdviceCard.UpdateTimestamp(_lastAdvice.Advice.TimestampUtc);
            });
            _commitment.CommitmentUpdated += data => OnUi(() =>
            {
                CommitmentCard.Visibility = Visibility.Visible;
                CommitmentCard.UpdateFromData(data);
            });
            _commitment.CommitmentCleared += () => OnUi(() => CommitmentCard.Visibility = Visibility.Collapsed);
            _circle.DataUpdated += data => OnUi(() => CircleCard.UpdateFromData(data));
            _appStats.DataUpdated += data => OnUi(() => MostUsedAppsCard.UpdateFromData(data));
            // Not routed through OnUi, so the re-evaluation runs on whatever thread raised
            // RulesRefreshed.
            _focusRules.RulesRefreshed += _focusEvaluator.ForceReevaluation;
            _layer3.AssessmentUpdated += assessment => OnUi(() =>
            {
                RiskBar.Value = assessment.ScreenSinkProbability;
                StreakBar.UpdateLiveSessionType(assessment.SessionType);
            });

            LocalizationService.LanguageChanged += OnLanguageChanged;
            HamburgerMenu.LogoutRequested += (s, e) => Logout();
            services.FirebaseAuthService.Instance.AuthenticationStateChanged += OnAuthenticationStateChanged;
            // The manual sync button and the 5-minute timer share SubmitRecordsAsync.
            SyncStatusCard.ManualSyncRequested += async (s, e) => await SubmitRecordsAsync();
            CircleCard.OpenCircleRequested += OpenWebDashboard;
            MostUsedAppsCard.ViewMoreClicked += OpenWebDashboard;
            MostUsedAppsCard.RetryClicked += async () => await _appStats.ManualRefreshAsync();
            submissionTimer.Elapsed += async (s, e) => await SubmitRecordsAsync();

            // Shows the stored last submission time before any submission happens in this session.
            SyncStatusCard.UpdateSyncStatus(Properties.Settings.Default.LastSubmissionTime);
            // Services start only once the window has loaded and its cards exist.
            Loaded += async (s, e) => await StartServicesAsync();
            Closed += (s, e) => StopServices();
        }

        private async Task StartServicesAsync()
        {
            try
            {
                _tracker.Start();
                FlowPointsCard.Initialize(_userDocument);
                FlowPointsCard.SetAppStatsRepository(_appStats);
                _focusWarning = FocusWarningOverlay.Attach(_focusEvaluator);
                _coachAdvice.Initialize(_userId);

                // _focusRules is started before _appStats, which receives it. _userDocument is
                // initialized after the repositories that its events feed. A failing step skips
                // the remaining ones, and the error is only logged.
                await GlobalConfigListener.StartAsync();
                await _focusRules.StartAsync();
                await _circle.InitializeAsync(_userId);
                await _appStats.InitializeAsync(_userId, _focusRules);
                await _userDocument.InitializeAsync(_userId);
                await _layer3.InitializeAsync(_userId);
                CustomTokenCache.PreFetchCustomToken();
                Log.Information("MainWindow: services started for {UserId}", _userId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MainWindow: failed to start services");
            }
        }

        private async Task SubmitRecordsAsync()
        {
            // Called from the timer thread as well as the UI thread, so the status update goes
            // through OnUi. A false result shows "Submission failed" next to the stored time.
            var submitted = await _dataManager.SubmitPendingAsync();
            OnUi(() => SyncStatusCard.UpdateSyncStatus(Properties.Settings.Default.LastSubmissionTime,
                submitted ? null : "Submission failed"));
        }

        /// <summary>
        /// async void: a failure to get a token is logged, and the dashboard is then opened without
        /// the token.
        /// </summary>
        private async void OpenWebDashboard()
        {
            var url = WEB_DASHBOARD_URL;
            try
            {
                var token = await CustomTokenCache.GetValidCustomTokenAsync();
                if (!string.IsNullOrEmpty(token)) url += "?customToken=" + token;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "MainWindow: no custom token, opening the plain dashboard");
            }
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        /// <summary>The circle card's texts and the commitment (chosen by language from the group) follow the language.</summary>
        private void OnLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            OnUi(CircleCard.ApplyLocalization);
            // Replaying the last group lets the commitment pick its text in the new language.
            if (_lastGroup != null) _commitment.OnGroupDataChanged(_lastGroup);
        }

        private void OnAuthenticationStateChanged(object sender, services.AuthenticationStateChangedEventArgs e)
        {
            // TokenProvider has already kept or cleared the stored session by the remember-me choice.
            if (e.State == services.FirebaseAuthService.AuthState.SessionExpired) OnUi(() => Logout(clearStorage: false));
        }

        private void Logout(bool clearStorage = true)
        {
            // A second logout, or the Closed event raised by Close below, finds _stopped set and
            // returns.
            if (_stopped) return;
            StopServices();
            if (clearStorage) services.FirebaseAuthService.Instance.SignOut();
            CustomTokenCache.ClearCache();
            // Not awaited, and skipped when no provider instance exists.
            _ = FirestoreDbProvider.Instance?.ResetAsync();
            var login = new LoginView();
            // The login window becomes the main window and is shown before this one closes, so the
            // application keeps an open main window.
            Application.Current.MainWindow = login;
            login.Show();
            Close();
        }

        private void StopServices()
        {
            if (_stopped) return;
            // Set before teardown begins, so re-entry during teardown returns at once.
            _stopped = true;
            // Unsubscribing from these singleton and static events stops them from reaching this
            // closed window.
            services.FirebaseAuthService.Instance.AuthenticationStateChanged -= OnAuthenticationStateChanged;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            // The timer is stopped first, so no new submission starts while services are being
            // disposed.
            submissionTimer.Stop();
            submissionTimer.Dispose();
            _tracker.Dispose();
            _layer3.Dispose();
            GlobalConfigListener.Stop();
            _focusRules.Stop();
            _focusWarning?.Close();
            _appStats.Dispose();
            _circle.Dispose();
            _commitment.Dispose();
            _coachAdvice.Dispose();
            _userDocument.Dispose();
            Log.Information("MainWindow: services stopped");
        }

        /// <summary>
        /// Queued asynchronously. Callers do not wait, and actions posted at the same priority run
        /// in order.
        /// </summary>
        private void OnUi(Action action) => Dispatcher.BeginInvoke(action);
    }
}
