/*
 * Builds a nearly opaque full-window layer holding a centred card with an icon, a heading, a
 * message, a hidden progress row and one button. Clicking the button hides it, shows the progress
 * row and awaits Updater.RunSelfUpdateAsync with SetProgress as its callback. SetProgress moves
 * each report onto the UI thread, and Layout turns the stored fraction into the width of the bar's
 * fill. When the awaited call returns, the card switches to a failed message and brings the button
 * back as a retry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriTro.Core;

namespace MiriTro.Core;

/// Covers the whole window and blocks every click until the launcher is up to date. The only button that
/// remains is the real Update Now one.
public class UpdateOverlay : Grid
{
    /// <summary>
    /// FindResource throws if the key is missing, so every key passed here must exist in the
    /// application's resources.
    /// </summary>
    private static Brush R(string key) => (Brush)Application.Current.FindResource(key);

    private readonly Border _card;
    private readonly Button _btn;
    private readonly Border _barFill;
    private readonly Grid _barTrack;
    private readonly TextBlock _pct;
    private readonly TextBlock _status;
    private readonly StackPanel _progressRow;
    /// <summary>
    /// The last reported progress, clamped to 0..1. It is kept so Layout can recompute the fill
    /// when the track is resized.
    /// </summary>
    private double _frac;

    public UpdateOverlay(int remoteBuild)
    {
        // Alpha 242 of 255 leaves the page faintly visible. A non-null Background also makes empty
        // areas of the Grid hit-testable, so clicks land on the overlay instead of whatever lies
        // beneath it.
        Background = new SolidColorBrush(Color.FromArgb(242, 7, 9, 16));
        // A z-index of 9999 draws it above sibling panels that have lower z-indexes.
        Panel.SetZIndex(this, 9999);

        _card = new Border
        {
            Width = 440,
            Padding = new Thickness(32, 30, 32, 28),
            CornerRadius = new CornerRadius(14),
            Background = R("Bg.Panel2"),
            BorderBrush = R("Brush.StrokeStrong"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var stack = new StackPanel();
        _card.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = "\uE896", FontFamily = (FontFamily)Application.Current.FindResource("IconFont"), FontSize = 30,
            Foreground = R("Accent"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "UPDATE AVAILABLE", FontFamily = (FontFamily)Application.Current.FindResource("BrandFont"),
            FontSize = 24, Foreground = R("Text.Primary"), HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "A new version of SIREN is ready.\nYou need to update before you can keep playing.",
            FontSize = 13.5, Foreground = R("Text.Secondary"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 24), HorizontalAlignment = HorizontalAlignment.Center
        });

        // Stays collapsed until the button is clicked and the download begins.
        _progressRow = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 4) };
        // Status and percentage share one Grid cell, and right alignment pushes the percentage to
        // the far end of the same line.
        var statusRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        _status = new TextBlock { Text = "Downloading...", FontSize = 12.5, Foreground = R("Text.Secondary") };
        _pct = new TextBlock { Text = "0%", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = R("Text.Primary"), HorizontalAlignment = HorizontalAlignment.Right };
        statusRow.Children.Add(_status);
        statusRow.Children.Add(_pct);
        _progressRow.Children.Add(statusRow);

        // ClipToBounds keeps the rounded fill inside the 6-pixel track.
        _barTrack = new Grid { Height = 6, ClipToBounds = true };
        _barTrack.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = R("Bg.Input") });
        // The fill starts at width 0 and is left-aligned, so raising Width grows it from the left
        // edge.
        _barFill = new Border { CornerRadius = new CornerRadius(3), Background = R("Accent"), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _barTrack.Children.Add(_barFill);
        // Recomputes the fill whenever the track resizes, including the first layout, when
        // ActualWidth goes from 0 to its real value.
        _barTrack.SizeChanged += (_, _) => Layout();
        _progressRow.Children.Add(_barTrack);
        stack.Children.Add(_progressRow);

        _btn = new Button
        {
            Content = "Update Now", Height = 42, FontSize = 14, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = Brushes.White, Template = FlatButton()
        };
        _btn.Click += async (_, _) =>
        {
            // The button is disabled and collapsed before the await, so a second click cannot
            // start another update while one is running.
            _btn.IsEnabled = false;
            _btn.Visibility = Visibility.Collapsed;
            _progressRow.Visibility = Visibility.Visible;
            await Updater.RunSelfUpdateAsync(SetProgress);
            // only reached if the update failed, re-enable so the launcher is not stuck forever
            _status.Text = "Update failed, check your connection.";
            _btn.Content = "Try Again";
            _btn.IsEnabled = true;
            _btn.Visibility = Visibility.Visible;
        };
        stack.Children.Add(_btn);

        Children.Add(_card);
    }

    private void SetProgress(double frac, string status)
    {
        // Dispatcher.Invoke runs this on the overlay's UI thread and blocks the caller until it
        // finishes. When called from that thread, it runs directly.
        Dispatcher.Invoke(() =>
        {
            _frac = Math.Clamp(frac, 0, 1);
            // Example: frac 0.456 becomes 45.6 and rounds to "46%". A frac of 1.3 is clamped to 1
            // and shows "100%".
            _pct.Text = $"{(int)Math.Round(_frac * 100)}%";
            _status.Text = status;
            Layout();
        });
    }

    /// <summary>
    /// The 440-wide card with 32-pixel side padding gives a track of about 376 px, so a fraction of
    /// 0.25 sets the fill to 94 px.
    /// </summary>
    private void Layout() => _barFill.Width = _barTrack.ActualWidth * _frac;

    /// <summary>
    /// Replaces the default button chrome with a rounded Border named "bd" around a centred
    /// ContentPresenter. The triggers target "bd" by name to swap its background on hover and to
    /// dim it to 60% opacity while disabled.
    /// </summary>
    private static ControlTemplate FlatButton()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(Border.BackgroundProperty, R("Brush.Button"));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        var over = new Trigger { Property = IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(Border.BackgroundProperty, R("Brush.ButtonHover"), "bd"));
        t.Triggers.Add(over);
        var dis = new Trigger { Property = IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(OpacityProperty, 0.6, "bd"));
        t.Triggers.Add(dis);
        return t;
    }
}
