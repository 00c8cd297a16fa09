/*
 * Shows a leaderboard chosen by period and sort toggles: a three-place podium, a list of the
 * remaining ranks, a highlighted column header and a row for the current user. Nothing loads until
 * Activate sets the ready flag, so Checked events that fire before then return early. Each reload
 * fetches rows, resolves every avatar, then fills the podium, list, header and user row from the
 * same key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriTro.Core;

namespace MiriTro.Views;

public partial class LeaderboardsView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    /// <summary>
    /// False until Activate, so toggle handlers that run earlier do not call the API.
    /// </summary>
    private bool _ready;

    public LeaderboardsView()
    {
        InitializeComponent();
    }

    public async void Activate()
    {
        _ready = true;
        await Reload();
    }

    /// <summary>
    /// When neither weekly nor all-time is checked, the period falls back to daily.
    /// </summary>
    private string Period => TabWeekly.IsChecked == true ? "weekly"
                           : TabAll.IsChecked == true ? "alltime" : "daily";

    private string Sort => SortWins.IsChecked == true ? "wins"
                         : SortHype.IsChecked == true ? "hype" : "kills";

    private async Task Reload()
    {
        if (!_ready) return;
        // Period and sort are read once so the podium, header and rows all use the same key. An
        // answer that arrives after the selection changed is dropped; the newer request shows.
        var (period, sort) = (Period, Sort);
        var rows = await _state.Api.GetLeaderboardAsync(period, sort);
        if (period != Period || sort != Sort) return;

        var cfg = MiriTro.Core.Config.Current;
        foreach (var r in rows)
        {
            // The current user's avatar comes from the config's avatar URL and account id, while
            // other rows resolve from their own path.
            r.AvatarPath = r.IsCurrentUser
                ? MiriTro.Core.Avatars.Resolve(cfg.AvatarUrl, cfg.AccountId, r.DisplayName)
                : MiriTro.Core.Avatars.Resolve(r.AvatarPath, null, r.DisplayName);
            r.SortKey = sort;
        }

        FillPodium(rows, sort);

        // The podium covers ranks 1 to 3, so the list takes only ranks above 3.
        BoardList.ItemsSource = rows.Where(r => r.Rank > 3).ToList();

        HighlightHeader(sort);

        var you = rows.FirstOrDefault(r => r.IsCurrentUser);
        // When the current user is absent from the rows, the user fields keep their earlier
        // values.
        if (you != null)
        {
            YouRank.Text = "#" + you.Rank;
            YouName.Text = you.DisplayName;
            YouKills.Text = you.Kills.ToString("N0");
            YouWins.Text = you.Wins.ToString("N0");
            YouHype.Text = you.Hype.ToString("N0");
            YouAvatar.ImageSource = Avatars.Load(you.AvatarPath, you.DisplayName);
        }
    }

    private void FillPodium(List<LeaderboardEntry> data, string sort)
    {
        var suffix = sort.ToUpperInvariant();
        var pods = new[] { Pod1, Pod2, Pod3 };
        for (int i = 0; i < 3; i++)
        {
            // Entries are found by rank, not list position, so a missing rank shows "—" with score
            // 0 and no avatar; with only two rows, the third podium is empty.
            var e = data.FirstOrDefault(d => d.Rank == i + 1);
            pods[i].Set(i + 1, e?.DisplayName ?? "—",
                e is null ? "0" : Score(e, sort).ToString("N0"), suffix,
                e is null ? null : Avatars.Load(e.AvatarPath, e.DisplayName));
        }
    }

    private void HighlightHeader(string sort)
    {
        var gold = (Brush)FindResource("Accent.Text");
        var dim = (Brush)FindResource("Text.MutedBrush");
        HeadKills.Foreground = sort == "kills" ? gold : dim;
        HeadWins.Foreground = sort == "wins" ? gold : dim;
        HeadHype.Foreground = sort == "hype" ? gold : dim;
    }

    /// <summary>
    /// Any key other than wins or hype scores by kills.
    /// </summary>
    private static int Score(LeaderboardEntry e, string sort) =>
        sort == "wins" ? e.Wins : sort == "hype" ? e.Hype : e.Kills;

    /// <summary>
    /// Any toggle change reloads.
    /// </summary>
    private async void Period_Checked(object sender, RoutedEventArgs e) => await Reload();
    private async void Sort_Checked(object sender, RoutedEventArgs e) => await Reload();
}
