/*
 * Loads per-language label tables from an embedded JSON resource, keyed by language and then by
 * label id, and translates English text by finding its id and looking that id up in the current
 * language. SetLanguage reduces a locale to a language code and raises PropertyChanged so bindings
 * refresh. As a converter, the bound value gives the language and the parameter gives the id.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.UI.Xaml.Data;

namespace BrilaVan.Windows.Localization;

public sealed class UiStrings : INotifyPropertyChanged, IValueConverter
{
    private readonly Dictionary<string, Dictionary<string, string>> _translations;
    private readonly Dictionary<string, string> _idsByEnglish;

    public string Language { get; private set; } = "en";

    public UiStrings()
    {
        using var stream = typeof(UiStrings).Assembly.GetManifestResourceStream("BrilaVan.Windows.Localization.Strings.json")
            ?? throw new InvalidOperationException("Missing BrilaVan interface strings.");
        _translations = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)
            ?? throw new InvalidOperationException("Invalid BrilaVan interface strings.");
        // Requires an "en" table whose labels are all distinct, since ToDictionary throws on a
        // repeated English value.
        _idsByEnglish = _translations["en"].ToDictionary(label => label.Value, label => label.Key, StringComparer.Ordinal);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetLanguage(string locale)
    {
        // Keeps only the text before the first hyphen, so "pt-BR" becomes "pt".
        var language = locale.Split('-', 2)[0].ToLowerInvariant();
        // Rewrites a few alternate codes, such as "iw" to "he", before the table check.
        language = language switch { "no" => "nb", "iw" => "he", "in" => "id", "tl" => "fil", _ => language };
        if (!_translations.ContainsKey(language)) language = "en";
        // Skips the event when the language is unchanged.
        if (language == Language) return;
        Language = language;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
    }

    internal string Translate(string english)
    {
        // English text with no known id is returned unchanged.
        return _idsByEnglish.TryGetValue(english, out var id) ? Lookup(Language, id) : english;
    }

    private string Lookup(string language, string id)
    {
        // A missing language or id falls back to English, and then to an empty string.
        return _translations.TryGetValue(language, out var table) && table.TryGetValue(id, out var value)
            ? value
            : _translations["en"].GetValueOrDefault(id, "");
    }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A null value means English, and a null parameter looks up an empty id.
        return Lookup(value as string ?? "en", parameter as string ?? "");
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
