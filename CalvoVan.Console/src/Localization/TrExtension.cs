/*
 * Turns each Tr label into a one-way binding whose source is one shared counter and whose
 * converter looks up the key's text. When Loc raises Changed, the counter increments and notifies
 * its listeners. Every bound label then runs the converter again and shows the text for the new
 * language. The counter's value itself is ignored by the converter.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace CalvoVan.Console.Localization;

/// <summary>XAML label that follows the interface language: <c>{l:Tr 'Network Map'}</c>.</summary>
public sealed class TrExtension : MarkupExtension
{
    /// <summary>Creates a label for an English key.</summary>
    public TrExtension(string key) => Key = key;

    /// <summary>The English text.</summary>
    public string Key { get; }

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding(nameof(Revision.Number))
        {
            Source = Revision.Instance,
            Mode = BindingMode.OneWay,
            Converter = Translate.Instance,
            ConverterParameter = Key,
        };

    /// <summary>Changes whenever the language does, so bound labels are read again.</summary>
    private sealed class Revision : INotifyPropertyChanged
    {
        public static readonly Revision Instance = new();

        /// <summary>
        /// The handler is attached once, in the singleton's private constructor, and stays attached
        /// for the life of the process.
        /// </summary>
        private Revision() => Loc.Changed += () =>
        {
            Number++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number)));
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Number { get; private set; }
    }

    private sealed class Translate : IValueConverter
    {
        public static readonly Translate Instance = new();

        /// <summary>
        /// The bound value is the counter and is unused. The parameter carries the label's Key.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Loc.T((string)parameter!);

        /// <summary>
        /// Bindings are created OneWay, so writing back to the source is not supported.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
