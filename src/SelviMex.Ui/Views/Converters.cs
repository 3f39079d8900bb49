using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using SelviMex.Core;

namespace SelviMex.Ui.Views;

/// <summary>True when the bound value equals the ConverterParameter (an enum member).</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>
    /// The parameter must be the enum member itself. A parameter given as plain text is a string
    /// and never equals the boxed enum, so the result is false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, parameter);

    /// <summary>
    /// One-way only: DoNothing leaves the source untouched.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

/// <summary>A count as "N nouns", through <see cref="Plural.Count"/>.</summary>
public sealed class PluralConverter : IValueConverter
{
    public string Noun { get; set; } = "item";

    /// <summary>
    /// Any value that is not an int, including null or a long, yields null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int count ? Plural.Count(count, Noun) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
