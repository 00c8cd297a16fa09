using MiriTro.Core;

namespace MiriTro.Services;

/// <summary>
/// The one place that knows whether a launch is under way. GameService reports each state here,
/// and the views listen to StateChanged.
/// </summary>
public static class LaunchCoordinator
{
    public static event Action<LaunchState>? StateChanged;

    /// <summary>True from Preparing until the game has exited.</summary>
    public static bool Busy { get; private set; }

    internal static void Report(LaunchState state)
    {
        Busy = state != LaunchState.Idle;
        StateChanged?.Invoke(state);
    }

    /// <summary>The default build when it is valid, else the first valid registered one, else null.</summary>
    public static string? ResolveBuildPath()
    {
        var cfg = Config.Current;
        if (GameService.IsValidBuild(cfg.DefaultBuildPath)) return cfg.DefaultBuildPath;
        return cfg.Builds.FirstOrDefault(b => GameService.IsValidBuild(b.Path))?.Path;
    }

    /// <summary>Signed in through the auth server: only that gives a session token.</summary>
    public static bool HasCredentials() => !string.IsNullOrEmpty(Config.Current.SessionToken);

    public static async Task<LaunchIssue> TryLaunchAsync()
    {
        if (Busy) return LaunchIssue.Busy;
        var path = ResolveBuildPath();
        if (path is null) return LaunchIssue.NoBuild;
        if (!HasCredentials()) return LaunchIssue.NoCredentials;
        await AppState.Instance.Game.LaunchAsync(path);
        return LaunchIssue.None;
    }
}
