// Stand-in for the SIREN backend and its auth server, which can't be had here. One plain server on
// 127.0.0.1 that keeps its state in memory and answers every path the launcher requests (ApiService,
// Updater, BuildDownloads, AuthService). Start it with
//   dotnet run --project stubs/SirenBackend -- --urls http://127.0.0.1:5055 [--launcher <folder>]
// where <folder> holds the launcher files the updater serves (SirenFN.exe, other files, and build.txt
// with the build number).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SirenBackend;

public static class StubServer
{
    /// <summary>The one test account that the Discord sign-in signs in.</summary>
    private const string AccountId = "100000000000000001", AccountName = "StubPlayer", AccountTag = "stubplayer";

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5055");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var launcherDir = app.Configuration["launcher"];

        var gate = new object();
        var tokens = new HashSet<string>();
        var balance = 1000;
        DateTime? lastClaim = null;
        var uploads = new Dictionary<string, (byte[] Data, string Type)>();
        var news = new List<News> { new("welcome", "Stand-in", "Welcome to the stand-in backend", "It keeps its state in memory.", "Today", "") };
        var library = new List<Build> { new("stub-build", "Stand-in build", "1.0", "", "builds/stub-build.zip", 0) };
        var board = new List<Player> { new("Nova", 42, 3, 120), new("drift_42", 17, 1, 80), new(AccountName, 5, 0, 10), new("Vex", 30, 2, 60) };
        var daily = new List<Item>
        {
            new("stub_glider", "Stand-in Glider", "Rare", "Glider", 500, "Glide in.", "/Assets/shop_mako.png", ""),
            new("stub_outfit", "Stand-in Outfit", "Legendary", "Outfit", 2000, "Too dear.", "/Assets/shop_blackknight.png", "/Assets/render_blackknight.png"),
        };
        var bundles = new List<Bundle>
        {
            new("bundle_stub", "Stand-in Pack", "Epic", 1500, "Two emotes.", new()
            {
                new("stub_emote1", "Stand-in Emote", "Rare", "Emote", 800, "", "/Assets/shop_floss.png", ""),
                new("stub_emote2", "Stand-in Dance", "Rare", "Emote", 800, "", "/Assets/shop_takethel.png", ""),
            }, new()),
        };
        var buildZip = StandInBuild();

        bool Authorized(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            lock (gate) return auth.StartsWith("Bearer ") && tokens.Contains(auth["Bearer ".Length..]);
        }
        async Task<string> Upload(IFormFileCollection files)
        {
            var image = files["image"];
            if (image is null) return "";
            using var ms = new MemoryStream();
            await image.CopyToAsync(ms);
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(image.FileName);
            lock (gate) uploads[name] = (ms.ToArray(), image.ContentType);
            return "uploads/" + name;
        }

        // ---- auth server: Discord sign-in
        app.MapGet("/discord/login", (string redirect_uri) =>
        {
            if (!redirect_uri.StartsWith("http://127.0.0.1:")) return Results.BadRequest("The callback must be on this machine.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (gate) tokens.Add(token);
            return Results.Redirect($"{redirect_uri}?token={token}&id={AccountId}&name={AccountName}&tag={AccountTag}&avatar=");
        });

        // ---- backend
        app.MapGet("/api/status", () => { lock (gate) return Results.Json(new { playersOnline = tokens.Count }); });
        app.MapGet("/api/profile", () =>
        {
            lock (gate)
            {
                var me = board.First(p => p.DisplayName == AccountName);
                return Results.Json(new
                {
                    id = AccountId, displayName = AccountName, discordTag = AccountTag, avatarUrl = "", vBucks = balance,
                    eliminations = me.Kills, victoryRoyales = me.Wins, arenaHype = me.Hype,
                });
            }
        });
        app.MapGet("/api/news", () => { lock (gate) return Results.Json(news.ToList()); });
        app.MapGet("/api/leaderboard", (string? sort) =>
        {
            Func<Player, int> key = sort == "wins" ? p => p.Wins : sort == "hype" ? p => p.Hype : p => p.Kills;
            lock (gate)
                return Results.Json(board.OrderByDescending(key).Select((p, i) => new
                {
                    rank = i + 1, displayName = p.DisplayName, kills = p.Kills, wins = p.Wins, hype = p.Hype,
                    isCurrentUser = p.DisplayName == AccountName,
                }));
        });
        app.MapGet("/api/servers", () => Results.Json(new[]
        {
            new { id = "solo", gameMode = "Solo", category = "Battle Royale", teamSize = 1, maxPlayers = 100, season = "Stand-in", region = "Local", imageUrl = "/Assets/mode_solo.jpg", status = "Waiting for players", online = true, playersOnIsland = 0, queueSize = 0 },
        }));
        app.MapGet("/api/shop", () => Results.Json(new { bundles, daily }));
        app.MapPost("/api/shop/purchase", (Purchase p, HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var price = bundles.FirstOrDefault(b => b.Id == p.OfferId)?.Price ?? daily.FirstOrDefault(i => i.Id == p.OfferId)?.Price;
            if (price is null) return Results.NotFound();
            lock (gate)
            {
                if (balance < price) return Results.StatusCode(402);
                balance -= price.Value;
                return Results.Json(new { balance });
            }
        });
        app.MapPost("/api/daily/claim", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            lock (gate)
            {
                if (lastClaim > DateTime.UtcNow.AddHours(-24)) return Results.StatusCode(429);
                lastClaim = DateTime.UtcNow;
                balance += 450;
                return Results.Json(new { amount = 450 });
            }
        });
        app.MapGet("/api/library", () => { lock (gate) return Results.Json(library.ToList()); });
        app.MapGet("/builds/stub-build.zip", () => Results.File(buildZip, "application/zip"));
        app.MapGet("/uploads/{name}", (string name) =>
        {
            lock (gate) return uploads.TryGetValue(name, out var f) ? Results.File(f.Data, f.Type) : Results.NotFound();
        });

        // ---- admin, for signed-in accounts only
        app.MapPost("/api/admin/news", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var form = await req.ReadFormAsync();
            var image = await Upload(form.Files);
            lock (gate) news.Insert(0, new(Guid.NewGuid().ToString("N"), form["tag"].ToString(), form["title"].ToString(), form["body"].ToString(), DateTime.UtcNow.ToString("d MMM yyyy"), image));
            return Results.Ok();
        });
        app.MapDelete("/api/admin/news/{id}", (string id, HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            lock (gate) return news.RemoveAll(n => n.Id == id) > 0 ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/admin/library", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var form = await req.ReadFormAsync();
            var image = await Upload(form.Files);
            long.TryParse(form["sizeBytes"], out var size);
            lock (gate) library.Add(new(Guid.NewGuid().ToString("N"), form["name"].ToString(), form["version"].ToString(), image, form["downloadUrl"].ToString(), size));
            return Results.Ok();
        });
        app.MapDelete("/api/admin/library/{id}", (string id, HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            lock (gate) return library.RemoveAll(b => b.Id == id) > 0 ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/admin/leaderboard/reset", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            lock (gate) foreach (var p in board) p.Kills = p.Wins = p.Hype = 0;
            return Results.Ok();
        });

        // ---- launcher updates, from the folder named by --launcher
        string? LauncherFile(string name) =>
            launcherDir is null || name.Contains('/') || name.Contains('\\') || name.Contains("..") ? null
            : File.Exists(Path.Combine(launcherDir, name)) ? Path.Combine(launcherDir, name) : null;
        static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        app.MapGet("/siren/launcher/version", () =>
        {
            var exe = LauncherFile("SirenFN.exe");
            var build = LauncherFile("build.txt") is { } b && int.TryParse(File.ReadAllText(b).Trim(), out var n) ? n : 0;
            var files = launcherDir is null ? Array.Empty<object>() : Directory.GetFiles(launcherDir)
                .Where(f => Path.GetFileName(f) is not ("SirenFN.exe" or "build.txt"))
                .Select(f => (object)new { name = Path.GetFileName(f), sha256 = Sha(f) }).ToArray();
            return Results.Json(new { build, sha256 = exe is null ? "" : Sha(exe), files });
        });
        app.MapGet("/siren/launcher/file/{name}", (string name) =>
            LauncherFile(name) is { } f ? Results.File(File.ReadAllBytes(f), "application/octet-stream") : Results.NotFound());
        app.MapGet("/siren/launcher/download", () =>
            LauncherFile("SirenFN.exe") is { } f ? Results.File(File.ReadAllBytes(f), "application/octet-stream") : Results.NotFound());

        return app;
    }

    /// <summary>A build archive whose game client is a small script that stays up a while.</summary>
    private static byte[] StandInBuild()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var entry = zip.CreateEntry("FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe");
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var w = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            w.Write("#!/bin/sh\nsleep 30\n");
        }
        return ms.ToArray();
    }

    private record News(string Id, string Tag, string Title, string Body, string Date, string ImagePath);
    private record Build(string Id, string Name, string Version, string ImageUrl, string DownloadUrl, long SizeBytes);
    private record Item(string Id, string Name, string Rarity, string Type, int Price, string Description, string ImageUrl, string RenderUrl);
    private record Bundle(string Id, string Name, string Rarity, int Price, string Description, List<Item> Items, List<string> Renders);
    private record Purchase(string OfferId);
    private class Player(string name, int kills, int wins, int hype)
    {
        public string DisplayName { get; } = name;
        public int Kills { get; set; } = kills;
        public int Wins { get; set; } = wins;
        public int Hype { get; set; } = hype;
    }
}
