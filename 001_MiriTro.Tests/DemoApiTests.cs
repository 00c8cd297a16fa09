using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Tests;

/// <summary>ApiService with no backend URL: the launcher's demo mode.</summary>
public class DemoApiTests : TestHome
{
    private readonly ApiService _api = new();

    [Fact]
    public async Task Purchase_short_of_vbucks_is_refused_and_changes_nothing()
    {
        Config.Current.OfflineVBucks = 1000;

        var r = await _api.PurchaseAsync("bundle_og", 1200, new[] { "renegade" });

        Assert.False(r.Success);
        Assert.Equal($"You need {200:N0} more V-Bucks.", r.Error);
        Assert.Equal(1000, Config.Current.OfflineVBucks);
        Assert.Empty(Config.Current.OfflineOwned);
    }

    [Fact]
    public async Task Purchase_that_fits_debits_and_adds_each_item_once()
    {
        Config.Current.OfflineVBucks = 3000;
        Config.Current.OfflineOwned.Add("floss");

        var r = await _api.PurchaseAsync("bundle_og", 2900, new[] { "renegade", "aerial", "floss" });

        Assert.True(r.Success);
        Assert.Equal(100, r.Balance);
        Assert.Equal(new[] { "floss", "renegade", "aerial" }, Config.Current.OfflineOwned);
        // The locker is saved with the purchase.
        Assert.Contains("renegade", File.ReadAllText(Path.Combine(Config.Dir, "config.json")));
    }

    [Fact]
    public async Task Daily_claim_credits_450_then_waits_24_hours()
    {
        Assert.Equal(450, await _api.ClaimDailyAsync());
        Assert.Equal(450, Config.Current.OfflineVBucks);
        Assert.Equal(0, await _api.ClaimDailyAsync());
        Assert.Equal(450, Config.Current.OfflineVBucks);

        Config.Current.LastDailyClaimUtc = DateTime.UtcNow - TimeSpan.FromHours(24.01);
        Assert.Null(ApiService.NextDailyClaimUtc());
        Assert.Equal(450, await _api.ClaimDailyAsync());
        Assert.Equal(900, Config.Current.OfflineVBucks);
    }

    [Fact]
    public async Task Shop_bundle_is_owned_only_when_all_its_items_are()
    {
        Config.Current.OfflineOwned.AddRange(new[] { "skull", "ghoul" });

        var cat = await _api.GetShopCatalogAsync();
        var halloween = cat.Bundles.Single(b => b.Id == "bundle_halloween");
        Assert.False(halloween.IsOwned);
        Assert.True(halloween.Items.Single(i => i.Id == "skull").IsOwned);

        Config.Current.OfflineOwned.Add("reaper");
        cat = await _api.GetShopCatalogAsync();
        Assert.True(cat.Bundles.Single(b => b.Id == "bundle_halloween").IsOwned);
    }

    [Fact]
    public void Empty_bundle_is_never_owned_and_preview_prefers_the_render()
    {
        Assert.False(new ShopBundle().IsOwned);
        var item = ApiService.Itm("x", "X", "Rare", "Outfit", 1, "", "shop_x", "render_x");
        Assert.Equal("/Assets/render_x.png", item.PreviewImage);
        Assert.Equal("/Assets/shop_y.png", ApiService.Itm("y", "Y", "Rare", "Emote", 1, "", "shop_y").PreviewImage);
    }

    [Theory]
    [InlineData("kills")]
    [InlineData("wins")]
    [InlineData("hype")]
    public async Task Demo_leaderboard_ranks_1_to_10_with_the_current_user_flagged(string sort)
    {
        Config.Current.DisplayName = "Tester";

        var board = await _api.GetLeaderboardAsync("daily", sort);

        Assert.Equal(Enumerable.Range(1, 10), board.Select(e => e.Rank));
        Assert.Equal("Tester", Assert.Single(board, e => e.IsCurrentUser).DisplayName);
    }

    [Fact]
    public async Task Profile_falls_back_to_the_saved_account()
    {
        Config.Current.DisplayName = "Tester";
        Config.Current.AccountId = "acc-1";
        Config.Current.OfflineVBucks = 777;

        var p = await _api.GetProfileAsync();

        Assert.Equal(("acc-1", "Tester", 777), (p.Id, p.DisplayName, p.VBucks));
    }
}
