using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MiriTro.Core;

/// <summary>A rarity name ("Rare", "Epic", ...) to its card gradient.</summary>
public class RarityToBrushConverter : IValueConverter
{
    /// <summary>The dark and the bright colour of a rarity.</summary>
    public static (Color, Color) Colors(string? rarity) => (rarity ?? "").ToLowerInvariant() switch
    {
        "uncommon" => (Color.FromRgb(0x1E, 0x5C, 0x1E), Color.FromRgb(0x60, 0xAA, 0x3A)),
        "rare" => (Color.FromRgb(0x14, 0x3F, 0x7A), Color.FromRgb(0x2C, 0xC3, 0xFF)),
        "epic" => (Color.FromRgb(0x4B, 0x1D, 0x7A), Color.FromRgb(0xB8, 0x3D, 0xE8)),
        "legendary" => (Color.FromRgb(0x7A, 0x3B, 0x10), Color.FromRgb(0xE9, 0x8D, 0x4B)),
        _ => (Color.FromRgb(0x3A, 0x3F, 0x4F), Color.FromRgb(0x9A, 0xA4, 0xB8)),
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var (dark, bright) = Colors(value as string);
        return new LinearGradientBrush(bright, dark, 90);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
