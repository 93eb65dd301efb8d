using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using Serilog;
using lannotix.client.windows.Models;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Service for managing application localization with support for Spanish, English, and Portuguese
    /// </summary>
    public static class LocalizationService
    {
        #region Events
        
        /// <summary>
        /// Event fired when the application language changes
        /// </summary>
        public static event EventHandler<LanguageChangedEventArgs>? LanguageChanged;
        
        #endregion

        #region Properties
        
        /// <summary>
        /// Null until Initialize runs; GetUIText checks for null and uses the built-in dictionary
        /// in that case.
        /// </summary>
        private static ResourceManager? _resourceManager;
        
        /// <summary>
        /// Gets the current application language setting
        /// </summary>
        public static AppLanguage CurrentLanguage => UserSettingsService.CurrentSettings.Language;
        
        /// <summary>
        /// Gets the current language code (es, en, pt) for API calls and UI display
        /// </summary>
        public static string CurrentLanguageCode => CurrentLanguage.ToLanguageCode();
        
        #endregion
        
        #region Initialization
        
        /// <summary>
        /// Initializes the LocalizationService and applies the saved language setting
        /// </summary>
        public static void Initialize()
        {
            // Every step is inside one try, so a failure while creating the ResourceManager also
            // skips the settings subscription and the initial ApplyLanguage; the app then keeps
            // the OS culture and GetUIText falls back to the built-in dictionary.
            try
            {
                // Initialize ResourceManager (primary method)
                if (_resourceManager == null)
                {
                    // The base name must match the embedded resource path (default namespace plus
                    // folder plus file name without culture suffix); a mismatch does not throw
                    // here but makes every GetString call throw MissingManifestResourceException,
                    // which GetUIText catches and routes to the built-in dictionary.
                    _resourceManager = new ResourceManager("lannotix.client.windows.Resources.Strings", typeof(LocalizationService).Assembly);
                    Log.Debug("ResourceManager initialized successfully");
                }
                
                // Subscribe to settings changes to detect language changes
                UserSettingsService.SettingsChanged += OnUserSettingsChanged;
                
                // Apply the current language setting
                ApplyLanguage(CurrentLanguage);
                
                // Reads the setting again instead of reusing the applied value, so the logged
                // language is whatever UserSettingsService holds at this moment.
                Log.Information("LocalizationService initialized with language: {Language}", CurrentLanguage);
            }
            catch (Exception ex)
            {
                // Initialization failures are logged and swallowed; callers cannot tell whether
                // the service is live, and GetUIText still works through its fallbacks.
                Log.Error(ex, "Failed to initialize LocalizationService");
            }
        }
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Applies the specified language to the application
        /// </summary>
        /// <param name="language">The language to apply</param>
        public static void ApplyLanguage(AppLanguage language)
        {
            try
            {
                var newLanguageCode = language.ToLanguageCode();
                // The code from ToLanguageCode must be a culture name .NET accepts; an unknown
                // name throws CultureNotFoundException, caught below, so neither the culture nor
                // the event changes.
                var cultureInfo = new CultureInfo(newLanguageCode);
                
                // Set culture globally
                System.Globalization.CultureInfo.CurrentCulture = cultureInfo;
                // CurrentCulture and CurrentUICulture only affect the calling thread, normally the
                // UI thread.
                System.Globalization.CultureInfo.CurrentUICulture = cultureInfo;
                // The DefaultThread values cover threads started after this point; threads already
                // running keep their old culture.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                
                // The event is raised after every culture is set, so handlers that re-read
                // resources or format values already see the new culture.
                Log.Information("Applied language: {Language} ({LanguageCode})", language, newLanguageCode);
                
                // Fire language changed event
                LanguageChanged?.Invoke(null, new LanguageChangedEventArgs(language, newLanguageCode));
            }
            catch (Exception ex)
            {
                // Any exception thrown by a LanguageChanged handler also lands here and stops the
                // handlers after it from running.
                Log.Error(ex, "Failed to apply language: {Language}", language);
            }
        }
        
        /// <summary>
        /// Gets localized text based on the current language setting
        /// </summary>
        /// <param name="textEn">English text</param>
        /// <param name="textEs">Spanish text</param>
        /// <param name="textPt">Portuguese text</param>
        /// <returns>Localized text for current language</returns>
        public static string GetLocalizedText(string textEn, string textEs, string textPt)
        {
            // A null translation falls back to English and then to an empty string, so the result
            // is never null. An empty string is not null, so an empty Spanish or Portuguese text
            // is returned as-is instead of the English one.
            return CurrentLanguage switch
            {
                AppLanguage.Spanish => textEs ?? textEn ?? "",
                AppLanguage.Portuguese => textPt ?? textEn ?? "",
                AppLanguage.English => textEn ?? "",
                _ => textEn ?? ""
            };
        }
        
        /// <summary>
        /// Gets localized score text from a daily score response
        /// </summary>
        /// <param name="response">Daily score response object with multilingual text properties (e.g., DailyScoreTextEn, DailyScoreTextEs, DailyScoreTextPt)</param>
        /// <returns>Localized score text for current language or fallback</returns>
        public static string GetLocalizedScoreText(dynamic response)
        {
            try
            {
                // Missing values stay null, so for Spanish and Portuguese GetLocalizedText falls
                // back to the English text. With a dynamic argument, a property the runtime type
                // lacks throws RuntimeBinderException, handled below.
                string textEn = response?.DailyScoreTextEn?.ToString() ?? "";
                string textEs = response?.DailyScoreTextEs?.ToString();
                string textPt = response?.DailyScoreTextPt?.ToString();
                
                var localizedText = GetLocalizedText(textEn, textEs, textPt);
                
                Log.Debug("Selected localized score text for language '{Language}': '{Text}'", 
                    CurrentLanguage, localizedText);
                
                return localizedText;
            }
            catch (Exception ex)
            {
                // The fallback reads the English member again; "Score" is used when the English
                // text is null or that member is what threw.
                Log.Warning(ex, "Failed to get localized score text, using fallback");
                // Fallback to English text
                try { return response?.DailyScoreTextEn?.ToString() ?? "Score"; }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return "Score"; }
            }
        }
        
        /// <summary>
        /// Gets localized UI text using ResourceManager
        /// </summary>
        /// <param name="key">The resource key for the UI text</param>
        /// <returns>Localized text for current language</returns>
        public static string GetUIText(string key)
        {
            try
            {
                // Try ResourceManager first (proper way)
                if (_resourceManager != null)
                {
                    // The lookup uses the culture derived from the stored setting, not
                    // CurrentUICulture, so it stays right even on a thread whose culture was never
                    // set.
                    var currentCulture = GetCultureForLanguage(CurrentLanguage);
                    var localizedText = _resourceManager.GetString(key, currentCulture);
                    
                    // An empty resource value counts as missing and moves on to the English
                    // lookup.
                    if (!string.IsNullOrEmpty(localizedText))
                    {
                        return localizedText;
                    }
                    
                    // Fallback to English if key not found in current language
                    if (currentCulture.Name != "en")
                    {
                        // ResourceManager already falls back to the neutral resources by itself;
                        // this explicit English lookup only changes the result when the neutral
                        // resources are not English.
                        localizedText = _resourceManager.GetString(key, new CultureInfo("en"));
                        if (!string.IsNullOrEmpty(localizedText))
                        {
                            Log.Debug("Using English fallback for key: {Key}", key);
                            return localizedText;
                        }
                    }
                    
                    // The key is in neither the current language nor English, so lookup continues
                    // in the built-in dictionary below.
                    Log.Warning("UI text key not found in resources: {Key}", key);
                }
                else
                {
                    Log.Warning("ResourceManager not initialized, falling back to hardcoded texts");
                }
                
                // Ultimate fallback to hardcoded dictionary (legacy support)
                return GetUITextFallback(key);
            }
            catch (Exception ex)
            {
                // Errors here include a missing resource manifest or a null key; both end in the
                // dictionary fallback. A null key then throws again in TryGetValue, outside this
                // try.
                Log.Error(ex, "Error getting UI text for key: {Key}", key);
                return GetUITextFallback(key);
            }
        }
        
        /// <summary>
        /// Converts AppLanguage to CultureInfo
        /// </summary>
        private static CultureInfo GetCultureForLanguage(AppLanguage language)
        {
            // Unknown enum values map to English, as GetLocalizedText does, so both lookup paths
            // agree.
            return language switch
            {
                AppLanguage.Spanish => new CultureInfo("es"),
                AppLanguage.Portuguese => new CultureInfo("pt"),
                AppLanguage.English => new CultureInfo("en"),
                _ => new CultureInfo("en")
            };
        }
        
        /// <summary>
        /// Fallback method using hardcoded dictionary (legacy support)
        /// </summary>
        private static string GetUITextFallback(string key)
        {
            // The dictionary is built anew on every call; it is only reached on the fallback path.
            var uiTexts = GetUITexts();
            
            if (uiTexts.TryGetValue(key, out var textSet))
            {
                return GetLocalizedText(textSet.En, textSet.Es, textSet.Pt);
            }
            
            // An unknown key is returned unchanged, so a missing translation shows up as its raw
            // key in the UI and never as an empty or null value.
            return key; // Return the key itself if no translation found
        }
        
        /// <summary>
        /// Legacy dictionary for fallback support
        /// </summary>
        private static Dictionary<string, UITextTranslations> GetUITexts()
        {
            // Keys are case-sensitive and must match the resource keys passed to GetUIText. The
            // UITextTranslations arguments are in En, Es, Pt order.
            return new Dictionary<string, UITextTranslations>
            {
                // Settings window
                ["Settings"] = new UITextTranslations("Settings", "Configuración", "Configurações"),
                ["Language"] = new UITextTranslations("Language", "Idioma", "Idioma"),
                ["AutoStart"] = new UITextTranslations("Start application on system boot", "Iniciar aplicación al arrancar el sistema", "Iniciar aplicação na inicialização do sistema"),
                ["SystemIntegration"] = new UITextTranslations("System Integration", "Integración del Sistema", "Integração do Sistema"),
                ["SaveChanges"] = new UITextTranslations("Save", "Guardar", "Salvar"),
                ["Cancel"] = new UITextTranslations("Cancel", "Cancelar", "Cancelar"),
                ["About"] = new UITextTranslations("About", "Acerca de", "Sobre"),
                ["Logout"] = new UITextTranslations("Logout", "Cerrar Sesión", "Sair"),
                ["User"] = new UITextTranslations("User", "Usuario", "Usuário"),
                
                // Common messages
                ["ConfirmLogout"] = new UITextTranslations(
                    "Are you sure you want to logout?",
                    "¿Estás seguro de que quieres cerrar sesión?",
                    "Tem certeza de que deseja sair?"
                ),
                ["UnsavedChanges"] = new UITextTranslations(
                    "You have unsaved changes. Are you sure you want to close?",
                    "Tienes cambios sin guardar. ¿Estás seguro de que quieres cerrar?",
                    "Você tem alterações não salvas. Tem certeza de que deseja fechar?"
                ),
                ["SettingsSaved"] = new UITextTranslations(
                    "Settings saved successfully!",
                    "¡Configuración guardada exitosamente!",
                    "Configurações salvas com sucesso!"
                ),
                ["SavingSettings"] = new UITextTranslations(
                    "Saving settings...",
                    "Guardando configuración...",
                    "Salvando configurações..."
                ),
                ["AutoStartDescription"] = new UITextTranslations(
                    "When enabled, ZallenixApp will automatically start when you log into Windows.",
                    "Cuando esté habilitado, ZallenixApp se iniciará automáticamente cuando inicies sesión en Windows.",
                    "Quando habilitado, o ZallenixApp iniciará automaticamente quando você fizer login no Windows."
                ),
                
                // Session Type Card
                ["SeeYourStats"] = new UITextTranslations("See your stats", "Ver tus estadísticas", "Ver suas estatísticas"),
                ["SessionType_DeepWork"] = new UITextTranslations("DeepWork", "DeepWork", "DeepWork"),
                ["SessionType_ShallowWork"] = new UITextTranslations("ShallowWork", "ShallowWork", "ShallowWork"),
                ["SessionType_DispersedMode"] = new UITextTranslations("DispersedMode", "DispersedMode", "DispersedMode"),
                ["SessionType_ScreenSink"] = new UITextTranslations("ScreenSink", "ScreenSink", "ScreenSink"),
                ["SessionType_ScreenFree"] = new UITextTranslations("ScreenFree", "ScreenFree", "ScreenFree"),
                
                // Weekly Score Widget
                ["EstimatedFromDevice"] = new UITextTranslations("Estimated from this device", "Estimado desde este dispositivo", "Estimado a partir deste dispositivo"),

                // Tray Menu
                ["RefreshNow"] = new UITextTranslations("Refresh Now", "Actualizar Ahora", "Atualizar Agora"),
                ["ShowDashboard"] = new UITextTranslations("Show Dashboard", "Mostrar Panel", "Mostrar Painel"),
                ["OpenDashboard"] = new UITextTranslations("Open Dashboard", "Abrir Panel", "Abrir Painel"),

                // Risk Levels
                ["RiskLevel_Low"] = new UITextTranslations("Low", "Bajo", "Baixo"),
                ["RiskLevel_Medium"] = new UITextTranslations("Medium", "Medio", "Medio"),
                ["RiskLevel_High"] = new UITextTranslations("High", "Alto", "Alto"),
                ["RiskLevel_Critical"] = new UITextTranslations("Critical", "Critico", "Critico"),
                ["ScreenSinkRisk"] = new UITextTranslations("ScreenSink Risk", "Riesgo de ScreenSink", "Risco de ScreenSink"),

                // Focus Border Alert Settings
                ["FocusBorderAlerts"] = new UITextTranslations("Focus Border Alerts", "Alertas de Borde de Enfoque", "Alertas de Borda de Foco"),
                ["FocusNegativeNote"] = new UITextTranslations("Distraction alert (red border) is always enabled.", "La alerta de distracción (borde rojo) siempre está habilitada.", "O alerta de distração (borda vermelha) está sempre habilitado."),
                ["FocusPositiveBorder"] = new UITextTranslations("Show green border on focus-positive apps", "Mostrar borde verde en apps de enfoque positivo", "Mostrar borda verde em apps de foco positivo"),
                ["FocusNeutralBorder"] = new UITextTranslations("Show grey border on neutral apps", "Mostrar borde gris en apps neutrales", "Mostrar borda cinza em apps neutros"),
                ["StartOnSystemBoot"] = new UITextTranslations("Start on system boot", "Iniciar con el sistema", "Iniciar com o sistema"),
                ["AutoStartShortDescription"] = new UITextTranslations("Automatically start when you log into Windows.", "Se inicia automáticamente al iniciar sesión en Windows.", "Inicia automaticamente ao fazer login no Windows."),

                // Coach Advice Card
                ["CoachAdvice_New"] = new UITextTranslations("NEW", "NUEVO", "NOVO"),
                ["CoachAdvice_ShowMore"] = new UITextTranslations("Show more", "Ver mas", "Ver mais"),
                ["CoachAdvice_ShowLess"] = new UITextTranslations("Show less", "Ver menos", "Ver menos"),
                ["CoachAdvice_JustNow"] = new UITextTranslations("just now", "justo ahora", "agora mesmo"),

                // Header / Updates
                ["Help"] = new UITextTranslations("Help", "Ayuda", "Ajuda"),
                ["DataSentOn"] = new UITextTranslations("Data sent on: ", "Datos enviados el: ", "Dados enviados em: "),
                ["LastSubmission"] = new UITextTranslations("Last submission: ", "Última enviada: ", "Último envio: ")
            };
        }
        
        #endregion
        
        #region Event Handlers
        
        /// <summary>
        /// Handles user settings changes to detect language modifications
        /// </summary>
        private static void OnUserSettingsChanged(object? sender, UserSettingsChangedEventArgs e)
        {
            try
            {
                // Check if language changed
                if (e.OldSettings?.Language != e.NewSettings?.Language)
                {
                    // The null-conditional compare treats a null NewSettings as a change when
                    // OldSettings has a language; this line then throws NullReferenceException,
                    // which is caught below and logged.
                    ApplyLanguage(e.NewSettings.Language);
                    // The log is written after ApplyLanguage, so it still appears when
                    // ApplyLanguage fails internally, because that failure is swallowed there.
                    Log.Information("Language changed from {OldLanguage} to {NewLanguage}", 
                        e.OldSettings?.Language, e.NewSettings?.Language);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to handle language change in settings");
            }
        }
        
        #endregion
        
        #region Cleanup
        
        /// <summary>
        /// Disposes the LocalizationService and unsubscribes from events
        /// </summary>
        public static void Dispose()
        {
            try
            {
                // Removing a handler that was never added has no effect, so Dispose is harmless
                // before Initialize. Initialize adds a new subscription on each call, so after two
                // calls one Dispose leaves one subscription in place.
                UserSettingsService.SettingsChanged -= OnUserSettingsChanged;
                Log.Information("LocalizationService disposed");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error during LocalizationService disposal");
            }
        }
        
        #endregion
    }
    
    /// <summary>
    /// Event arguments for language change events
    /// </summary>
    public class LanguageChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Immutable, so one instance can be shared among all LanguageChanged handlers.
        /// </summary>
        public AppLanguage Language { get; }
        public string LanguageCode { get; }
        
        public LanguageChangedEventArgs(AppLanguage language, string languageCode)
        {
            Language = language;
            LanguageCode = languageCode;
        }
    }
}
