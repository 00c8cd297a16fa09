using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiriTro.Core;

/// <summary>Profile pictures: where they come from, and a plain initial where there is none.</summary>
public static class Avatars
{
    public static ImageSource ForCurrentUser()
    {
        var cfg = Config.Current;
        return Load(Resolve(cfg.AvatarUrl, cfg.AccountId, cfg.DisplayName), cfg.DisplayName);
    }

    /// <summary>
    /// A path or URL for the picture, or "" when there is none. A bare Discord avatar hash needs
    /// the account id; a relative path is on the backend.
    /// </summary>
    public static string Resolve(string? url, string? accountId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (url.Contains("://") || url.StartsWith("/Assets/", StringComparison.OrdinalIgnoreCase) || File.Exists(url)) return url;
        if (!string.IsNullOrEmpty(accountId) && !url.Contains('/') && !url.Contains('.'))
            return $"https://cdn.discordapp.com/avatars/{accountId}/{url}.png";
        var api = Config.Current.ApiBaseUrl.TrimEnd('/');
        return api.Length == 0 ? "" : api + "/" + url.TrimStart('/');
    }

    public static ImageSource Load(string? path, string displayName)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                return new BitmapImage(new Uri(path.StartsWith("/") && !File.Exists(path)
                    ? "pack://application:,,," + path : path, UriKind.Absolute));
            }
            catch { }
        }
        return Initial(displayName);
    }

    private static ImageSource Initial(string displayName)
    {
        var letter = string.IsNullOrWhiteSpace(displayName) ? "?" : displayName.Trim()[..1].ToUpperInvariant();
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(59, 91, 219)), null, new Rect(0, 0, 96, 96));
            var text = new FormattedText(letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 48, Brushes.White, 1.0);
            dc.DrawText(text, new Point((96 - text.Width) / 2, (96 - text.Height) / 2));
        }
        var bmp = new RenderTargetBitmap(96, 96, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
