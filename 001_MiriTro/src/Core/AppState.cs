using MiriTro.Services;

namespace MiriTro.Core;

/// <summary>The services and the signed-in profile, shared by every view.</summary>
public class AppState
{
    public static AppState Instance { get; } = new();

    public ApiService Api { get; } = new();
    public AuthService Auth { get; } = new();
    public GameService Game { get; } = new();
    public UserProfile Profile { get; set; } = new();

    public event Action? ProfileChanged;
    public void RaiseProfileChanged() => ProfileChanged?.Invoke();
}
