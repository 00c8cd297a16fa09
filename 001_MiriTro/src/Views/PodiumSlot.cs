/*
 * Builds one podium place in code: a centred stack of rank, round avatar, name and score. The
 * constructor lays it out once, and Set can be called again to refill the four parts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiriTro.Views;

/// <summary>One of the leaderboard's top three places.</summary>
public class PodiumSlot : UserControl
{
    private readonly TextBlock _rank = new() { FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Fills the 72-pixel circle; UniformToFill crops a non-square picture instead of stretching
    /// it.
    /// </summary>
    private readonly ImageBrush _avatar = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _name = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _score = new() { Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center };

    public PodiumSlot()
    {
        var stack = new StackPanel { Margin = new Thickness(12) };
        stack.Children.Add(_rank);
        stack.Children.Add(new Ellipse { Width = 72, Height = 72, Margin = new Thickness(0, 8, 0, 8), Fill = _avatar });
        stack.Children.Add(_name);
        stack.Children.Add(_score);
        Content = stack;
    }

    public void Set(int rank, string name, string score, string suffix, ImageSource? avatar)
    {
        // Example: Set(1, "Player", "120", "wins", img) shows "#1" and "120 wins"; a null avatar
        // leaves the circle empty.
        _rank.Text = "#" + rank;
        _name.Text = name;
        _score.Text = score + " " + suffix;
        _avatar.ImageSource = avatar;
    }
}
