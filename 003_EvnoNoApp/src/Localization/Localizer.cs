using System.ComponentModel;
using System.Globalization;

namespace EvnoNo.App.Localization;

/// <summary>
/// The current interface language and its strings, read from <see cref="Strings.Tables"/>. One
/// instance serves the whole app; bindings read it through the indexer, so a language switch
/// re-reads every bound string.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>The languages that have a string table, English first.</summary>
    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new("en", "English"),
        new("tr", "Türkçe"),
        new("de", "Deutsch"),
        new("ru", "Русский"),
    ];

    // Declared after Languages: static initialisers run in order, and the instance reads them.
    public static Localizer Instance { get; } = new();

    private AppLanguage _current = Languages[0];

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<AppLanguage>? LanguageChanged;

    public AppLanguage Current
    {
        get => _current;
        set
        {
            if (_current == value) return;
            _current = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
            // "Item[]" tells indexer bindings that every key may have a new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            LanguageChanged?.Invoke(value);
        }
    }

    /// <summary>The string for a key in the current language, else in English, else the key itself.</summary>
    public string this[string key] =>
        Strings.Tables.TryGetValue(_current.Code, out var table) && table.TryGetValue(key, out var text)
            ? text
            : Strings.Tables["en"].TryGetValue(key, out var english) ? english : key;

    public static string Get(string key) => Instance[key];

    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>The language of the operating system's interface, when there is a table for it.</summary>
    public static AppLanguage FromSystem() => Resolve(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>The language for a code such as "de" or "de-AT"; English when there is no table for it.</summary>
    public static AppLanguage Resolve(string code) =>
        Languages.FirstOrDefault(language =>
            code.StartsWith(language.Code, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
}
