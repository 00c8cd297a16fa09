using System.IO;
using System.Text.Json;

namespace MiriTro.Core;

/// <summary>One build folder registered on this PC; ServerId is empty for builds the server doesn't list.</summary>
public class BuildEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string ServerId { get; set; } = "";
}

/// <summary>
/// The launcher's settings and saved session: one JSON file in %AppData%\SirenFN, loaded once on
/// first use and written back by Save.
/// </summary>
public class Config
{
    public static string Dir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SirenFN");

    private static string FilePath => System.IO.Path.Combine(Dir, "config.json");

    private static Config? _current;
    public static Config Current => _current ??= Load();

    /// <summary>Blank means demo mode.</summary>
    public string ApiBaseUrl { get; set; } = "";
    public string AuthUrl { get; set; } = "";
    public string DonateUrl { get; set; } = "";
    public string DiscordInviteUrl { get; set; } = "";

    public string SessionToken { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DiscordTag { get; set; } = "";
    public string AvatarUrl { get; set; } = "";

    public int OfflineVBucks { get; set; }
    public List<string> OfflineOwned { get; set; } = new();
    public DateTime? LastDailyClaimUtc { get; set; }

    public List<BuildEntry> Builds { get; set; } = new();
    public string DefaultBuildPath { get; set; } = "";
    public bool SkipPatchCheck { get; set; }
    public bool CloseOnLaunch { get; set; }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    private static Config Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), Opts) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Opts));
    }
}
