/*
 * Wraps every call to the configured backend and, for most reads, substitutes locally built data
 * when no base URL is set or a request fails, so screens always get something to show. Reads go
 * through TryGet, which turns every failure into null, and each public method then chooses remote
 * data or a fallback. Admin writes go through Send, which uses its own long-timeout client and
 * turns HTTP status codes into readable messages. Offline state (balance, owned item ids, last
 * daily claim) lives on Config.Current and is saved there. Abs rewrites server-relative image and
 * download paths so they point at the backend.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MiriTro.Core;

namespace MiriTro.Services;

/// <summary>
/// Result holder whose Error starts as empty rather than null, so it can be shown directly; Profile
/// is only meaningful when Success is true.
/// </summary>
public class AuthResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public UserProfile? Profile { get; set; }
}

/// <summary>
/// Talks to the Siren backend. Most methods fall back to demo data when there is no
/// backend configured yet or the request fails, so the launcher always has content to show.
/// </summary>
public class ApiService
{
    /// <summary>
    /// Shared client with a 6-second timeout; Authorize changes its default headers, so every
    /// request through it carries the token from the most recent Authorize call.
    /// </summary>
    private readonly HttpClient _http;

    public ApiService() => _http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

    private string Base => Config.Current.ApiBaseUrl?.TrimEnd('/') ?? "";
    /// <summary>
    /// Read from Config on every access, so a changed URL takes effect without recreating the
    /// service; a whitespace-only URL counts as none.
    /// </summary>
    private bool HasBackend => !string.IsNullOrWhiteSpace(Base);

    /// <summary>
    /// Sets the shared client's header from the current session token before each request through
    /// _http, and clears it once the token is cleared.
    /// </summary>
    private void Authorize() => _http.DefaultRequestHeaders.Authorization =
        string.IsNullOrEmpty(Config.Current.SessionToken) ? null : new AuthenticationHeaderValue("Bearer", Config.Current.SessionToken);

    /// <summary>
    /// Returns default (null for the reference types used here) when no backend is set or on any
    /// exception. GetStringAsync throws on non-success status, so HTTP errors, timeouts and
    /// malformed JSON all reach the catch. Callers treat null as "use the fallback".
    /// </summary>
    private async Task<T?> TryGet<T>(string path)
    {
        if (!HasBackend) return default;
        try
        {
            Authorize();
            var json = await _http.GetStringAsync(Base + "/" + path.TrimStart('/'));
            // JsonOpts matches property names case-insensitively, so camelCase JSON from the
            // server fills the PascalCase properties.
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch { return default; }
    }

    // ---------------------------------------------------------------- latency

    /// <summary>Measures how long the backend takes to answer, in ms. Null if unreachable.</summary>
    public static async Task<long?> PingAsync(string baseUrl)
    {
        // Static, and takes the URL as a parameter instead of reading Config, so any address can
        // be probed. It uses its own client with a 5-second timeout, and a blank URL, a
        // non-success status or an exception all give null.
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The measured time covers the whole GetAsync, which by default also buffers the
            // response body, not only the time to the first byte.
            var sw = Stopwatch.StartNew();
            var r = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/status");
            sw.Stop();
            return r.IsSuccessStatusCode ? sw.ElapsedMilliseconds : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- endpoints

    public async Task<UserProfile> GetProfileAsync()
    {
        // A profile from the server wins. Otherwise one is built from config values, with every
        // stat at zero and the leaderboard rank fixed at 4.
        var remote = await TryGet<UserProfile>("api/profile");
        if (remote is not null) return remote;

        var cfg = Config.Current;
        return new UserProfile
        {
            Id = cfg.AccountId,
            DisplayName = string.IsNullOrEmpty(cfg.DisplayName) ? "Wren" : cfg.DisplayName,
            DiscordTag = cfg.DiscordTag, AvatarUrl = cfg.AvatarUrl, VBucks = cfg.OfflineVBucks,
            SeasonLevel = 0, ArenaHype = 0, Eliminations = 0, VictoryRoyales = 0, MatchesPlayed = 0,
            TimeAliveMinutes = 0, LeaderboardRank = 4,
        };
    }

    public async Task<int> GetPlayersOnlineAsync()
    {
        // Gives 0 both when the server is unreachable and when it reports nobody online, so
        // callers cannot tell the two apart.
        var s = await TryGet<StatusDto>("api/status");
        return s?.PlayersOnline ?? 0;
    }

    public async Task<List<NewsItem>> GetNewsAsync()
    {
        // Any non-null list is returned, even an empty one, unlike the leaderboard and servers,
        // which fall back on an empty result.
        var remote = await TryGet<List<NewsItem>>("api/news");
        if (remote is not null)
        {
            // The server may return image paths relative to itself.
            // Make them absolute so the news image still shows.
            foreach (var n in remote) n.ImagePath = Abs(n.ImagePath, "/Assets/news_c5s1.png");
            return remote;
        }
        // Built-in news, used only when the server returned nothing usable.
        return new()
        {
            new() { Tag = "Season 1", Title = "Chapter 5 Season 1 is live", Body = "A brand-new island, new weapon mods and the Society vs. Underground war. Solo, Duos, Arena and Late Game are all online.", Date = "Today", ImagePath = "/Assets/news_c5s1.png" },
            new() { Tag = "Ranked", Title = "Arena season reset", Body = "Hype has been reset for the new season. Play Solo or Duos Arena to climb the divisions and earn your placement.", Date = "Today", ImagePath = "/Assets/news_ranked.png" },
        };
    }

    public async Task<List<LeaderboardEntry>> GetLeaderboardAsync(string period = "daily", string sort = "kills")
    {
        // An empty remote list also falls through to the demo board, not only a failed request.
        var remote = await TryGet<List<LeaderboardEntry>>($"api/leaderboard?period={period}&sort={sort}");
        if (remote is not null && remote.Count > 0) return remote;

        // Demo accounts — real accounts show their own realtime stats once they have played.
        var you = string.IsNullOrEmpty(Config.Current.DisplayName) ? "Wren" : Config.Current.DisplayName;
        var list = new List<LeaderboardEntry>
        {
            new() { DisplayName = "Nova",      Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "drift_42",  Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "kappa9zx",  Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = you,         Kills = 0, Wins = 0, Hype = 0, IsCurrentUser = true },
            new() { DisplayName = "Vex",       Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "Orin",      Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "Lumo",      Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "xKira",     Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "Rook_GG",   Kills = 0, Wins = 0, Hype = 0 },
            new() { DisplayName = "Sable",     Kills = 0, Wins = 0, Hype = 0 },
        };
        // Sorts descending on the chosen stat, and any sort value other than "wins" or "hype",
        // unknown ones included, sorts by kills. Example: a.Kills=5, b.Kills=3 gives
        // 3.CompareTo(5) = -1, so a comes first.
        Comparison<LeaderboardEntry> cmp = sort switch
        {
            "wins" => (a, b) => b.Wins.CompareTo(a.Wins),
            "hype" => (a, b) => b.Hype.CompareTo(a.Hype),
            _      => (a, b) => b.Kills.CompareTo(a.Kills),
        };
        // Every demo stat is zero, so all comparisons tie and the sort decides the final order.
        list.Sort(cmp);
        // Ranks are 1-based and assigned only here; entries from the server keep whatever Rank it
        // sent.
        for (int i = 0; i < list.Count; i++) list[i].Rank = i + 1;
        return list;
    }

    // ---------------------------------------------------------------- servers

    public async Task<List<ServerInfo>> GetServersAsync()
    {
        // An empty server list falls back to the built-in list as well.
        var remote = await TryGet<List<ServerInfo>>("api/servers");
        if (remote is not null && remote.Count > 0) return remote;

        // Ten built-in modes. The two Creative entries pass a player cap of 16, and all others use
        // Srv's default of 100.
        return new()
        {
            Srv("solo",        "Solo",             "Battle Royale", 1, "mode_solo"),
            Srv("duos",        "Duos",             "Battle Royale", 2, "mode_duos"),
            Srv("trios",       "Trios",            "Battle Royale", 3, "mode_trios"),
            Srv("squads",      "Squads",           "Battle Royale", 4, "mode_squads"),
            Srv("lg_solo",     "Lategame Solo",    "Late Game",     1, "mode_lategame"),
            Srv("lg_duos",     "Lategame Duos",    "Late Game",     2, "mode_lategameduo"),
            Srv("arena_solo",  "Solo Arena",       "Arena",         1, "mode_arena"),
            Srv("arena_duos",  "Duos Arena",       "Arena",         2, "mode_arenaduo"),
            Srv("zonewars",    "Zone Wars",        "Creative",      1, "mode_zonewars",  16),
            Srv("creative",    "Creative",         "Creative",      1, "mode_creative", 16),
        };
    }

    /// <summary>
    /// Maps the art name to "/Assets/{art}.jpg" and fills fixed season, region and idle status
    /// values, with zero players and queue.
    /// </summary>
    internal static ServerInfo Srv(string id, string mode, string category, int team, string art, int max = 100) => new()
    {
        Id = id, GameMode = mode, Category = category, TeamSize = team, MaxPlayers = max,
        Season = "Chapter 5 · Season 1", Region = "EU", ImageUrl = "/Assets/" + art + ".jpg",
        Status = "Waiting for players", Online = true, PlayersOnIsland = 0, QueueSize = 0,
    };

    // ---------------------------------------------------------------- shop

    public async Task<ShopCatalog> GetShopCatalogAsync()
    {
        // A catalog that loads but has no bundles and no daily items is treated like a failure and
        // replaced by the sample.
        var cat = await TryGet<ShopCatalog>("api/shop");
        if (cat is null || (cat.Bundles.Count == 0 && cat.Daily.Count == 0))
            cat = SampleCatalog();

        // Ownership comes from the locker.
        var owned = new HashSet<string>(Config.Current.OfflineOwned);
        foreach (var i in cat.Daily) i.IsOwned = owned.Contains(i.Id);
        foreach (var b in cat.Bundles)
        {
            foreach (var i in b.Items) i.IsOwned = owned.Contains(i.Id);
            // All() is true on an empty collection, so the Count check keeps an item-less bundle
            // from showing as owned.
            b.IsOwned = b.Items.Count > 0 && b.Items.All(i => i.IsOwned);
        }
        return cat;
    }

    /// <summary>Built-in catalog so the shop looks complete with no backend connected.</summary>
    private static ShopCatalog SampleCatalog()
    {
        // Built fresh on each call, so IsOwned flags from an earlier call never carry over. Items
        // such as leviathan and floss are the same object in Daily and in a bundle, so one flag
        // covers both places.
        var renegade    = Itm("renegade",    "Renegade Raider",          "Rare",      "Outfit",    1200, "Seasoned raider from the very first season.",        "shop_renegade",    "render_renegade");
        var aerial      = Itm("aerial",      "Aerial Assault Trooper",   "Rare",      "Outfit",    1200, "Ready for any drop, anywhere.",                       "shop_aerial",      "render_aerial");
        var blackknight = Itm("blackknight", "Black Knight",             "Legendary", "Outfit",    2000, "Darkness rises. Commander of the castle.",            "shop_blackknight", "render_blackknight");
        var skull       = Itm("skull",       "Skull Trooper",            "Epic",      "Outfit",    1500, "Who's ready to party?",                               "shop_skull",       "render_skull");
        var ghoul       = Itm("ghoul",       "Ghoul Trooper",            "Epic",      "Outfit",    1500, "Eternally stylish.",                                  "shop_ghoul",       "render_ghoul");
        var brite       = Itm("brite",       "Brite Bomber",             "Rare",      "Outfit",    1200, "Bring a little sunshine to the island.",              "shop_brite",       "render_brite");
        var rustlord    = Itm("rustlord",    "Rust Lord",                "Epic",      "Outfit",    1500, "Survivor of the wasteland.",                          "shop_rustlord",    "render_rustlord");
        var leviathan   = Itm("leviathan",   "Leviathan",                "Legendary", "Outfit",    2000, "Master of the deep.",                                 "shop_leviathan",   "render_leviathan", isNew: true);
        var sparkle     = Itm("sparkle",     "Sparkle Specialist",       "Epic",      "Outfit",    1500, "Shine on the dance floor.",                           "shop_sparkle",     "render_sparkle", isNew: true);
        // Emotes, pickaxes and the glider pass no render name, so their RenderUrl stays empty.
        var floss       = Itm("floss",       "Floss",                    "Rare",      "Emote",      500, "Hips don't lie.",                                      "shop_floss");
        var takethel    = Itm("takethel",    "Take the L",               "Rare",      "Emote",      500, "Make sure they know.",                                 "shop_takethel");
        var og          = Itm("orangejustice","Orange Justice",          "Rare",      "Emote",      500, "Justice for all.",                                     "shop_orangejustice");
        var bestmates   = Itm("bestmates",   "Best Mates",               "Rare",      "Emote",      500, "Bounce with your squad.",                              "shop_bestmates");
        var reaper      = Itm("reaper",      "Reaper",                   "Rare",      "Pickaxe",    800, "Harvest in style.",                                    "shop_reaper");
        var revenge     = Itm("raidersrevenge","Raider's Revenge",       "Epic",      "Pickaxe",   1200, "The legendary harvesting tool.",                       "shop_raidersrevenge");
        var mako        = Itm("mako",        "Mako",                     "Uncommon",  "Glider",     500, "Glide in with bite.",                                  "shop_mako");

        return new ShopCatalog
        {
            Bundles =
            {
                new ShopBundle
                {
                    // Bundle prices are fixed, not summed from items. This bundle is 2800, while
                    // its items are 1500 + 1500 + 800 = 3800.
                    Id = "bundle_halloween", Name = "Halloween Legends", Rarity = "Epic", Price = 2800,
                    Description = "The original spooky duo, plus the Reaper.",
                    Items = { skull, ghoul, reaper },
                    Renders = { "/Assets/render_ghoul.png", "/Assets/render_skull.png" },
                },
                new ShopBundle
                {
                    Id = "bundle_og", Name = "Season 1 OG Pack", Rarity = "Rare", Price = 2900,
                    Description = "Where it all began. Drop in like it's 2017.",
                    Items = { renegade, aerial, revenge, floss },
                    Renders = { "/Assets/render_renegade.png", "/Assets/render_aerial.png" },
                },
                new ShopBundle
                {
                    Id = "bundle_deepsea", Name = "Deep Sea Pack", Rarity = "Legendary", Price = 2800,
                    Description = "Rule the waves — and the wasteland.",
                    Items = { leviathan, rustlord, takethel },
                    Renders = { "/Assets/render_leviathan.png", "/Assets/render_rustlord.png" },
                },
                new ShopBundle
                {
                    Id = "bundle_disco", Name = "Disco Night Pack", Rarity = "Epic", Price = 2600,
                    Description = "Two outfits and two emotes for the dance floor.",
                    Items = { sparkle, brite, og, bestmates },
                    Renders = { "/Assets/render_sparkle.png", "/Assets/render_brite.png" },
                },
            },
            Daily = { blackknight, leviathan, sparkle, renegade, rustlord, floss, takethel, mako },
        };
    }

    /// <summary>Charges V-Bucks and unlocks the items. Returns the outcome with the new balance or a failure reason.</summary>
    public async Task<PurchaseResult> PurchaseAsync(string offerId, int price, IEnumerable<string> itemIds)
    {
        var cfg = Config.Current;

        // On the backend path only offerId is sent; price and itemIds stay local. The server
        // decides the charge and the returned balance, and the local offline balance is not
        // changed.
        if (HasBackend)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(new { offerId }), Encoding.UTF8, "application/json");
                Authorize();
                var res = await _http.PostAsync(Base + "/api/shop/purchase", content);
                // A declined purchase leaves Balance at 0 and adds nothing to the locker.
                if (!res.IsSuccessStatusCode)
                    return new PurchaseResult { Error = "The server declined the purchase." };
                // Items are added to the locker only after a success status. A body without a
                // balance reports 0.
                var bal = JsonSerializer.Deserialize<BalanceDto>(await res.Content.ReadAsStringAsync(), JsonOpts);
                AddToLocker(itemIds);
                return new PurchaseResult { Success = true, Balance = bal?.Balance ?? 0 };
            }
            catch { return new PurchaseResult { Error = "Couldn't reach the server." }; }
        }

        // Offline shortfall example: balance 800, price 1200 gives "You need 400 more V-Bucks."
        // The unchanged balance is returned with it.
        if (cfg.OfflineVBucks < price)
            return new PurchaseResult { Error = $"You need {price - cfg.OfflineVBucks:N0} more V-Bucks.", Balance = cfg.OfflineVBucks };

        // No separate save of the balance happens here; the cfg.Save() inside AddToLocker is the
        // only save on this path.
        cfg.OfflineVBucks -= price;
        AddToLocker(itemIds);
        return new PurchaseResult { Success = true, Balance = cfg.OfflineVBucks };
    }

    /// <summary>
    /// The cooldown runs 24 hours from the last claim, not to a calendar-day boundary.
    /// </summary>
    public static readonly TimeSpan DailyCooldown = TimeSpan.FromHours(24);

    /// <summary>When the next daily bonus unlocks locally, or null if it's available now.</summary>
    public static DateTime? NextDailyClaimUtc()
    {
        // With no recorded claim the bonus is available at once.
        var last = Config.Current.LastDailyClaimUtc;
        if (last is null) return null;
        var next = last.Value + DailyCooldown;
        // If the last claim was at 10:00 UTC, this returns 10:00 the next day until that moment,
        // then null. At exactly that instant it is already null because the test is strictly
        // greater.
        return next > DateTime.UtcNow ? next : null;
    }

    /// <summary>
    /// Default grant; a positive amount from the server replaces it.
    /// </summary>
    public const int DailyRewardAmount = 450;

    /// <summary>Claims the once-a-day V-Bucks reward. Returns the amount granted or 0.</summary>
    public async Task<int> ClaimDailyAsync()
    {
        // The cooldown is checked only against the local timestamp, even when a backend is
        // configured.
        if (NextDailyClaimUtc() is not null) return 0;        // still on cooldown

        int amount = DailyRewardAmount;
        if (HasBackend)
        {
            try
            {
                Authorize();
                var res = await _http.PostAsync(Base + "/api/daily/claim", null);
                // A refused or failed server claim returns 0 before the timestamp is written, so
                // it can be retried at once.
                if (!res.IsSuccessStatusCode) return 0;
                var dto = JsonSerializer.Deserialize<ClaimDto>(await res.Content.ReadAsStringAsync(), JsonOpts);
                // A zero, negative or missing amount in the response keeps the default. On this
                // path the local offline balance is not increased.
                if (dto?.Amount > 0) amount = dto.Amount;
            }
            catch { return 0; }
        }
        else
        {
            // Offline claims credit the local balance, which the Save below persists.
            Config.Current.OfflineVBucks += amount;
        }
        // Reached only on success, and it starts the next 24-hour cooldown.
        Config.Current.LastDailyClaimUtc = DateTime.UtcNow;
        Config.Current.Save();
        return amount;
    }

    public async Task<List<LibraryBuild>?> GetLibraryAsync()
    {
        // Unlike the other reads there is no demo fallback: null means unavailable, and an empty
        // list is returned as is.
        var list = await TryGet<List<LibraryBuild>>("api/library");
        if (list is not null)
        {
            foreach (var b in list)
            {
                b.ImageUrl = Abs(b.ImageUrl, "/Assets/hero_c5s1.png");
                // A non-null list implies a backend is configured, so relative download paths get
                // the base prefix, while blank ones become "".
                b.DownloadUrl = Abs(b.DownloadUrl, "");
            }
            return list;
        }
        return null;
    }

    // ---------------------------------------------------------------- admin

    public class AdminResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>Turns "uploads/abc.jpg" into "{base}/uploads/abc.jpg". Already-absolute URLs pass through.</summary>
    private string Abs(string? url, string fallback) =>
        string.IsNullOrWhiteSpace(url) ? fallback
        : (url.StartsWith("/Assets/", StringComparison.OrdinalIgnoreCase) || url.Contains("://")) ? url
        : HasBackend ? Base + "/" + url.TrimStart('/')
        : fallback;

    /// <summary>
    /// The token goes on this request's own headers, not on the shared client. A separate client
    /// with a 5-minute timeout is used so large multipart uploads are not cut off by the shared
    /// 6-second limit. Disposing the request also disposes the body passed in.
    /// </summary>
    private async Task<AdminResult> Send(HttpMethod method, string path, HttpContent? body = null)
    {
        if (!HasBackend) return new AdminResult { Error = "No server is configured." };
        try
        {
            using var req = new HttpRequestMessage(method, Base + "/" + path.TrimStart('/'));
            req.Content = body;
            if (!string.IsNullOrEmpty(Config.Current.SessionToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.Current.SessionToken);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };   // big uploads
            var res = await http.SendAsync(req);
            // Any 2xx status counts as success, and the response body is not read.
            if (res.IsSuccessStatusCode) return new AdminResult { Success = true };

            // Unmapped statuses report only the numeric code, for example 500 gives "The server
            // answered 500.".
            return new AdminResult
            {
                Error = res.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                        => "The server says you are not allowed to do this.",
                    System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed
                        => "The server doesn't support this yet (needs the management update on the server).",
                    _ => $"The server answered {(int)res.StatusCode}.",
                },
            };
        }
        catch (Exception e) { return new AdminResult { Error = "Couldn't reach the server: " + e.Message }; }
    }

    /// <summary>
    /// Each field becomes a string part, with null values sent as empty text. The image part is
    /// added only when the path is non-empty and the file exists, so a missing file sends the form
    /// without one.
    /// </summary>
    private static MultipartFormDataContent Form(Dictionary<string, string> fields, string? imageFile)
    {
        var form = new MultipartFormDataContent();
        foreach (var kv in fields) form.Add(new StringContent(kv.Value ?? ""), kv.Key);
        if (!string.IsNullOrEmpty(imageFile) && File.Exists(imageFile))
        {
            // The whole file is read into memory before sending.
            var bytes = new ByteArrayContent(File.ReadAllBytes(imageFile));
            var ext = Path.GetExtension(imageFile).ToLowerInvariant();
            bytes.Headers.ContentType = new MediaTypeHeaderValue(
                ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".webp" ? "image/webp" : "image/png");
            form.Add(bytes, "image", Path.GetFileName(imageFile));
        }
        return form;
    }

    public Task<AdminResult> AddLibraryBuildAsync(string name, string version, string downloadUrl, long sizeBytes, string? imageFile) =>
        Send(HttpMethod.Post, "api/admin/library",
             Form(new() { ["name"] = name, ["version"] = version, ["downloadUrl"] = downloadUrl, ["sizeBytes"] = sizeBytes.ToString() }, imageFile));

    /// <summary>
    /// The id is escaped so characters like "/" or spaces stay inside one path segment: "a b/c"
    /// becomes "a%20b%2Fc".
    /// </summary>
    public Task<AdminResult> DeleteLibraryBuildAsync(string id) => Send(HttpMethod.Delete, $"api/admin/library/{Uri.EscapeDataString(id)}");

    public Task<AdminResult> AddNewsAsync(string tag, string title, string body, string? imageFile) =>
        Send(HttpMethod.Post, "api/admin/news",
             Form(new() { ["tag"] = tag, ["title"] = title, ["body"] = body }, imageFile));

    public Task<AdminResult> DeleteNewsAsync(string id) => Send(HttpMethod.Delete, $"api/admin/news/{Uri.EscapeDataString(id)}");

    /// <summary>
    /// Sent with no request body.
    /// </summary>
    public Task<AdminResult> ResetLeaderboardAsync() => Send(HttpMethod.Post, "api/admin/leaderboard/reset");

    /// <summary>
    /// Skips ids already present, so repeated purchases add no duplicates, then saves once after
    /// all ids are processed.
    /// </summary>
    private static void AddToLocker(IEnumerable<string> ids)
    {
        var cfg = Config.Current;
        foreach (var id in ids) if (!cfg.OfflineOwned.Contains(id)) cfg.OfflineOwned.Add(id);
        cfg.Save();
    }

    /// <summary>
    /// A blank render name stays blank rather than becoming "/Assets/.png". The icon always maps to
    /// "/Assets/{icon}.png".
    /// </summary>
    internal static ShopItem Itm(string id, string name, string rarity, string type, int price, string desc, string icon, string render = "", bool isNew = false) => new()
    {
        Id = id, Name = name, Rarity = rarity, Type = type, Price = price, Description = desc,
        ImageUrl = "/Assets/" + icon + ".png",
        RenderUrl = render == "" ? "" : "/Assets/" + render + ".png",
        IsNew = isNew,
    };

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Balance is 0 on server-side failures but carries the unchanged offline balance when local
    /// funds fall short.
    /// </summary>
    public class PurchaseResult
    {
        public bool Success { get; set; }
        public int Balance { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Response shapes read with JsonOpts; a missing property leaves its int at 0.
    /// </summary>
    private class BalanceDto { public int Balance { get; set; } }
    private class ClaimDto { public int Amount { get; set; } }
    private class StatusDto { public int PlayersOnline { get; set; } }
}
