/*
 * ApplyAll, the one place a theme or language change lands: it swaps the Controls, theme and
 * strings dictionaries in the application's merged dictionaries, records the new state, saves it,
 * and raises AppearanceChanged when asked to.
 */
using System;

namespace Elrator.UI
{
    using System.Windows;

    public static partial class UiAppearanceManager
    {
        /// <summary>
        /// Replaces the dictionaries this manager added before, if any; with no Application the
        /// state still changes and is saved.
        /// </summary>
        private static void ApplyAll(bool isDark, string langCode, bool raiseEvent)
        {
            var app = Application.Current;
            if (app != null)
            {
                var merged = app.Resources.MergedDictionaries;
                for (int i = merged.Count - 1; i >= 0; i--)
                {
                    var source = merged[i].Source?.OriginalString ?? "";
                    if (source.StartsWith(ThemePrefix, StringComparison.Ordinal)
                        || source == ControlsUri
                        || source.StartsWith(LangPrefix, StringComparison.Ordinal))
                    {
                        merged.RemoveAt(i);
                    }
                }

                merged.Add(new ResourceDictionary { Source = new Uri(ThemePrefix + (isDark ? "Dark" : "Light") + ".xaml", UriKind.Absolute) });
                merged.Add(new ResourceDictionary { Source = new Uri(ControlsUri, UriKind.Absolute) });
                merged.Add(new ResourceDictionary { Source = new Uri(LangPrefix + langCode + ".xaml", UriKind.Absolute) });
            }

            IsDarkTheme = isDark;
            CurrentLanguage = langCode;
            SavePrefs(new UiPreferences { Theme = isDark ? "Dark" : "Light", Language = langCode });

            if (raiseEvent) AppearanceChanged?.Invoke();
        }
    }
}
