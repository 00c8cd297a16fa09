using System.Windows.Controls;
using MiriTro.Core;

namespace MiriTro.Views;

/// <summary>The game servers and their modes, as the backend lists them.</summary>
public partial class ServersView : UserControl
{
    public ServersView() => InitializeComponent();

    public async void Activate() => ServerList.ItemsSource = await AppState.Instance.Api.GetServersAsync();
}
