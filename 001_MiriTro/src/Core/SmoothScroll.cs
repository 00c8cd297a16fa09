using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MiriTro.Core;

/// Smooth, inertial wheel scrolling for every ScrollViewer in the app.
///
/// The OS only delivers discrete wheel notches, so each one is accumulated into a target offset and the actual
/// position glides toward it every frame with an exponential ease. While a viewer is gliding the wheel keeps
/// feeding it, so the scroll never snaps.
///
/// Works by registering a class handler on the ScrollViewer type itself, so it covers every viewer already in the
/// tree and every one created later, with no per page wiring.
///
/// ScrollViewer already routes the wheel to its nearest scrollable ancestor when it cannot scroll itself, so
/// without this the outer page would keep stealing the wheel whenever an inner list hits its limit. We do the same:
/// only the innermost scrollable viewer under the pointer takes the wheel.
public static class SmoothScroll
{
    /// Pixels of travel per classic wheel notch.
    private const double PixelsPerNotch = 120;
    /// Speed of the glide. Higher is snappier, lower floats further. 13 is quick but still clearly smooth.
    private const double Speed = 13;

    /// <summary>
    /// Weak keys let a viewer's glide state be collected with the viewer. Viewers in Gliding stay
    /// referenced until OnFrame removes them.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> States = new();
    private static readonly HashSet<ScrollViewer> Gliding = new();
    private static bool _hooked;
    /// <summary>
    /// Zero means no previous frame. Hook resets it, so the first frame after a pause assumes 1/60
    /// s.
    /// </summary>
    private static TimeSpan _lastFrame;

    private sealed class State
    {
        public double Current;
        public double Target;
    }

    public static void Register()
    {
        // Preview events tunnel from the root down, so outer viewers see the wheel before inner
        // ones.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

        // a drag to grab the thumb should win, and must not keep animating afterwards
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((s, _) => Gliding.Remove((ScrollViewer)s)));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // An outer viewer that is not innermost returns without setting Handled, which lets the
        // event reach the inner viewer.
        if (e.Handled || sender is not ScrollViewer sv)
            return;

        // leave nested scrolling to the innermost viewer
        if (InnermostScrollable(e.OriginalSource as DependencyObject) != sv)
            return;

        var state = States.GetOrCreateValue(sv);

        // start gliding from wherever it is right now rather than jumping to the static offset
        if (!Gliding.Contains(sv))
            state.Current = state.Target = sv.VerticalOffset;

        // Adding to the pending Target lets quick notches stack. For example, Delta +120 (one
        // notch up) moves the target 120 px up, and Delta -240 moves it 240 px down, kept within
        // 0..ScrollableHeight.
        state.Target = Math.Clamp(state.Target - e.Delta / (double)120 * PixelsPerNotch,
            0, sv.ScrollableHeight);

        Gliding.Add(sv);
        Hook();
        e.Handled = true;
    }

    private static void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private static void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : (now - _lastFrame).TotalSeconds;
        // A repeated RenderingTime gives no elapsed time, so the frame is skipped.
        if (dt <= 0)
            return;
        _lastFrame = now;
        // Caps a step at 50 ms.
        dt = Math.Min(dt, 1.0 / 20); // do not leap if rendering paused for a while

        // At 60 fps, k = 1 - e^(-13/60) ≈ 0.195, so each frame covers about 19.5% of the remaining
        // distance. At 120 fps, two steps of k ≈ 0.103 cover the same share.
        var k = 1 - Math.Exp(-Speed * dt); // frame-rate independent ease
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var sv in Gliding.ToList())
        {
            if (!States.TryGetValue(sv, out var state) || !sv.IsLoaded)
            {
                Gliding.Remove(sv);
                continue;
            }

            var max = sv.ScrollableHeight;
            // A viewer with nothing to scroll stays in Gliding without moving.
            if (max <= 0)
                continue;

            // Content may have shrunk since the target was set.
            var target = Math.Min(state.Target, max);
            state.Current += (target - state.Current) * k;

            // Within half a pixel the glide snaps to the target and ends.
            if (Math.Abs(target - state.Current) < 0.5)
            {
                state.Current = target;
                Gliding.Remove(sv);
            }

            sv.ScrollToVerticalOffset(state.Current);
        }

        // Unhooks once idle, so Rendering costs nothing between scrolls.
        if (Gliding.Count == 0)
        {
            CompositionTarget.Rendering -= OnFrame;
            _hooked = false;
        }
    }

    /// Walks up from the hit element to the nearest ScrollViewer that can actually scroll vertically.
    private static ScrollViewer? InnermostScrollable(DependencyObject? d)
    {
        // Null means nothing under the pointer can scroll, so every viewer lets the wheel through.
        while (d != null)
        {
            if (d is ScrollViewer sv && sv.ScrollableHeight > 0)
                return sv;

            // VisualTreeHelper.GetParent throws for non-visuals such as a Run, so those climb the
            // logical tree instead.
            d = d is Visual or Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
