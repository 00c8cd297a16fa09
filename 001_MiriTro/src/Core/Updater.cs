/*
 * Keeps the launcher and a folder of runtime files in step with a server. Start runs one check at
 * once, then one every two minutes while LaunchCoordinator is not busy. Each check fetches a
 * version document: a higher build with a hash hands off to the blocking overlay, and otherwise
 * the listed files are synced into FilesDir by SHA-256. The overlay's button later calls
 * RunSelfUpdateAsync, which reads the details stored by SelfUpdateAsync, downloads and verifies
 * the new exe, and leaves a command script to swap it in after this process exits.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MiriTro.Services;

namespace MiriTro.Core;

/// Auto updates. Files the launcher needs are re-downloaded whenever the hash differs. The launcher
/// itself, being the running exe, is replaced by a tiny batch after it exits and then relaunched.
public static class Updater
{
    /// <summary>
    /// Sent to the server as query parameter b. A self update starts only when the server's build
    /// is strictly greater than this.
    /// </summary>
    public const int Build = 34;

    public static string FilesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SirenFN", "files");

    public static bool IsUpdating { get; private set; }
    public static event Action<string>? Status;
    private static Timer? _timer;
    /// <summary>
    /// The single slot keeps version checks from overlapping.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static void Log(string line)
    {
        // Writes timestamped lines to the temp folder. Any write failure is swallowed so logging
        // never interrupts an update.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "SirenFN-update.log"),
            $"{DateTime.Now:HH:mm:ss} {line}\r\n"); }
        catch { }
    }

    public static void Start()
    {
        CheckAsync();
        // The first tick comes after two minutes and repeats every two. Ticks are skipped while a
        // launch is busy.
        _timer = new Timer(async _ =>
        {
            if (!LaunchCoordinator.Busy)
                await CheckAsync();
        }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
    }

    /// <summary>Returns true when a self update is being applied and the launcher should halt.</summary>
    public static async Task<bool> CheckAsync()
    {
        // WaitAsync(0) takes the slot only if it is free. Otherwise this call waits for the
        // running check to finish, frees the slot at once and answers from IsUpdating instead of
        // checking again.
        if (!await Gate.WaitAsync(0))
        {
            await Gate.WaitAsync();
            Gate.Release();
            return !IsUpdating;
        }
        try
        {
            var api = Config.Current.ApiBaseUrl.TrimEnd('/');
            Log($"build {Build}, checking {api}");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync($"{api}/siren/launcher/version?b={Build}");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing build reads as 0 and a missing hash as empty, so a reply lacking them
            // never starts a self update and falls through to the file sync.
            var remote = root.TryGetProperty("build", out var b) ? b.GetInt32() : 0;
            var sha = root.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "";
            Log($"server build {remote}");

            // Example: with Build 34, a server build of 35 plus a hash takes this branch and
            // returns false. A server build of 34, or 35 with no hash, goes on to the file sync.
            if (remote > Build && sha.Length > 0)
            {
                await SelfUpdateAsync(api, remote, sha);
                return false;
            }
            if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                await SyncFilesAsync(api, files);
            return true;
        }
        catch (Exception ex)
        {
            // Timeouts, HTTP errors, bad JSON and failed file downloads all end here and report
            // true, so the launcher carries on.
            Log("update check failed: " + ex.GetType().Name + ": " + ex.Message);
            IsUpdating = false;
            return true;
        }
        finally
        {
            // Runs in every outcome, including the early return after SelfUpdateAsync.
            Gate.Release();
        }
    }

    private static async Task SyncFilesAsync(string api, JsonElement files)
    {
        Directory.CreateDirectory(FilesDir);
        // Collects the accepted names case-insensitively, matching Windows file names, for the
        // cleanup pass below.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files.EnumerateArray())
        {
            var name = f.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var sha = f.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
            // Entries with no name or hash, or with a slash, backslash or "..", are skipped and
            // left out of wanted.
            if (name.Length == 0 || sha.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
                continue;
            wanted.Add(name);
            var local = Path.Combine(FilesDir, name);
            // A local file whose hash already matches is kept without downloading.
            if (File.Exists(local) && HashOf(local).Equals(sha, StringComparison.OrdinalIgnoreCase))
                continue;

            Status?.Invoke($"Updating {name}...");
            Log($"{name} changed, downloading");
            using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            var data = await dl.GetByteArrayAsync(api + "/siren/launcher/file/" + Uri.EscapeDataString(name));
            // The downloaded bytes are verified before anything touches disk. On a mismatch the
            // old copy stays, and since the name is already in wanted it survives the cleanup.
            if (!Convert.ToHexString(SHA256.HashData(data)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            {
                Log($"{name} hash mismatch, keeping old copy");
                continue;
            }
            // Writes to a ".new" sibling first and then moves it over the target, so the final
            // name receives only a complete download.
            var tmp = local + ".new";
            File.WriteAllBytes(tmp, data);
            // A failed delete is ignored, because the Move below overwrites the target anyway.
            try { if (File.Exists(local)) File.Delete(local); } catch { }
            File.Move(tmp, local, true);
            Log($"{name} updated ({data.Length} bytes)");
        }
        // drop dlls the server no longer knows about
        foreach (var f in Directory.GetFiles(FilesDir, "*.dll"))
            if (!wanted.Contains(Path.GetFileName(f)))
            {
                // Only .dll files are scanned, so other files in the folder stay. A delete that
                // fails, such as on a file in use, is ignored.
                try { File.Delete(f); Log($"removed {Path.GetFileName(f)}"); } catch { }
            }
        // An empty status tells listeners that no file update is in progress.
        Status?.Invoke("");
    }

    /// <summary>Path to a file the launcher expects in its runtime folder, or null if it is not there yet.</summary>
    public static string? SyncedFile(string name)
    {
        // Returns the path only if the file exists at the moment of the call.
        var p = Path.Combine(FilesDir, name);
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Streams the file through SHA-256. ToHexString yields uppercase hex, which is why the
    /// comparisons ignore case.
    /// </summary>
    private static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// Hard halt: covers the window in a blocking overlay (nothing clickable at all, on any page) with a single
    /// Update Now button and a real progress bar, then replaces the exe and relaunches.
    private static Task SelfUpdateAsync(string api, int remote, string sha)
    {
        // Stores the server details for RunSelfUpdateAsync. They are refreshed on every qualifying
        // check, even after the overlay is up, so a retry uses the latest values.
        IsUpdating = true;
        _pendApi = api;
        _pendSha = sha;
        _pendBuild = remote;
        // The overlay is added at most once per process, since nothing here resets this flag.
        if (_overlayShown) return Task.CompletedTask;
        _overlayShown = true;
        // Checks can run on a timer thread, so the UI work is queued to the dispatcher.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowOverlay(remote)));
        return Task.CompletedTask;
    }

    private static int _pendBuild;
    private static void ShowOverlay(int remote)
    {
        var win = Application.Current.MainWindow;
        if (win?.Content is not Grid root || !win.IsLoaded)
        {
            // Until the main window is loaded with a Grid as its content, this requeues itself at
            // ApplicationIdle priority and tries again.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => ShowOverlay(remote)));
            return;
        }
        // Every child except the title bar is disabled, so the title bar stays usable while the
        // page does not.
        foreach (UIElement child in root.Children)
            if (child is not Wpf.Ui.Controls.TitleBar)
                child.IsEnabled = false; // everything underneath goes non-interactive
        root.Children.Add(new UpdateOverlay(remote));
        // A minimised window is restored and activated so the overlay is seen at once.
        if (win.WindowState == WindowState.Minimized)
            win.WindowState = WindowState.Normal;
        win.Activate();
    }

    private static bool _overlayShown;

    public static async Task RunSelfUpdateAsync(Action<double, string> progress)
    {
        var self = Environment.ProcessPath;
        // Without a known path to the running exe, this returns without changes, and the overlay
        // then shows its failed state.
        if (string.IsNullOrEmpty(self)) return;
        // Reads the values that SelfUpdateAsync stored for this update.
        var api = _pendApi;
        var sha = _pendSha;
        var remote = _pendBuild;

        // download with a real progress bar
        byte[]? data;
        try
        {
            using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var resp = await dl.GetAsync(api + "/siren/launcher/download", HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // If the server sends no length, total is 0. The MemoryStream then starts unsized,
            // progress stays at 0 and the total shows as 0.0 MB.
            var total = resp.Content.Headers.ContentLength ?? 0;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var ms = new MemoryStream(total > 0 ? (int)total : 0);
            var buf = new byte[81920];
            long got = 0;
            int n;
            // Example: reading in 81920-byte chunks, after 5,242,880 of 20,971,520 bytes the
            // callback gets 0.25 and "Downloading... 5.0 / 20.0 MB".
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                ms.Write(buf, 0, n);
                got += n;
                progress(total > 0 ? (double)got / total : 0,
                    $"Downloading... {got / 1048576.0:0.0} / {(total > 0 ? total / 1048576.0 : 0):0.0} MB");
            }
            data = ms.ToArray();
        }
        catch (Exception ex)
        {
            // Any download error leaves the current exe untouched and hands control back to the
            // overlay.
            Log("download failed: " + ex.Message);
            return;
        }

        progress(1, "Verifying...");
        // Checks against the hash from the version document that started this update.
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(sha, StringComparison.OrdinalIgnoreCase))
        {
            Log("hash mismatch");
            return;
        }
        progress(1, "Installing, restarting launcher...");
        Log($"downloaded {data.Length} bytes, swapping");

        var temp = Path.GetTempPath();
        // The new exe waits in the temp folder, named with the server build.
        var newExe = Path.Combine(temp, $"SirenFN-update-{remote}.exe");
        File.WriteAllBytes(newExe, data);

        // never swap the exe while the game is launching
        while (LaunchCoordinator.Busy)
            await Task.Delay(1000);

        // The process id is written into the script so it can tell when this process has exited.
        var me = Environment.ProcessId;
        var bat = Path.Combine(temp, "SirenFN-update.cmd");
        // The script polls tasklist once a second until this PID is gone, then retries the copy
        // every second until it succeeds. It then starts the new exe, deletes the downloaded copy
        // and deletes itself through %~f0.
        File.WriteAllText(bat,
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /FI \"PID eq {me}\" | find \"{me}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            ":copy\r\n" +
            $"copy /y \"{newExe}\" \"{self}\" >nul || (timeout /t 1 /nobreak >nul & goto copy)\r\n" +
            $"start \"\" \"{self}\"\r\n" +
            $"del \"{newExe}\"\r\n" +
            "del \"%~f0\"\r\n");
        // A hidden cmd runs the script, which keeps running after this process ends.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        // Shutting down on the UI thread ends the process, which lets the script's wait loop move
        // on to the copy.
        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
    }

    /// <summary>
    /// Empty until SelfUpdateAsync sets them from a check.
    /// </summary>
    private static string _pendApi = "", _pendSha = "";
}
