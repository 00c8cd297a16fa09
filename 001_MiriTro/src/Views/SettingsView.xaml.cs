/*
 * Fills the settings controls from Config.Current when Activate is called, and writes user edits
 * back through SaveAll. While Activate assigns values, _populating is true, so Field_Changed
 * ignores the change events those assignments raise. Checkbox changes save at once. Text edits
 * restart a 500 ms debounce timer, and SaveAll runs when it ticks. Hardware requirement checks are
 * loaded only on the first Activate. Sign-out and navigation to other views are passed to the host
 * through the public delegates.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views
{
    /// <summary>Settings with account management, connections and system diagnostics.</summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Folder under the roaming AppData directory; OpenData_Click creates it if needed before
        /// opening it in Explorer.
        /// </summary>
        private static readonly string DataDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SirenFN");

        /// <summary>Raised when the user confirms signing out — return to the login screen.</summary>
        public System.Action? SignedOut;
        /// <summary>Requests navigation to another view (e.g. the build Library).</summary>
        public System.Action<string>? NavigateRequested;

        /// <summary>
        /// Set at the end of the first Activate. It gates both the one-time requirement checks and
        /// all saving, so edits made before the first Activate are never saved.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// True only while Activate writes controls, so their change events are not taken as user
        /// edits that would trigger a save.
        /// </summary>
        private bool _populating;
        /// <summary>
        /// Restarted on every text edit, so it fires only after 500 ms without further typing.
        /// </summary>
        private readonly DispatcherTimer _saveDebounce = new() { Interval = System.TimeSpan.FromMilliseconds(500) };

        public SettingsView()
        {
            InitializeComponent();
            // Stopping inside the tick makes the timer fire once per burst of edits rather than
            // every 500 ms.
            _saveDebounce.Tick += (_, _) => { _saveDebounce.Stop(); SaveAll(); };
        }

        /// <summary>Refresh every field from current state.</summary>
        public void Activate()
        {
            var cfg = Config.Current;
            _populating = true;

            // Account
            var name = string.IsNullOrEmpty(cfg.DisplayName) ? "Player" : cfg.DisplayName;
            AcctName.Text = name;
            AcctNameValue.Text = name;
            AcctAvatar.ImageSource = Avatars.ForCurrentUser();
            // A non-empty session token is treated as a Discord sign-in; otherwise the account is
            // shown as local.
            bool discord = !string.IsNullOrEmpty(cfg.SessionToken);
            AcctBadgeText.Text = discord ? "DISCORD" : "LOCAL ACCOUNT";
            AcctBadge.Background = new SolidColorBrush(discord ? Color.FromArgb(41, 88, 101, 242) : Color.FromArgb(31, 255, 255, 255));
            ((TextBlock)AcctBadge.Child).Foreground = new SolidColorBrush(discord ? Color.FromRgb(165, 176, 255) : Color.FromRgb(201, 209, 224));
            AcctSub.Text = discord ? "Signed in with Discord" : "Signed in on this PC";
            AcctId.Text = string.IsNullOrEmpty(cfg.AccountId) ? "—" : cfg.AccountId;

            // Game
            PatchToggle.IsChecked = cfg.SkipPatchCheck;
            MinimizeToggle.IsChecked = cfg.CloseOnLaunch;
            // A null or empty result shows the hint text in place of a path.
            var build = LaunchCoordinator.ResolveBuildPath();
            BuildPathText.Text = string.IsNullOrEmpty(build)
                ? "No build imported yet — add one in the Library."
                : build;

            // Connections
            ApiBox.Text = cfg.ApiBaseUrl;
            AuthBox.Text = cfg.AuthUrl;
            DonateBox.Text = cfg.DonateUrl;
            InviteBox.Text = cfg.DiscordInviteUrl;
            // Must come after ApiBox is filled above, because it reads the box's text.
            UpdateConnectionIdle();

            // Status
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // If the assembly has no version, the text from the XAML stays.
            if (ver != null) AboutVersion.Text = $"Launcher v{ver.Major}.{ver.Minor}.{ver.Build} · Chapter 5 Season 1";
            DataPathText.Text = DataDir;

            _populating = false;

            if (!_loaded)
            {
                _loaded = true;
                // Runs once per view instance, so later Activate calls keep the first results. For
                // example, 2 failing checks give "2 components are below recommended".
                var checks = SystemInfoService.GetRequirementChecks();
                ReqList.ItemsSource = checks;
                int failing = checks.Count(c => !c.Passed);
                if (failing > 0)
                {
                    SysTitle.Text = failing == 1 ? "1 component is below recommended" : $"{failing} components are below recommended";
                    SysSub.Text = "The game may still run, but expect lower performance.";
                    SysIcon.Text = "\uE7BA";
                    SysIcon.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                    SysIconTile.Background = new SolidColorBrush(Color.FromArgb(38, 245, 165, 36));
                }
            }
        }

        private void Section_Checked(object sender, RoutedEventArgs e)
        {
            // SecAccount is still null if a tab's Checked event fires while InitializeComponent is
            // building the XAML, so the handler exits until the panels exist.
            if (SecAccount == null) return;
            // Any sender that is not one of the four named tabs falls back to the Account panel.
            UIElement show = sender == TabGame ? SecGame
                : sender == TabConnections ? SecConnections
                : sender == TabSystem ? SecSystem
                : sender == TabAbout ? SecAbout
                : SecAccount;
            foreach (var panel in new FrameworkElement[] { SecAccount, SecGame, SecConnections, SecSystem, SecAbout })
                panel.Visibility = ReferenceEquals(panel, show) ? Visibility.Visible : Visibility.Collapsed;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // A fresh transform is created on each switch, so the panel slides from 12 px down to
            // 0 over 320 ms while its opacity fades in over 240 ms.
            var tt = new System.Windows.Media.TranslateTransform(0, 12);
            show.RenderTransform = tt;
            show.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, System.TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        }

        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            if (_populating || !_loaded) return;
            // Checkbox toggles save immediately; text boxes go through the debounce.
            if (sender is CheckBox) { SaveAll(); return; }
            // Stop followed by Start resets the interval, so the save waits a full 500 ms after
            // the latest keystroke.
            _saveDebounce.Stop();
            _saveDebounce.Start();
        }

        private void SaveAll()
        {
            var cfg = Config.Current;
            // IsChecked is nullable, and an indeterminate (null) state is saved as false.
            cfg.SkipPatchCheck = PatchToggle.IsChecked == true;
            cfg.CloseOnLaunch = MinimizeToggle.IsChecked == true;
            // Every field is written on each save, including unchanged ones, with surrounding
            // whitespace trimmed.
            cfg.ApiBaseUrl = ApiBox.Text.Trim();
            cfg.AuthUrl = AuthBox.Text.Trim();
            cfg.DiscordInviteUrl = InviteBox.Text.Trim();
            cfg.DonateUrl = DonateBox.Text.Trim();
            cfg.Save();
            FlashSaved();
        }

        private void FlashSaved()
        {
            var kf = new DoubleAnimationUsingKeyFrames();
            // The chip fades in to full opacity by 150 ms, holds until 1400 ms, then fades out by
            // 1800 ms.
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(150))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(1400))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(1800))));
            SavedChip.BeginAnimation(UIElement.OpacityProperty, kf);
        }

        // --- Connections ---

        private void UpdateConnectionIdle()
        {
            // A whitespace-only API URL counts as no backend, and testing is disabled.
            bool hasApi = !string.IsNullOrWhiteSpace(ApiBox.Text);
            SetConn(hasApi ? "#9AA4B8" : "#6B7589", hasApi ? "Not tested yet" : "Offline mode — no backend set");
            TestBtn.IsEnabled = hasApi;
        }

        private void SetConn(string hex, string text)
        {
            // Callers pass only fixed hex literals, which ColorConverter parses into a Color.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            ConnDot.Fill = new SolidColorBrush(color);
            ConnText.Text = text;
        }

        private async void TestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the ping is pending, so the user cannot start a second test, and
            // re-enabled after either outcome.
            TestBtn.IsEnabled = false;
            SetConn("#7FAAFF", "Checking…");
            // A null result means the server could not be reached; otherwise the value is the
            // round-trip time shown in milliseconds.
            var ms = await ApiService.PingAsync(ApiBox.Text.Trim());
            if (ms != null) SetConn("#22C55E", $"Connected · {ms} ms");
            else SetConn("#F87171", "Can't reach the server");
            TestBtn.IsEnabled = true;
        }

        // --- Account actions ---

        private void CopyId_Click(object sender, RoutedEventArgs e)
        {
            // The dash is the placeholder Activate shows when there is no account id, so there is
            // nothing to copy.
            if (AcctId.Text == "—") return;
            // Clipboard failures are swallowed, and the "Copied" feedback appears only when
            // SetText succeeds.
            try { Clipboard.SetText(AcctId.Text); FlashCopied(sender as Button); } catch { }
        }

        private static void FlashCopied(Button? b)
        {
            if (b == null) return;
            b.Content = "Copied ✓";
            // Each click creates its own one-shot timer, which restores the "Copy" label after 1.5
            // s.
            var t = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
            t.Tick += (_, _) => { t.Stop(); b.Content = "Copy"; };
            t.Start();
        }

        private void ManageBuilds_Click(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("library");

        private void OpenData_Click(object sender, RoutedEventArgs e)
        {
            // The path is wrapped in quotes so Explorer receives it as one argument even if it
            // contains spaces.
            try { Directory.CreateDirectory(DataDir); Process.Start("explorer.exe", "\"" + DataDir + "\""); } catch { }
        }

        private void OpenDiscord_Click(object sender, RoutedEventArgs e)
        {
            // Reads the saved config rather than InviteBox, so an edit still inside the debounce
            // window is not used yet.
            var url = Config.Current.DiscordInviteUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show("No Discord invite is set yet. Add one under Connections.", "SirenFN",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // UseShellExecute makes the shell open the URL with its default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Sign out of SirenFN?", "SirenFN",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The view only raises the event; the host decides what signing out does.
                SignedOut?.Invoke();
            }
        }
    }
}
