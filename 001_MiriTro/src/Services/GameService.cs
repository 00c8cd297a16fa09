using System.Diagnostics;
using System.IO;
using MiriTro.Core;

namespace MiriTro.Services;

/// <summary>Starts the game client of a build folder and follows it until it exits.</summary>
public class GameService
{
    /// <summary>How long a started client counts as loading before it counts as running.</summary>
    private static readonly TimeSpan LoadTime = TimeSpan.FromSeconds(2);

    /// <summary>Raised once the game runs and "Close launcher when the game starts" is on.</summary>
    public event Action? CloseRequested;

    public static string ClientExe(string buildPath) => Path.Combine(buildPath,
        "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe");

    public static bool IsValidBuild(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(ClientExe(path));

    /// <summary>
    /// Starts the client with the signed-in account as its login. Returns once the game runs, or
    /// has already exited; Idle is reported when it exits.
    /// </summary>
    public async Task LaunchAsync(string path)
    {
        LaunchCoordinator.Report(LaunchState.Preparing);
        try
        {
            var cfg = Config.Current;
            var exe = ClientExe(path);
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            };
            foreach (var a in new[] { "-epicapp=Fortnite", "-epicenv=Prod", "-epicportal", "-AUTH_TYPE=epic",
                         "-AUTH_LOGIN=" + cfg.DisplayName, "-AUTH_PASSWORD=" + cfg.SessionToken })
                psi.ArgumentList.Add(a);
            if (cfg.SkipPatchCheck) psi.ArgumentList.Add("-skippatchcheck");

            LaunchCoordinator.Report(LaunchState.Launching);
            var game = Process.Start(psi)!;
            LaunchCoordinator.Report(LaunchState.Loading);

            var exit = game.WaitForExitAsync();
            _ = exit.ContinueWith(_ =>
            {
                game.Dispose();
                LaunchCoordinator.Report(LaunchState.Idle);
            });
            if (await Task.WhenAny(exit, Task.Delay(LoadTime)) == exit) return;

            LaunchCoordinator.Report(LaunchState.Running);
            if (cfg.CloseOnLaunch) CloseRequested?.Invoke();
        }
        catch
        {
            LaunchCoordinator.Report(LaunchState.Idle);
        }
    }
}
