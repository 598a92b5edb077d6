using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace ModernWakeup.App;

/// <summary>
/// The UI language. The current language's dictionary is merged into the application's resources,
/// so every resource reference follows a switch; Get and Format read the same dictionary.
/// </summary>
public static class Text {
    private const string SettingsKeyPath = @"Software\Elrafen Interactive\Modern Wakeup";
    private const string LanguageValueName = "Language";

    // English first: it is the fallback. The same instances every call, since Current is
    // compared by reference.
    private static readonly Language[] _languages = [new("en", "English"), new("de", "Deutsch")];
    private static ResourceDictionary? _dictionary;

    public static Language Current { get; private set; } = _languages[0];

    public static IReadOnlyList<Language> GetLanguages() => _languages;

    /// <summary>
    /// Takes the remembered language, else the one of the UI culture, else English, and selects it
    /// without remembering it.
    /// </summary>
    public static void Initialize() {
        string? remembered;
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath)) {
            remembered = key?.GetValue(LanguageValueName) as string;
        }
        Language language = Find(remembered) ??
            Find(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? _languages[0];
        SelectLanguage(language, remember: false);
    }

    public static void SelectLanguage(Language language, bool remember) {
        var dictionary = new ResourceDictionary {
            Source = new Uri($"Strings/{language.Code}.xaml", UriKind.Relative),
        };
        ICollection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
        if (_dictionary is not null) {
            merged.Remove(_dictionary);
        }
        merged.Add(dictionary);
        _dictionary = dictionary;
        Current = language;
        if (remember) {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
            key.SetValue(LanguageValueName, language.Code);
        }
    }

    public static string Get(RS key) => (string)_dictionary![key.ToString()];

    public static string Format(RS key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    private static Language? Find(string? code) => _languages.FirstOrDefault(language =>
        string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase));
}
