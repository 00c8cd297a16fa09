/*
 * Runs the home screen. It shows the cached profile at once and then swaps in a fresh copy from
 * the API. One hero button, depending on state, downloads a build, shows download progress, or
 * starts a launch, and it is redrawn whenever a download or launch event arrives. A daily-reward
 * panel shows a live countdown and, after a successful claim, animates coins flying to the
 * balance, which counts up as they land. The profile is shared through the AppState singleton, and
 * the host calls Activate each time the page is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Shared singleton whose Profile is replaced on refresh; RaiseProfileChanged tells other
    /// listeners about the replacement.
    /// </summary>
    private readonly AppState _state = AppState.Instance;
    /// <summary>
    /// Set only after the first Activate gets past the news step, so the players-online count is
    /// fetched once rather than on every activation.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set by the host; invoked with "library" or "settings", and skipped silently while null.
    /// </summary>
    public Action<string>? NavigateRequested;

    public HomeView()
    {
        InitializeComponent();
        LaunchCoordinator.StateChanged += OnLaunchState;
        // Dispatcher.Invoke runs the redraw on this control's UI thread, so the event may be
        // raised from another thread.
        Services.BuildDownloads.Changed += () => Dispatcher.Invoke(UpdateHeroButton);
        Loaded += (_, _) => UpdateHeroButton();

        // Each tick re-evaluates the countdown; Unloaded stops the timer and Loaded restarts it
        // through UpdateDailyState when a claim is pending.
        _dailyTimer.Tick += (_, _) => UpdateDailyState();
        Loaded += (_, _) => UpdateDailyState();
        Unloaded += (_, _) => _dailyTimer.Stop();
    }

    public async void Activate()
    {
        // The cached profile is drawn first so the page is filled before the network call returns.
        RefreshProfile();

        try
        {
            var fresh = await _state.Api.GetProfileAsync();
            // A fresh profile is accepted only when it is non-null with a non-empty Id; any
            // exception is swallowed and the cached view stays.
            if (fresh is not null && !string.IsNullOrEmpty(fresh.Id))
            {
                // The avatar URL is saved only when the server sends one, so an empty value never
                // overwrites the stored URL.
                if (!string.IsNullOrEmpty(fresh.AvatarUrl))
                {
                    Config.Current.AvatarUrl = fresh.AvatarUrl;
                    Config.Current.Save();
                }
                _state.Profile = fresh;
                _state.RaiseProfileChanged();
                RefreshProfile();
            }
        }
        catch { }

        UpdateHeroButton();
        NewsList.ItemsSource = await _state.Api.GetNewsAsync();

        if (_loaded) return;
        _loaded = true;

        // Runs only on the first activation, guarded by _loaded above.
        var online = await _state.Api.GetPlayersOnlineAsync();
        OnlineText.Text = $"{online} players online · Chapter 5, Season 1";
    }

    public async void ReloadNews() => NewsList.ItemsSource = await _state.Api.GetNewsAsync();

    private void RefreshProfile()
    {
        var p = _state.Profile;
        // An empty display name falls back to "Player"; "N0" formats counts with group separators
        // and no decimals.
        var name = string.IsNullOrEmpty(p.DisplayName) ? "Player" : p.DisplayName;
        WelcomeName.Text = "Welcome back, " + name;
        HomeAvatar.ImageSource = Avatars.ForCurrentUser();
        VBucksText.Text = p.VBucks.ToString("N0");
        SeasonText.Text = p.SeasonLevel.ToString();
        HypeText.Text = p.ArenaHype.ToString("N0");
        StatElims.Text = p.Eliminations.ToString("N0");
        StatWins.Text = p.VictoryRoyales.ToString("N0");
        StatMatches.Text = p.MatchesPlayed.ToString("N0");
        StatTime.Text = p.TimeAliveDisplay;
    }

    private void UpdateHeroButton()
    {
        // While a launch is busy the button shows launch-state text from OnLaunchState, which this
        // method must not overwrite.
        if (LaunchCoordinator.Busy) return;
        var dl = BuildDownloads.Active;
        if (dl is not null)
        {
            // Progress up to 0.9 is the download, scaled to 0–100%; for example, 0.45 / 0.9 * 100
            // shows "Downloading 50%". From 0.9 on it shows "Installing...".
            var pct = dl.Progress >= 0.9 ? "Installing..." : $"Downloading {dl.Progress / 0.9 * 100:0}%";
            HeroPlayBtn.IsEnabled = false;
            HeroPlayBtn.Tag = FindResource("Icon.Download");
            HeroPlayBtn.Content = pct;
            return;
        }

        HeroPlayBtn.IsEnabled = true;
        // With no resolved build path the button stays enabled and reads Download, so a click
        // starts a download instead of a launch.
        var has = LaunchCoordinator.ResolveBuildPath() is not null;
        HeroPlayBtn.Tag = FindResource(has ? "Icon.Play" : "Icon.Download");
        HeroPlayBtn.Content = has ? "Play now" : "Download";
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a download is running.
        if (BuildDownloads.Active is not null) return;

        if (LaunchCoordinator.ResolveBuildPath() is null)
        {
            HeroPlayBtn.IsEnabled = false;
            var builds = await _state.Api.GetLibraryAsync();
            // A null list means the request failed and an empty list means nothing is
            // downloadable; the message below tells these two cases apart.
            var build = builds?.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.DownloadUrl));
            if (build is null)
            {
                UpdateHeroButton();
                MessageBox.Show(builds is null
                        ? "Couldn't reach the server. Try again in a moment."
                        : "No build is available to download yet.",
                    "SirenFN", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // DownloadAsync returns an error message, or null on success; in both cases the button
            // is redrawn first.
            var err = await BuildDownloads.DownloadAsync(build);
            UpdateHeroButton();
            if (err is not null)
                MessageBox.Show(err, "SirenFN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only NoBuild and NoCredentials lead to navigation here; other results are reflected
        // through StateChanged.
        switch (await LaunchCoordinator.TryLaunchAsync())
        {
            case LaunchIssue.NoBuild:
                NavigateRequested?.Invoke("library");
                break;
            case LaunchIssue.NoCredentials:
                MessageBox.Show("Add your Epic login in Settings to launch the game.",
                    "SirenFN", MessageBoxButton.OK, MessageBoxImage.Information);
                NavigateRequested?.Invoke("settings");
                break;
        }
    }

    private void OnLaunchState(LaunchState s) => Dispatcher.Invoke(() =>
    {
        // Idle returns control of the button to UpdateHeroButton; any state other than the three
        // named ones shows "Running".
        if (s == LaunchState.Idle) { UpdateHeroButton(); return; }
        HeroPlayBtn.IsEnabled = false;
        HeroPlayBtn.Content = s switch
        {
            LaunchState.Preparing => "Preparing...",
            LaunchState.Launching => "Launching...",
            LaunchState.Loading => "Loading...",
            _ => "Running",
        };
    });

    private void Library_Click(object sender, RoutedEventArgs e) =>
        NavigateRequested?.Invoke("library");

    private void HeroContent_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Recomputed on every resize so the 12-pixel rounded clip always matches the current size.
        HeroContent.Clip = new RectangleGeometry(new Rect(e.NewSize), 12, 12);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the timer exists when its Tick
    /// handler is attached.
    /// </summary>
    private readonly DispatcherTimer _dailyTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    private void UpdateDailyState()
    {
        // A null result means a claim is available now, and the timer is stopped because there is
        // nothing to count down.
        var next = ApiService.NextDailyClaimUtc();
        DailyAmountRun.Text = 450.ToString();

        if (next is null)
        {
            _dailyTimer.Stop();
            ClaimBtn.IsEnabled = true;
            ClaimBtn.Content = "Claim";
            DailySub.Text = "Daily reward · free every 24h";
            return;
        }

        var left = next.Value - DateTime.UtcNow;
        ClaimBtn.IsEnabled = false;
        // Hours come from TotalHours so they are not wrapped at a day; 5h 3m 9s left shows "Next
        // in 05:03:09".
        ClaimBtn.Content = $"Next in {(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
        DailySub.Text = "Claimed · come back tomorrow";
        if (!_dailyTimer.IsEnabled) _dailyTimer.Start();
    }

    private async void Claim_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled first so repeated clicks cannot send a second claim while the
        // first is pending.
        ClaimBtn.IsEnabled = false;
        var before = _state.Profile.VBucks;
        var granted = await _state.Api.ClaimDailyAsync();
        // Zero or a negative value counts as no grant; UpdateDailyState then restores the button.
        if (granted <= 0) { UpdateDailyState(); return; }

        // The stored balance jumps straight to the final value, while the on-screen counter is
        // stepped up by the animation.
        _state.Profile.VBucks = before + granted;
        PlayClaimAnimation(before, granted);
        UpdateDailyState();

        try
        {
            // A server profile with a non-empty Id then replaces the locally adjusted one.
            var fresh = await _state.Api.GetProfileAsync();
            if (fresh is { Id.Length: > 0 })
            {
                _state.Profile = fresh;
                _state.RaiseProfileChanged();
            }
        }
        catch { }
    }

    private void PlayClaimAnimation(int before, int amount)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        var pop = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(560) };
        // Pairs of (milliseconds, X scale): the coin squeezes to 0.08 and back twice in 560 ms,
        // while Y stretches to 1.18 and springs back to 1.
        foreach (var (t, v) in new[] { (0, 1.0), (140, 0.08), (280, 1.0), (420, 0.08), (560, 1.0) })
            pop.KeyFrames.Add(new EasingDoubleKeyFrame(v, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t))));
        CoinScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);

        var up = new DoubleAnimationUsingKeyFrames();
        up.KeyFrames.Add(new EasingDoubleKeyFrame(1.18, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), ease));
        up.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
            new ElasticEase { Oscillations = 1, Springiness = 4 }));
        CoinScale.BeginAnimation(ScaleTransform.ScaleYProperty, up);

        // The "+amount" label rises 46 pixels over 950 ms, stays fully visible from 150 to 600 ms,
        // then fades out.
        PlusText.Text = $"+{amount}";
        PlusMove.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, -46, TimeSpan.FromMilliseconds(950)) { EasingFunction = ease });

        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(950))));
        PlusText.BeginAnimation(OpacityProperty, fade);

        // Both centres are converted into FxLayer coordinates, so every flying coin starts on the
        // daily coin and ends on the balance icon.
        var from = DailyCoin.TranslatePoint(
            new Point(DailyCoin.ActualWidth / 2, DailyCoin.ActualHeight / 2), FxLayer);
        var to = VBucksIcon.TranslatePoint(
            new Point(VBucksIcon.ActualWidth / 2, VBucksIcon.ActualHeight / 2), FxLayer);
        var rng = new Random();
        var coinSrc = new BitmapImage(new Uri("pack://application:,,,/Assets/vbucks.png"));

        // Shared by all twelve completion handlers to count coins that have landed.
        int landed = 0;
        const int flyN = 12;

        for (int i = 0; i < flyN; i++)
        {
            var pos = new TranslateTransform();
            // The scale centre (11, 11) is the middle of the 22-pixel image, and the Canvas
            // offsets of -11 centre the coin on the start point.
            var pulse = new ScaleTransform(0.5, 0.5, 11, 11);
            var coin = new Image
            {
                Source = coinSrc, Width = 22, Height = 22, Opacity = 0,
                RenderTransform = new TransformGroup { Children = { pulse, pos } },
            };
            RenderOptions.SetBitmapScalingMode(coin, BitmapScalingMode.HighQuality);
            Canvas.SetLeft(coin, from.X - 11);
            Canvas.SetTop(coin, from.Y - 11);
            FxLayer.Children.Add(coin);

            // Starts are staggered by 45 ms, so coin 11 begins at 615 ms; key times are relative
            // to each BeginTime.
            var begin = TimeSpan.FromMilliseconds(120 + i * 45);
            var popAt = TimeSpan.FromMilliseconds(230);
            var end = TimeSpan.FromMilliseconds(850);
            // Each coin first scatters to a random offset, x from -80 to 80 and y from -70 to 10
            // (Next excludes its upper bound), by 230 ms, then eases in to the target by 850 ms.
            double txTo = rng.Next(-80, 81), tyTo = rng.Next(-70, 11);

            var easeOut = new KeySpline(0.2, 0.8, 0.4, 1);
            var easeIn = new KeySpline(0.55, 0, 0.85, 0.55);

            var tx = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            tx.KeyFrames.Add(new SplineDoubleKeyFrame(txTo, KeyTime.FromTimeSpan(popAt), easeOut));
            tx.KeyFrames.Add(new SplineDoubleKeyFrame(to.X - from.X, KeyTime.FromTimeSpan(end), easeIn));

            var ty = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            ty.KeyFrames.Add(new SplineDoubleKeyFrame(tyTo, KeyTime.FromTimeSpan(popAt), easeOut));
            ty.KeyFrames.Add(new SplineDoubleKeyFrame(to.Y - from.Y, KeyTime.FromTimeSpan(end), easeIn));

            var sz = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            sz.KeyFrames.Add(new SplineDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(popAt), easeOut));
            sz.KeyFrames.Add(new SplineDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(end), easeIn));

            var fadeIn = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            // Opacity starts at 0 so coins are hidden until their BeginTime; this frame shows them
            // at once, and they fade out over the final 60 ms.
            fadeIn.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fadeIn.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(end - TimeSpan.FromMilliseconds(60))));
            fadeIn.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(end)));
            fadeIn.Completed += (_, _) =>
            {
                FxLayer.Children.Remove(coin);
                // The counter rises in proportion to landed coins using integer maths. With before
                // 1000 and amount 450, the first coin shows 1000 + 450*1/12 = 1037, and the
                // twelfth shows exactly 1450.
                var v = ++landed == flyN ? before + amount : before + amount * landed / flyN;
                VBucksText.Text = v.ToString("N0");
                // The final coin gets a larger pulse than the earlier ones.
                PulseCounter(landed == flyN ? 1.28 : 1.12);
            };

            pos.BeginAnimation(TranslateTransform.XProperty, tx);
            pos.BeginAnimation(TranslateTransform.YProperty, ty);
            pulse.BeginAnimation(ScaleTransform.ScaleXProperty, sz);
            pulse.BeginAnimation(ScaleTransform.ScaleYProperty, sz);
            coin.BeginAnimation(OpacityProperty, fadeIn);
        }
    }

    private void PulseCounter(double peak)
    {
        // The counter scales up to peak in 70 ms and eases back to 1 by 260 ms; each call restarts
        // the animation on both axes.
        var t = new DoubleAnimationUsingKeyFrames();
        t.KeyFrames.Add(new EasingDoubleKeyFrame(peak, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
        t.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        VBucksPulse.BeginAnimation(ScaleTransform.ScaleXProperty, t);
        VBucksPulse.BeginAnimation(ScaleTransform.ScaleYProperty, t);
    }

}
