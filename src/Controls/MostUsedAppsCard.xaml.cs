/*
 * Shows the top app of today's usage as one of four panels (loading, empty, error, ready), chosen
 * by the state type of the data passed to UpdateFromData. Each update stores the data, recolors
 * the shared theme brushes by user mode, collapses every panel and then reveals the one matching
 * the state. The ready panel is filled by UpdateSuccessState with the app name, an icon or letter
 * placeholder, an impact badge and a message. While the control is loaded, a language change
 * replays the stored data so every localized string is rebuilt, and the view-more and retry links
 * only raise events for the host to act on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using Serilog;

namespace lannotix.client.windows.Controls
{
    public partial class MostUsedAppsCard : UserControl
    {
        /// <summary>
        /// Palette used whenever UserMode is anything other than exactly "quit_scrolling"; each
        /// badge background is its text color with a leading alpha byte, so it renders as a
        /// translucent tint.
        /// </summary>
        private static class DeepWorkTheme
        {
            public const string BadgeBg = "#336E5AFA";
            public const string BadgeText = "#6E5AFA";
            public const string ViewMore = "#6E5AFA";
        }

        private static class QuitScrollingTheme
        {
            public const string BadgeBg = "#33FF00DE";
            public const string BadgeText = "#FF00DE";
            public const string ViewMore = "#FF00DE";
        }

        /// <summary>
        /// Badge colors per impact type, resolved to brushes through BrushCache in
        /// ApplyImpactBadge; each background is its text color prefixed with alpha 26.
        /// </summary>
        private static class ImpactColors
        {
            public const string PositiveBg = "#264CAF50";
            public const string PositiveText = "#4CAF50";
            public const string NegativeBg = "#26FF5252";
            public const string NegativeText = "#FF5252";
            public const string NeutralBg = "#269EA3C7";
            public const string NeutralText = "#9EA3C7";
            public const string UnknownBg = "#26FFC107";
            public const string UnknownText = "#FFC107";
        }

        /// <summary>
        /// Last data given to UpdateFromData; stays null until the first call, so a language change
        /// before any data arrives redraws nothing.
        /// </summary>
        private AppStatsDisplayData _currentData;

        /// <summary>
        /// Raised by ViewMore_Click and RetryLink_Click with no arguments; the card itself neither
        /// navigates nor reloads.
        /// </summary>
        public event Action ViewMoreClicked;
        public event Action RetryClicked;

        public MostUsedAppsCard()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Removing before adding keeps a single subscription even if Loaded fires more than once.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// LanguageChanged is reached through the type name, so it is static and would keep this
        /// control referenced if the handler stayed attached.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (_currentData != null)
            {
                try
                {
                    // The redraw is queued on the application dispatcher, so it runs on the UI
                    // thread; the try only covers queuing, not errors thrown later inside
                    // UpdateFromData, and nothing happens when Application.Current is null.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateFromData(_currentData);
                    }));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "MostUsedAppsCard: Error updating on language change");
                }
            }
        }

        /// <summary>
        /// Expects data and data.State to be non-null. Example: State.Type Error with CanRetry
        /// false shows ErrorPanel with ErrorMessage and leaves RetryLink collapsed.
        /// </summary>
        public void UpdateFromData(AppStatsDisplayData data)
        {
            _currentData = data;
            // The comparison is exact and case-sensitive; "Quit_Scrolling" would get the deep work
            // palette.
            bool isQuitScrolling = data.UserMode == "quit_scrolling";

            ApplyTheme(isQuitScrolling);

            // Collapsing all four first keeps an earlier state from showing through; a Type value
            // outside the four cases leaves the card blank.
            LoadingPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ReadyPanel.Visibility = Visibility.Collapsed;

            switch (data.State.Type)
            {
                case FocusImpactStateType.Loading:
                    LoadingPanel.Visibility = Visibility.Visible;
                    break;

                case FocusImpactStateType.Empty:
                    // GetLocalizedText receives the English, Spanish and Portuguese variants in
                    // that order, the same order used everywhere in this class.
                    EmptyPanel.Text = LocalizationService.GetLocalizedText(
                        "No app usage recorded today.",
                        "No se registró uso de apps hoy.",
                        "Nenhum uso de apps registrado hoje.");
                    EmptyPanel.Visibility = Visibility.Visible;
                    break;

                case FocusImpactStateType.Error:
                    ErrorText.Text = data.State.ErrorMessage;
                    RetryLink.Visibility = data.State.CanRetry ? Visibility.Visible : Visibility.Collapsed;
                    RetryLink.Text = LocalizationService.GetLocalizedText("Retry", "Reintentar", "Tentar novamente");
                    ErrorPanel.Visibility = Visibility.Visible;
                    break;

                case FocusImpactStateType.Success:
                    UpdateSuccessState(data);
                    ReadyPanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Fills the ready panel's contents only; UpdateFromData makes the panel visible after this
        /// returns.
        /// </summary>
        private void UpdateSuccessState(AppStatsDisplayData data)
        {
            var app = data.State.TopApp;
            // With no TopApp the method returns before touching any text, and the caller still
            // shows ReadyPanel with whatever it held from before.
            if (app == null) return;

            MostUsedText.Text = LocalizationService.GetLocalizedText("MOST USED", "MÁS USADO", "MAIS USADO");
            AppNameText.Text = app.AppName;

            if (app.IconBitmap != null)
            {
                AppIconImage.Source = app.IconBitmap;
                IconBorder.Visibility = Visibility.Visible;
                IconPlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                IconBorder.Visibility = Visibility.Collapsed;
                IconPlaceholder.Visibility = Visibility.Visible;
                // Uses the uppercased first character of the name, e.g. "notepad" gives "N"; an
                // empty or null name gives "?".
                PlaceholderLetter.Text = !string.IsNullOrEmpty(app.AppName)
                    ? app.AppName[0].ToString().ToUpper()
                    : "?";
            }

            ApplyImpactBadge(app.CurrentImpactType);
            ImpactMessageText.Text = GetImpactMessage(app.CurrentImpactType);
            ViewMoreText.Text = LocalizationService.GetLocalizedText("View more >", "Ver más >", "Ver mais >");
        }

        /// <summary>
        /// Sets badge colors and label together so they always match the same impact type.
        /// </summary>
        private void ApplyImpactBadge(ImpactType type)
        {
            string bgColor, textColor, label;
            switch (type)
            {
                case ImpactType.Positive:
                    bgColor = ImpactColors.PositiveBg;
                    textColor = ImpactColors.PositiveText;
                    label = LocalizationService.GetLocalizedText("Positive", "Positivo", "Positivo");
                    break;
                case ImpactType.Negative:
                    bgColor = ImpactColors.NegativeBg;
                    textColor = ImpactColors.NegativeText;
                    label = LocalizationService.GetLocalizedText("Negative", "Negativo", "Negativo");
                    break;
                case ImpactType.Neutral:
                    bgColor = ImpactColors.NeutralBg;
                    textColor = ImpactColors.NeutralText;
                    label = LocalizationService.GetLocalizedText("Neutral", "Neutro", "Neutro");
                    break;
                // Every value other than Positive, Negative or Neutral lands here and is labeled
                // as outside the rules in yellow.
                default:
                    bgColor = ImpactColors.UnknownBg;
                    textColor = ImpactColors.UnknownText;
                    label = LocalizationService.GetLocalizedText("Not in rules", "Sin reglas", "Sem regras");
                    break;
            }

            ImpactBadge.Background = Helpers.BrushCache.Get(bgColor);
            ImpactBadgeText.Foreground = Helpers.BrushCache.Get(textColor);
            ImpactBadgeText.Text = label;
        }

        /// <summary>
        /// Follows the same branches as ApplyImpactBadge, so the message and badge agree for any
        /// impact type.
        /// </summary>
        private string GetImpactMessage(ImpactType type)
        {
            switch (type)
            {
                case ImpactType.Positive:
                    return LocalizationService.GetLocalizedText("Positive impact right now",
                        "Impacto positivo ahora", "Impacto positivo agora");
                case ImpactType.Negative:
                    return LocalizationService.GetLocalizedText("Negative impact right now",
                        "Impacto negativo ahora", "Impacto negativo agora");
                case ImpactType.Neutral:
                    return LocalizationService.GetLocalizedText("Neutral impact right now",
                        "Impacto neutro ahora", "Impacto neutro agora");
                default:
                    return LocalizationService.GetLocalizedText("Not in current rules",
                        "No está en las reglas actuales", "Não está nas regras atuais");
            }
        }

        /// <summary>
        /// Changes the Color of existing named brushes instead of assigning new ones, so every
        /// element that uses these brushes picks up the new palette.
        /// </summary>
        private void ApplyTheme(bool isQuitScrolling)
        {
            string badgeBg = isQuitScrolling ? QuitScrollingTheme.BadgeBg : DeepWorkTheme.BadgeBg;
            string badgeText = isQuitScrolling ? QuitScrollingTheme.BadgeText : DeepWorkTheme.BadgeText;
            string viewMore = isQuitScrolling ? QuitScrollingTheme.ViewMore : DeepWorkTheme.ViewMore;

            // ColorConverter.ConvertFromString returns object, so the result is cast to Color
            // before assignment.
            BadgeBgBrush.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(badgeBg);
            BadgeTextBrush.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(badgeText);
            ViewMoreBrush.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(viewMore);
        }

        private void ViewMore_Click(object sender, MouseButtonEventArgs e)
        {
            ViewMoreClicked?.Invoke();
        }

        private void RetryLink_Click(object sender, MouseButtonEventArgs e)
        {
            RetryClicked?.Invoke();
        }
    }
}
