using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MiriTro.Core;

namespace MiriTro.Services;

/// <summary>
/// Sign-in: Discord through the auth server in the browser, or a local account from a display
/// name when no auth server is set.
/// </summary>
public class AuthService
{
    /// <summary>How long the browser sign-in may take before it counts as timed out.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);

    public bool BackendConfigured => !string.IsNullOrWhiteSpace(Config.Current.AuthUrl);

    /// <summary>A local account on this PC; it has no session token, so it can't launch the game.</summary>
    public AuthResult SignInOffline(string name)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 0) return new AuthResult { Error = "NO_NAME" };

        var cfg = Config.Current;
        cfg.DisplayName = name;
        cfg.SessionToken = "";
        cfg.DiscordTag = "";
        if (string.IsNullOrEmpty(cfg.AccountId)) cfg.AccountId = Guid.NewGuid().ToString("N");
        cfg.Save();
        return new AuthResult { Success = true, Profile = SavedProfile() };
    }

    /// <summary>The profile of the account just saved to Config.</summary>
    private static UserProfile SavedProfile()
    {
        var cfg = Config.Current;
        return new UserProfile
        {
            Id = cfg.AccountId, DisplayName = cfg.DisplayName, DiscordTag = cfg.DiscordTag,
            AvatarUrl = cfg.AvatarUrl, VBucks = cfg.OfflineVBucks,
        };
    }

    /// <summary>
    /// Opens the auth server's Discord sign-in in the browser, which sends the result back to a
    /// loopback callback: token, id, name, tag and avatar, or error. Answers "CANCELLED",
    /// "TIMEOUT", "NO_IDENTITY" or the server's error.
    /// </summary>
    public async Task<AuthResult> SignInWithDiscordAsync(CancellationToken cancel)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
            var callback = $"http://127.0.0.1:{port}/callback";
            Process.Start(new ProcessStartInfo(Config.Current.AuthUrl.TrimEnd('/') +
                "/discord/login?redirect_uri=" + Uri.EscapeDataString(callback)) { UseShellExecute = true });

            var deadline = Task.Delay(SignInTimeout, cancel);
            while (true)
            {
                var next = listener.GetContextAsync();
                if (await Task.WhenAny(next, deadline) != next)
                    return new AuthResult { Error = cancel.IsCancellationRequested ? "CANCELLED" : "TIMEOUT" };

                var ctx = await next;
                // The browser may ask for other paths too, such as a favicon.
                if (ctx.Request.Url?.AbsolutePath != "/callback")
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    continue;
                }
                var q = ctx.Request.QueryString;
                var page = Encoding.UTF8.GetBytes("<html><body>You can close this tab and go back to SIREN.</body></html>");
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.Close(page, false);

                if (!string.IsNullOrEmpty(q["error"])) return new AuthResult { Error = q["error"]! };
                if (string.IsNullOrEmpty(q["id"]) || string.IsNullOrEmpty(q["token"])) return new AuthResult { Error = "NO_IDENTITY" };

                var cfg = Config.Current;
                cfg.SessionToken = q["token"]!;
                cfg.AccountId = q["id"]!;
                cfg.DisplayName = q["name"] ?? "";
                cfg.DiscordTag = q["tag"] ?? "";
                cfg.AvatarUrl = q["avatar"] ?? "";
                cfg.Save();
                return new AuthResult { Success = true, Profile = SavedProfile() };
            }
        }
        catch (Exception e)
        {
            return new AuthResult { Error = cancel.IsCancellationRequested ? "CANCELLED" : e.Message };
        }
    }
}
