/*
 * Admin page that loads the backend's news posts and library builds into two lists and sends add,
 * delete and leaderboard-reset calls through the shared ApiService. Each call's result lands in
 * AdminStatus through Show. After a successful add or delete, Activate reloads both lists, and
 * news changes also raise NewsChanged first.
 */
using System.Windows;
using System.Windows.Controls;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views;

/// <summary>Manages the backend's news, library builds and leaderboard.</summary>
public partial class AdminView : UserControl
{
    /// <summary>
    /// Taken from AppState.Instance when the view is constructed.
    /// </summary>
    private readonly ApiService _api = AppState.Instance.Api;

    /// <summary>Raised after a news post is added or deleted, so Home can reload its list.</summary>
    public Action? NewsChanged;

    public AdminView() => InitializeComponent();

    /// <summary>
    /// Also called after each successful change; news loads first, then builds, one after the
    /// other.
    /// </summary>
    public async void Activate()
    {
        NewsItems.ItemsSource = await _api.GetNewsAsync();
        BuildItems.ItemsSource = await _api.GetLibraryAsync();
    }

    /// <summary>
    /// The done text on success, otherwise the error text the result carries.
    /// </summary>
    private void Show(ApiService.AdminResult result, string done) =>
        AdminStatus.Text = result.Success ? done : result.Error;

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp" };
        // The Browse button's Tag must be the TextBox to fill; a cancelled dialog or any other Tag
        // leaves the box as it was.
        if (dialog.ShowDialog() == true && sender is Button { Tag: TextBox box }) box.Text = dialog.FileName;
    }

    /// <summary>
    /// A blank box sends null, so the post or build has no image; otherwise the path is trimmed.
    /// </summary>
    private static string? Image(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();

    private async void AddNews_Click(object sender, RoutedEventArgs e)
    {
        var r = await _api.AddNewsAsync(NewsTag.Text, NewsTitle.Text, NewsBody.Text, Image(NewsImage));
        Show(r, "The news post is up.");
        if (!r.Success) return;
        // Listeners hear of the change before this view's own lists are reloaded.
        NewsChanged?.Invoke();
        Activate();
    }

    private async void DeleteNews_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: NewsItem news }) return;
        var r = await _api.DeleteNewsAsync(news.Id);
        Show(r, "The news post is deleted.");
        if (!r.Success) return;
        NewsChanged?.Invoke();
        Activate();
    }

    private async void AddBuild_Click(object sender, RoutedEventArgs e)
    {
        // A size that doesn't parse, or an empty box, is sent as 0.
        long.TryParse(BuildSize.Text, out var size);
        var r = await _api.AddLibraryBuildAsync(BuildName.Text, BuildVersion.Text, BuildUrl.Text.Trim(), size, Image(BuildImage));
        Show(r, "The build is in the library.");
        if (r.Success) Activate();
    }

    private async void DeleteBuild_Click(object sender, RoutedEventArgs e)
    {
        // Each row's Delete button carries the LibraryBuild bound into BuildItems as its
        // DataContext.
        if (sender is not Button { DataContext: LibraryBuild build }) return;
        var r = await _api.DeleteLibraryBuildAsync(build.Id);
        Show(r, "The build is removed from the library.");
        if (r.Success) Activate();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is sent unless the warning gets a Yes; the lists aren't reloaded afterwards
        // since the reset touches neither.
        if (MessageBox.Show("Reset every player's leaderboard stats?", "SirenFN",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Show(await _api.ResetLeaderboardAsync(), "The leaderboard is reset.");
    }
}
