using System.IO;
using System.IO.Compression;
using System.Net.Http;
using MiriTro.Core;

namespace MiriTro.Services;

/// <summary>
/// Downloads and installs server builds, one at a time. Both Home and Library show the running
/// download through Active and Changed.
/// </summary>
public static class BuildDownloads
{
    /// <summary>Raised from the download's thread whenever Active, Progress or Status change.</summary>
    public static event Action? Changed;

    public static LibraryBuild? Active { get; private set; }

    public static string BuildsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SirenFN", "builds");

    /// <summary>
    /// Downloads the build's archive and unpacks it into <paramref name="folder"/> (by default a
    /// folder of its own under BuildsDir), then registers it. Returns an error text, or null.
    /// </summary>
    public static async Task<string?> DownloadAsync(LibraryBuild build, string? folder = null)
    {
        if (Active is not null) return "Another download is already running.";
        if (string.IsNullOrWhiteSpace(build.DownloadUrl)) return "This build has no download link.";
        folder ??= Path.Combine(BuildsDir, string.Concat(build.Id.Split(Path.GetInvalidFileNameChars())));

        Active = build;
        build.IsDownloading = true;
        Report(build, 0, "Downloading...");
        var archive = Path.GetTempFileName();
        try
        {
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (var res = await http.GetAsync(build.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                var total = res.Content.Headers.ContentLength ?? 0;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = File.Create(archive);
                var buf = new byte[81920];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Changed fires on whole-percent steps only, so the views aren't flooded.
                    var p = total > 0 ? 0.9 * got / total : 0;
                    if ((int)(p * 100) != (int)(build.Progress * 100)) Report(build, p, "Downloading...");
                }
            }

            Report(build, 0.9, "Installing...");
            await Task.Run(() =>
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(archive, folder);
            });
            if (!GameService.IsValidBuild(folder))
            {
                build.Status = "Download failed";
                return "The download doesn't hold the game client.";
            }

            var cfg = Config.Current;
            cfg.Builds.RemoveAll(b => string.Equals(b.Path, folder, StringComparison.OrdinalIgnoreCase));
            cfg.Builds.Add(new BuildEntry { Path = folder, Name = build.Name, Version = build.Version, ServerId = build.Id });
            if (!GameService.IsValidBuild(cfg.DefaultBuildPath)) cfg.DefaultBuildPath = folder;
            cfg.Save();

            build.LocalPath = folder;
            build.IsInstalled = true;
            Report(build, 1, "Installed");
            return null;
        }
        catch (Exception e)
        {
            build.Status = "Download failed";
            return "The download failed: " + e.Message;
        }
        finally
        {
            try { File.Delete(archive); } catch { }
            build.IsDownloading = false;
            Active = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Marks the server builds that are already installed on this PC.</summary>
    public static void FillInstalled(IEnumerable<LibraryBuild> builds)
    {
        foreach (var b in builds)
        {
            var local = Config.Current.Builds.FirstOrDefault(x => x.ServerId == b.Id && GameService.IsValidBuild(x.Path));
            b.IsInstalled = local is not null;
            b.LocalPath = local?.Path ?? "";
        }
    }

    private static void Report(LibraryBuild build, double progress, string status)
    {
        build.Progress = progress;
        build.Status = status;
        Changed?.Invoke();
    }
}
