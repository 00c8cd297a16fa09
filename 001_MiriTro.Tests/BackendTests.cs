using System.Net;
using Microsoft.AspNetCore.Builder;
using System.Net.Sockets;
using MiriTro.Core;
using MiriTro.Services;
using SirenBackend;

namespace MiriTro.Tests;

/// <summary>The launcher's online jobs against the backend and auth stand-in on a free loopback port.</summary>
public class BackendTests : TestHome, IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _base = "";
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public async Task InitializeAsync()
    {
        _server = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _server.StartAsync();
        _base = _server.Urls.First();
        Config.Current.ApiBaseUrl = _base;
        Config.Current.AuthUrl = _base;
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        await _server.DisposeAsync();
    }

    /// <summary>Puts a stand-in xdg-open first on PATH, to play the browser.</summary>
    private void Browser(string script)
    {
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        var open = Path.Combine(bin, "xdg-open");
        File.WriteAllText(open, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
    }

    private async Task<AuthResult> SignInAsync()
    {
        Browser("curl -sL \"$1\" > /dev/null");
        return await new AuthService().SignInWithDiscordAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Discord_sign_in_saves_the_session()
    {
        var r = await SignInAsync();

        Assert.True(r.Success, r.Error);
        Assert.Equal("StubPlayer", r.Profile!.DisplayName);
        var cfg = Config.Current;
        Assert.Equal(("100000000000000001", "StubPlayer", "stubplayer"), (cfg.AccountId, cfg.DisplayName, cfg.DiscordTag));
        Assert.True(LaunchCoordinator.HasCredentials());
    }

    [Fact]
    public async Task Discord_sign_in_answers_cancelled_on_cancel()
    {
        Browser("true");
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        var r = await new AuthService().SignInWithDiscordAsync(cts.Token);

        Assert.Equal("CANCELLED", r.Error);
        Assert.False(LaunchCoordinator.HasCredentials());
    }

    [Fact]
    public async Task Purchase_charges_the_server_and_fills_the_locker_and_a_declined_one_does_not()
    {
        var api = new ApiService();
        Assert.True((await SignInAsync()).Success);

        var ok = await api.PurchaseAsync("stub_glider", 0, new[] { "stub_glider" });
        Assert.True(ok.Success);
        Assert.Equal(500, ok.Balance);
        Assert.Equal(500, (await api.GetProfileAsync()).VBucks);

        var declined = await api.PurchaseAsync("stub_outfit", 0, new[] { "stub_outfit" });
        Assert.Equal("The server declined the purchase.", declined.Error);
        Assert.Equal(new[] { "stub_glider" }, Config.Current.OfflineOwned);
        var shop = await api.GetShopCatalogAsync();
        Assert.True(shop.Daily.Single(i => i.Id == "stub_glider").IsOwned);
        Assert.False(shop.Daily.Single(i => i.Id == "stub_outfit").IsOwned);

        // Signed out to a local account: the old token must no longer be sent.
        Assert.True(new AuthService().SignInOffline("Wren").Success);
        Assert.Equal("The server declined the purchase.", (await api.PurchaseAsync("stub_glider", 0, new[] { "stub_glider" })).Error);
        Assert.Equal(500, (await api.GetProfileAsync()).VBucks);
    }

    [Fact]
    public async Task Daily_claim_goes_through_the_server_which_keeps_its_own_cooldown()
    {
        var api = new ApiService();
        Assert.True((await SignInAsync()).Success);

        Assert.Equal(450, await api.ClaimDailyAsync());
        Assert.Equal(1450, (await api.GetProfileAsync()).VBucks);
        Assert.Equal(0, Config.Current.OfflineVBucks);

        Config.Current.LastDailyClaimUtc = null;
        Assert.Equal(0, await api.ClaimDailyAsync());
        Assert.Null(Config.Current.LastDailyClaimUtc);
    }

    [Fact]
    public async Task Library_build_downloads_installs_and_is_then_marked_installed()
    {
        var api = new ApiService();
        var build = (await api.GetLibraryAsync())!.Single();
        Assert.Equal(_base + "/builds/stub-build.zip", build.DownloadUrl);

        Assert.Null(await BuildDownloads.DownloadAsync(build));

        Assert.True(build.IsInstalled);
        Assert.Equal(1, build.Progress);
        Assert.True(GameService.IsValidBuild(build.LocalPath));
        Assert.Equal("stub-build", Assert.Single(Config.Current.Builds).ServerId);
        Assert.Equal(build.LocalPath, LaunchCoordinator.ResolveBuildPath());
        var fresh = (await api.GetLibraryAsync())!;
        BuildDownloads.FillInstalled(fresh);
        Assert.True(fresh.Single().IsInstalled);
        Assert.Equal(build.LocalPath, fresh.Single().LocalPath);
    }

    [Fact]
    public async Task Broken_download_url_gives_an_error_text_and_registers_nothing()
    {
        var build = new LibraryBuild { Id = "gone", DownloadUrl = _base + "/builds/missing.zip" };

        var error = await BuildDownloads.DownloadAsync(build);

        Assert.StartsWith("The download failed", error);
        Assert.False(build.IsInstalled);
        Assert.Null(BuildDownloads.Active);
        Assert.Empty(Config.Current.Builds);
    }

    [Fact]
    public async Task Admin_news_post_shows_with_its_image_and_is_deleted_and_needs_a_token()
    {
        var api = new ApiService();
        var image = Path.Combine(Home, "pic.png");
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });

        var refused = await api.AddNewsAsync("Tag", "Title", "Body", image);
        Assert.Equal("The server says you are not allowed to do this.", refused.Error);

        Assert.True((await SignInAsync()).Success);
        Assert.True((await api.AddNewsAsync("Patch", "New patch", "Notes", image)).Success);
        var post = (await api.GetNewsAsync()).Single(n => n.Title == "New patch");
        Assert.StartsWith(_base + "/uploads/", post.ImagePath);
        using (var http = new HttpClient())
            Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(post.ImagePath));

        Assert.True((await api.DeleteNewsAsync(post.Id)).Success);
        Assert.DoesNotContain(await api.GetNewsAsync(), n => n.Title == "New patch");
    }

    [Fact]
    public async Task Ping_times_the_server_and_gives_null_for_a_closed_port()
    {
        Assert.NotNull(await ApiService.PingAsync(_base));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Assert.Null(await ApiService.PingAsync($"http://127.0.0.1:{port}"));
    }
}
