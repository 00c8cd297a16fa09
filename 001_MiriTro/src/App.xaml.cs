using System.Windows;
using MiriTro.Core;

namespace MiriTro;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SmoothScroll.Register();
        Updater.Start();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
