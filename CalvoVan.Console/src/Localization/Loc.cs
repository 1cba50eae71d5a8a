using System.Globalization;

namespace CalvoVan.Console.Localization;

/// <summary>Interface text in the chosen language: the English key itself, or its Russian translation.</summary>
public static class Loc
{
    private static bool _russian;

    /// <summary>Raised when the interface language changes.</summary>
    public static event Action? Changed;

    /// <summary>True when the interface is in Russian.</summary>
    public static bool Russian
    {
        get => _russian;
        set
        {
            if (_russian == value)
            {
                return;
            }

            _russian = value;
            Changed?.Invoke();
        }
    }

    /// <summary>The text for <paramref name="key"/> in the current language, formatted with <paramref name="args"/>.</summary>
    public static string T(string key, params object?[] args)
    {
        string text = _russian && Dictionary.Russian.TryGetValue(key, out string? translated) ? translated : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
