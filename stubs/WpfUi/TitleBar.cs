// Stand-in for WPF-UI's Wpf.Ui.Controls.TitleBar (the WPF-UI package is not served here): a plain
// bar that shows the window's title and lets the window be dragged by it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class TitleBar : Border
{
    private readonly TextBlock _text = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public TitleBar()
    {
        Height = 32;
        Child = _text;
    }

    public string Title { get => _text.Text; set => _text.Text = value; }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Window.GetWindow(this)?.DragMove();
    }
}
