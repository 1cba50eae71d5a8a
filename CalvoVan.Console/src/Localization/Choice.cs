using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvoVan.Console.Localization;

/// <summary>A list entry whose shown text follows the interface language.</summary>
public sealed class Choice : ObservableObject
{
    /// <summary>Creates an entry for a text key and the value it stands for.</summary>
    public Choice(string key, object? value = null)
    {
        Key = key;
        Value = value;
        Loc.Changed += () => OnPropertyChanged(nameof(Display));
    }

    /// <summary>The untranslated text.</summary>
    public string Key { get; }

    /// <summary>The value behind the entry.</summary>
    public object? Value { get; }

    /// <summary>The text in the current language.</summary>
    public string Display => Loc.T(Key);

    /// <inheritdoc />
    public override string ToString() => Display;
}
