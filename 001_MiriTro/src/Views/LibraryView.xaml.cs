/*
 * Shows a page of game builds merged from the server's library and the builds recorded in the
 * local config, and lets the user download, launch, set as default or remove them. Activate
 * reloads the rows into an observable collection bound to BuildList. MirrorActive copies the
 * shared BuildDownloads.Active state onto matching rows whenever BuildDownloads raises Changed,
 * and launch progress arrives through LaunchCoordinator.StateChanged. Both handlers go through
 * Dispatcher.Invoke because the collection and text blocks belong to the UI thread. Config-only
 * rows get an Id prefixed with "local:" so later code can tell them apart from server rows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views;

// The Library page. Lists the builds your account owns, plus the builds you
// downloaded on this PC, each with Download and Play buttons.
public partial class LibraryView : UserControl
{
    private readonly ObservableCollection<LibraryBuild> _builds = new();
    /// <summary>
    /// Guards Activate against overlapping reloads: a second call while the server request is still
    /// awaited returns at once instead of clearing and refilling the list twice.
    /// </summary>
    private bool _loading;

    public LibraryView()
    {
        InitializeComponent();
        BuildList.ItemsSource = _builds;
        LaunchCoordinator.StateChanged += OnLaunchState;
        // A download started from the banner stays in sync on both pages.
        BuildDownloads.Changed += () => Dispatcher.Invoke(MirrorActive);
    }

    // Called each time the page is shown.
    public async void Activate()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var remote = await AppState.Instance.Api.GetLibraryAsync();
            // Clearing happens after the await, so the old rows stay visible while the request is
            // in flight.
            _builds.Clear();
            if (remote != null)
            {
                // Server rows go through BuildDownloads.FillInstalled before they are bound to the
                // list.
                BuildDownloads.FillInstalled(remote);
                foreach (var b in remote) _builds.Add(b);
            }
            // Builds on this PC that the server doesn't list; with the server unreachable, that
            // includes the ones downloaded from it.
            foreach (var local in Config.Current.Builds
                         .Where(x => (remote == null || string.IsNullOrEmpty(x.ServerId)) && GameService.IsValidBuild(x.Path)))
            {
                // For example, a config entry with an empty Name at D:\Builds\X becomes a row
                // named Fortnite with Id local:D:\Builds\X, already marked installed.
                _builds.Add(new LibraryBuild
                {
                    Id = "local:" + local.Path,
                    Name = string.IsNullOrEmpty(local.Name) ? "Fortnite" : local.Name,
                    Version = local.Version,
                    LocalPath = local.Path,
                    IsInstalled = true,
                });
            }

            // The empty panel shows only when neither source produced a row; its text separates a
            // failed request (remote is null) from an empty server library.
            EmptyState.Visibility = _builds.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyBody.Text = remote == null
                ? "Couldn't reach the server. Check your connection and open the Library again."
                : "New builds will show up here as soon as they are released.";
        }
        finally
        {
            _loading = false;
        }
    }

    // Reflects the shared download state onto this page's rows.
    private void MirrorActive()
    {
        var active = BuildDownloads.Active;
        foreach (var b in _builds)
        {
            // Rows matching the active download by Id copy its progress and status;
            // ReferenceEquals skips the row object that is itself the active download, since it
            // already holds those values.
            if (active != null && b.Id == active.Id && !ReferenceEquals(active, b))
            {
                b.IsDownloading = true;
                b.Progress = active.Progress;
                b.Status = active.Status;
            }
            else if (active == null && b.IsDownloading)
            {
                b.IsDownloading = false;
            }
        }
        // Once no download is active, installed state is refreshed for server rows only; rows with
        // the local: prefix came from the config and are already marked installed.
        if (active == null) BuildDownloads.FillInstalled(_builds.Where(x => !x.Id.StartsWith("local:")));
    }

    // Downloads a build.
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibraryBuild build }) return;
        LaunchStatus.Text = "";
        // DownloadAsync yields null on success or a message to show; the status is cleared first
        // so an older message doesn't linger.
        var error = await BuildDownloads.DownloadAsync(build, null);
        if (error != null) LaunchStatus.Text = error;
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibraryBuild build }) return;
        var path = build.LocalPath;
        // The path is checked at click time because the files may have changed since the list was
        // built.
        if (!GameService.IsValidBuild(path))
        {
            MessageBox.Show("This build is missing the Fortnite client. Download it again.",
                "LannoLin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!LaunchCoordinator.HasCredentials())
        {
            MessageBox.Show("Sign in again with Discord before launching.",
                "LannoLin", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The launched build also becomes the default, saved before LaunchAsync runs.
        Config.Current.DefaultBuildPath = path;
        Config.Current.Save();
        await AppState.Instance.Game.LaunchAsync(path);
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibraryBuild build }) return;
        var ui = new FontFamily("Segoe UI");
        var menu = new ContextMenu
        {
            FontFamily = ui,
            FontSize = 13,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(27, 30, 43)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(46, 51, 72)),
            Padding = new System.Windows.Thickness(4),
        };
        var setDefault = new MenuItem { Header = "Set as default", FontFamily = ui, Foreground = Brushes.White };
        setDefault.Click += (_, _) =>
        {
            Config.Current.DefaultBuildPath = build.LocalPath;
            Config.Current.Save();
        };
        var remove = new MenuItem
        {
            Header = "Remove from this PC's library",
            FontFamily = ui,
            Foreground = Brushes.White,
        };
        remove.Click += (_, _) =>
        {
            var config = Config.Current;
            // Paths match case-insensitively; if the removed build was the default, the default
            // moves to the first remaining build, or to an empty string when none remain, and
            // Activate rebuilds the list.
            config.Builds.RemoveAll(x => string.Equals(x.Path, build.LocalPath, System.StringComparison.OrdinalIgnoreCase));
            if (string.Equals(config.DefaultBuildPath, build.LocalPath, System.StringComparison.OrdinalIgnoreCase))
                config.DefaultBuildPath = config.Builds.FirstOrDefault()?.Path ?? "";
            config.Save();
            Activate();
        };
        menu.Items.Add(setDefault);
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Any state other than the four listed clears the status text.
    /// </summary>
    private void OnLaunchState(LaunchState state)
        => Dispatcher.Invoke(() => LaunchStatus.Text = state switch
        {
            LaunchState.Preparing => "Preparing backend...",
            LaunchState.Launching => "Starting Fortnite...",
            LaunchState.Loading => "Loading game...",
            LaunchState.Running => "Game is running.",
            _ => "",
        });
}
