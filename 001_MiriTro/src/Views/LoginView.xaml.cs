/*
 * Runs the sign-in screen: Discord sign-in through the auth service when a backend is configured,
 * or sign-in by display name otherwise. Both paths store the returned profile in the shared
 * AppState, raise its profile-changed notification and then fire LoggedIn so the host can move on.
 * Only one Discord attempt is tracked at a time through _signIn, so a repeated click cancels the
 * previous attempt and the Cancel button cancels the current one.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views;

// The first screen. Sign in with Discord, or with a display name when no
// auth server is set.
public partial class LoginView : UserControl
{
    public event Action? LoggedIn;

    private readonly AppState _state = AppState.Instance;
    /// <summary>
    /// Token source of the Discord attempt in progress; null when none is running.
    /// </summary>
    private CancellationTokenSource? _signIn;

    public LoginView()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        BuildText.Text = version is null ? "" : $"v{version.Major}.{version.Minor}.{version.Build}";

        // Without an auth server, skip straight to the manual name box.
        if (!_state.Auth.BackendConfigured)
            OfflinePanel.Visibility = Visibility.Visible;
    }

    private async void Discord_Click(object sender, RoutedEventArgs e)
    {
        if (!_state.Auth.BackendConfigured)
        {
            OfflinePanel.Visibility = Visibility.Visible;
            StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
            StatusText.Text = "No auth server set yet. Add one in Settings, or continue with a display name below.";
            return;
        }

        // Cancelling the earlier attempt ends its await; its handler then finds _signIn no longer
        // points to its own source and leaves the screen alone.
        _signIn?.Cancel();
        var cts = new CancellationTokenSource();
        _signIn = cts;

        StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
        StatusText.Text = "Waiting for Discord in your browser...\nClosed the tab? Click the button again, or cancel.";
        CancelBtn.Visibility = Visibility.Visible;

        var result = await _state.Auth.SignInWithDiscordAsync(cts.Token);

        // If a newer attempt replaced us, its handler owns the screen now.
        if (!ReferenceEquals(_signIn, cts)) return;
        // Only the attempt that is still current clears the field and disposes its source, so
        // Cancel_Click afterwards sees null.
        _signIn = null;
        cts.Dispose();
        CancelBtn.Visibility = Visibility.Collapsed;

        if (result.Success && result.Profile is not null)
        {
            _state.Profile = result.Profile;
            _state.RaiseProfileChanged();
            LoggedIn?.Invoke();
        }
        else if (result.Error == "CANCELLED")
        {
            // A cancelled attempt is not an error, so the status just clears.
            StatusText.Text = "";
        }
        else
        {
            StatusText.Foreground = System.Windows.Media.Brushes.Salmon;
            StatusText.Text = result.Error switch
            {
                "TIMEOUT" => "Authorization timed out. Please try again.",
                "NO_IDENTITY" => "Discord did not return an account. Try again.",
                _ => "Sign-in failed. Please try again.",
            };
        }
    }

    /// <summary>
    /// Does nothing when no attempt is running.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _signIn?.Cancel();

    private void Offline_Click(object sender, RoutedEventArgs e)
    {
        // When the offline sign-in fails, the screen stays as it is and no message is shown.
        var result = _state.Auth.SignInOffline(NameInput.Text);
        if (result.Success && result.Profile is not null)
        {
            _state.Profile = result.Profile;
            _state.RaiseProfileChanged();
            LoggedIn?.Invoke();
        }
    }
}
