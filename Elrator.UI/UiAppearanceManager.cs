/*
 * Keeps the current theme flag and language code as static state, stores them as JSON in a
 * per-user file, and sends every change through ApplyAll with a flag that says whether
 * AppearanceChanged subscribers are notified. Initialize applies the saved preferences without
 * raising the event. ApplyTheme and ApplyLanguage each pass the other setting through unchanged. T
 * and Tf look up text in the application's resources and fall back to the key, so a missing
 * translation shows the key rather than failing.
 */
using System;
using System.Reflection;

namespace Elrator.UI
{
    using System.IO;
    using System.Text.Json;
    using System.Windows;

    /// <summary>
    /// Persisted UI preferences serialized to JSON
    /// at %LocalAppData%\Elrator\ui_preferences.json
    /// </summary>
    public sealed class UiPreferences
    {
        /// <summary>
        /// Initialize treats any value other than exactly "Dark" as light, including "dark" in
        /// lower case.
        /// </summary>
        public string Theme    { get; set; } = "Dark";
        /// <summary>
        /// Unlike ApplyLanguage's input, a loaded value is passed to ApplyAll without
        /// normalization.
        /// </summary>
        public string Language { get; set; } = "id";
    }

    /// <summary>
    /// Central manager for WarMachineNexus UI appearance:
    /// - Theme: Dark / Light via ResourceDictionary swap
    /// - Language: id / en / ar via ResourceDictionary swap
    /// Raises <see cref="AppearanceChanged"/> so open pages can react.
    /// </summary>
    public static partial class UiAppearanceManager
    {
        // ── App version (read from assembly metadata) ──
        /// <summary>Raw version string e.g. "2.0.1" from assembly, fallback "5.0.1".</summary>
        public static string AppVersionRaw
        {
            get
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "5.0.1";
            }
        }

        /// <summary>"v2.0.1" - ready to display in UI.</summary>
        public static string AppVersionLabel => "v" + AppVersionRaw;

        /// <summary>
        /// Raised only through ApplyAll calls with raiseEvent true, so Initialize never fires it.
        /// </summary>
        public static event Action? AppearanceChanged;

        private const string ThemePrefix    = "pack://application:,,,/Elrator.UI;component/Themes/Theme";
        private const string ControlsUri    = "pack://application:,,,/Elrator.UI;component/Themes/Controls.xaml";
        private const string LangPrefix     = "pack://application:,,,/Elrator.UI;component/Localization/Strings.";

        /// <summary>Whether the dark theme is currently active.</summary>
        public static bool IsDarkTheme { get; private set; } = true;

        /// <summary>Currently active language code.</summary>
        public static string CurrentLanguage { get; private set; } = "id";

        // ── Persistence ───────────────────────────────────────────────────────
        private static string PrefsFilePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elrator");
                // Runs on every read of the path; CreateDirectory does nothing if the folder
                // exists.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "ui_preferences.json");
            }
        }

        /// <summary>Load saved preferences and apply them without raising the event.</summary>
        public static void Initialize()
        {
            var prefs = LoadPrefs();
            ApplyAll(prefs.Theme == "Dark", prefs.Language, raiseEvent: false);
        }

        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>Apply a theme (dark/light). Persists the choice.</summary>
        public static void ApplyTheme(bool isDark)
            => ApplyAll(isDark, CurrentLanguage, raiseEvent: true);

        /// <summary>Apply a language. Persists the choice.</summary>
        public static void ApplyLanguage(string langCode)
        {
            // The match ignores case, and any other code, such as "fr" or an empty string, becomes
            // "id"; a null langCode throws here.
            var normalized = langCode.ToLowerInvariant() switch
            {
                "en" => "en",
                "ar" => "ar",
                _    => "id"
            };
            ApplyAll(IsDarkTheme, normalized, raiseEvent: true);
        }

        /// <summary>Whether RTL layout should be used (Arabic).</summary>
        public static FlowDirection CurrentFlowDirection =>
            CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        /// <summary>Retrieve a localized string by key at runtime.</summary>
        public static string T(string key, string fallback = "")
        {
            // The result is null when the key is absent, when the resource is not a string, or
            // when there is no Application, and each case falls back.
            var res = Application.Current?.TryFindResource(key) as string;
            return res ?? (string.IsNullOrEmpty(fallback) ? key : fallback);
        }

        /// <summary>Format a localized key supporting {0},{1} placeholders.</summary>
        public static string Tf(string key, params object[] args)
        {
            var template = T(key, key);
            // A placeholder index beyond the supplied args, e.g. "{2}" with two args, throws
            // FormatException, and the unformatted template is returned.
            try { return string.Format(template, args); }
            catch { return template; }
        }

        // ── Persistence ───────────────────────────────────────────────────────

        private static UiPreferences LoadPrefs()
        {
            try
            {
                if (File.Exists(PrefsFilePath))
                {
                    var json = File.ReadAllText(PrefsFilePath);
                    // A literal "null" file yields null and malformed JSON throws into the catch;
                    // both end with defaults.
                    return JsonSerializer.Deserialize<UiPreferences>(json) ?? new UiPreferences();
                }
            }
            catch { /* fall through to defaults */ }
            return new UiPreferences();
        }

        private static void SavePrefs(UiPreferences prefs)
        {
            try
            {
                var json = JsonSerializer.Serialize(prefs);
                // Write errors are swallowed, so a failed save leaves the older file to be loaded
                // on the next start.
                File.WriteAllText(PrefsFilePath, json);
            }
            catch { /* best-effort */ }
        }
    }
}
