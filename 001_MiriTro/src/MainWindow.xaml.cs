using System.Windows;
using System.Windows.Controls;
using MiriTro.Core;
using MiriTro.Views;

namespace MiriTro;

/// <summary>LoginView first; once signed in, the shell with its navigation.</summary>
public partial class MainWindow : Window
{
    private readonly AppState _state = AppState.Instance;
    private readonly Dictionary<string, (UserControl View, Action Activate)> _pages;

    public MainWindow()
    {
        InitializeComponent();

        var home = new HomeView();
        var shop = new ItemShopView();
        var boards = new LeaderboardsView();
        var library = new LibraryView();
        var servers = new ServersView();
        var settings = new SettingsView();
        var admin = new AdminView();
        _pages = new()
        {
            ["home"] = (home, home.Activate),
            ["shop"] = (shop, shop.Activate),
            ["leaderboards"] = (boards, boards.Activate),
            ["library"] = (library, library.Activate),
            ["servers"] = (servers, servers.Activate),
            ["settings"] = (settings, settings.Activate),
            ["admin"] = (admin, admin.Activate),
        };
        home.NavigateRequested = Navigate;
        settings.NavigateRequested = Navigate;
        settings.SignedOut = SignOut;
        admin.NewsChanged = home.ReloadNews;

        _state.ProfileChanged += () => Dispatcher.Invoke(ShowProfile);
        _state.Game.CloseRequested += () => Dispatcher.Invoke(Close);
        Updater.Status += s => Dispatcher.Invoke(() => UpdateStatus.Text = s);

        ShowLogin();
    }

    private void ShowLogin()
    {
        var login = new LoginView();
        login.LoggedIn += ShowShell;
        LoginHost.Content = login;
        LoginHost.Visibility = Visibility.Visible;
        Shell.Visibility = Visibility.Collapsed;
    }

    private void ShowShell()
    {
        LoginHost.Content = null;
        LoginHost.Visibility = Visibility.Collapsed;
        Shell.Visibility = Visibility.Visible;
        ShowProfile();
        Navigate("home");
    }

    private void ShowProfile()
    {
        ProfileName.Text = _state.Profile.DisplayName;
        ProfileVBucks.Text = _state.Profile.VBucks.ToString("N0") + " V-Bucks";
    }

    private void Navigate(string key)
    {
        var tab = Nav.Children.OfType<RadioButton>().First(r => (string)r.Tag == key);
        if (tab.IsChecked == true) Show(key);
        else tab.IsChecked = true;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string key }) Show(key);
    }

    private void Show(string key)
    {
        var (view, activate) = _pages[key];
        Page.Content = view;
        activate();
    }

    private void SignOut()
    {
        Config.Current.SessionToken = "";
        Config.Current.Save();
        ShowLogin();
    }
}
