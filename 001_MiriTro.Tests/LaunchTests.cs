using System.Collections.Concurrent;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Tests;

public class LaunchTests : TestHome
{
    [Fact]
    public void Offline_sign_in_saves_a_local_account_and_a_blank_name_fails()
    {
        var auth = new AuthService();
        Assert.False(auth.SignInOffline("   ").Success);

        var r = auth.SignInOffline(" Wren ");

        Assert.True(r.Success);
        Assert.Equal("Wren", r.Profile!.DisplayName);
        Assert.Equal("Wren", Config.Current.DisplayName);
        Assert.False(string.IsNullOrEmpty(r.Profile.Id));
        Assert.False(LaunchCoordinator.HasCredentials());
    }

    [Fact]
    public async Task Launch_needs_a_build_then_a_session_token()
    {
        Assert.Equal(LaunchIssue.NoBuild, await LaunchCoordinator.TryLaunchAsync());

        Config.Current.Builds.Add(new BuildEntry { Path = MakeBuild("b1") });
        Assert.Equal(LaunchIssue.NoCredentials, await LaunchCoordinator.TryLaunchAsync());
    }

    [Fact]
    public void ResolveBuildPath_prefers_a_valid_default_and_skips_invalid_entries()
    {
        var first = MakeBuild("first");
        var second = MakeBuild("second");
        var cfg = Config.Current;
        cfg.Builds.Add(new BuildEntry { Path = Path.Combine(Home, "gone") });
        cfg.Builds.Add(new BuildEntry { Path = first });
        cfg.Builds.Add(new BuildEntry { Path = second });

        cfg.DefaultBuildPath = Path.Combine(Home, "also-gone");
        Assert.Equal(first, LaunchCoordinator.ResolveBuildPath());
        cfg.DefaultBuildPath = second;
        Assert.Equal(second, LaunchCoordinator.ResolveBuildPath());
    }

    [Fact]
    public async Task Launch_starts_the_client_with_the_login_and_reports_each_state()
    {
        var build = MakeBuild("b1", seconds: 3);
        var cfg = Config.Current;
        cfg.Builds.Add(new BuildEntry { Path = build });
        cfg.DisplayName = "Wren";
        cfg.SessionToken = "tok-123";
        cfg.SkipPatchCheck = true;
        cfg.CloseOnLaunch = true;
        var states = new ConcurrentQueue<LaunchState>();
        var idle = new TaskCompletionSource();
        void OnState(LaunchState s) { states.Enqueue(s); if (s == LaunchState.Idle) idle.TrySetResult(); }
        var closeRequests = 0;
        AppState.Instance.Game.CloseRequested += () => closeRequests++;
        LaunchCoordinator.StateChanged += OnState;
        try
        {
            Assert.Equal(LaunchIssue.None, await LaunchCoordinator.TryLaunchAsync());
            Assert.True(LaunchCoordinator.Busy);
            Assert.Equal(LaunchIssue.Busy, await LaunchCoordinator.TryLaunchAsync());
            Assert.Equal(1, closeRequests);

            await idle.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally { LaunchCoordinator.StateChanged -= OnState; }

        Assert.Equal(new[] { LaunchState.Preparing, LaunchState.Launching, LaunchState.Loading, LaunchState.Running, LaunchState.Idle }, states);
        Assert.False(LaunchCoordinator.Busy);
        var args = File.ReadAllText(Path.Combine(build, "args.txt"));
        Assert.Contains("-AUTH_LOGIN=Wren -AUTH_PASSWORD=tok-123", args);
        Assert.Contains("-skippatchcheck", args);
    }
}
