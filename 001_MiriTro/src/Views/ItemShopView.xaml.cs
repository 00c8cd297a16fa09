/*
 * Shows the shop catalog of bundles and daily items from the shared API, the current balance, and
 * a countdown to the next UTC midnight. Clicking a tile fills a modal and stores that offer's id,
 * price and item ids in fields, and the buy button later sends exactly those values to the
 * purchase call. A successful purchase copies the returned balance into the shared profile, raises
 * its change event, marks the offer owned and reloads the catalog. A failed one shows the error
 * and re-enables buying.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MiriTro.Core;
using MiriTro.Services;

namespace MiriTro.Views;

public partial class ItemShopView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    /// <summary>
    /// Ticks once a second while the view is loaded, so the countdown stays current.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// These hold the offer opened last: OpenModal writes them and Buy_Click reads them, so they
    /// stay empty until a modal has opened.
    /// </summary>
    private string _offerId = "";
    private int _offerPrice;
    private List<string> _offerItemIds = new();

    public ItemShopView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => UpdateTimer();
        Loaded += (_, _) => { UpdateTimer(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Timer and balance update at once, before the catalog request finishes.
    /// </summary>
    public async void Activate()
    {
        UpdateTimer();
        UpdateBalance();
        await Reload();
    }

    private async Task Reload()
    {
        var catalog = await _state.Api.GetShopCatalogAsync();
        BundleList.ItemsSource = catalog.Bundles;
        ShopGrid.ItemsSource = catalog.Daily;
    }

    private void UpdateBalance() =>
        BalanceText.Text = _state.Profile.VBucks.ToString("N0");

    private void UpdateTimer()
    {
        // Time left until the next UTC midnight, always under one day, so hours never overflow; at
        // 22:30:15 UTC it shows 01:29:45.
        var now = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
        ResetTimer.Text = $"{now.Hours:00}:{now.Minutes:00}:{now.Seconds:00}";
    }

    // ── Open offer ──
    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements not bound to a ShopItem are ignored.
        if (sender is not FrameworkElement fe || fe.DataContext is not ShopItem item) return;
        // A single item has no contents list and an old price of 0, so no struck-out price shows;
        // its own id is both the offer id and the only item id.
        OpenModal(item.Name, item.Rarity, item.Type, item.Description, item.PreviewImage,
            null, item.Price, 0, item.IsOwned, item.Id, new List<string> { item.Id });
    }

    private void Bundle_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ShopBundle bundle) return;
        // For a bundle, the item ids sent on purchase are gathered from its contents.
        OpenModal(bundle.Name, bundle.Rarity, $"Bundle · {bundle.ItemCountText}", bundle.Description,
            bundle.MainRender, bundle.Items, bundle.Price, bundle.OriginalPrice, bundle.IsOwned,
            bundle.Id, bundle.Items.Select(i => i.Id).ToList());
    }

    private void OpenModal(string name, string rarity, string type, string desc, string image,
        List<ShopItem>? contents, int price, int oldPrice, bool owned, string offerId, List<string> itemIds)
    {
        _offerId = offerId;
        _offerPrice = price;
        _offerItemIds = itemIds;

        ModalName.Text = name;
        ModalType.Text = type;
        ModalDesc.Text = desc;
        ModalRarity.Text = rarity.ToUpperInvariant();
        // The second colour of the rarity pair becomes the tag background at alpha 0xCC, about 80%
        // opaque.
        var c = RarityToBrushConverter.Colors(rarity).Item2;
        ModalRarityTag.Background = new SolidColorBrush(Color.FromArgb(0xCC, c.R, c.G, c.B));
        ModalArt.Background = (Brush)new RarityToBrushConverter().Convert(rarity, typeof(Brush), null!, null!);

        ModalImage.Source = Load(image);
        // Images whose path contains "render_" get a fixed 560 height and negative side margins so
        // they spread wider; others keep automatic height with inset margins.
        bool tall = image.Contains("render_");
        ModalImage.Height = tall ? 560 : double.NaN;
        ModalImage.Margin = tall ? new Thickness(-40, 6, -40, 0) : new Thickness(26, 60, 26, 0);

        ModalItems.ItemsSource = contents;
        // The contents list is hidden when there is nothing to show, as for single items.
        ModalItems.Visibility = contents == null ? Visibility.Collapsed : Visibility.Visible;

        ModalPrice.Text = price.ToString("N0");
        // The old price shows only when it exceeds the price, so 2000 over 1500 shows 2000, while
        // 0 or an equal value leaves it blank.
        ModalOldPrice.Text = oldPrice > price ? oldPrice.ToString("N0") : "";
        // Clears a status message left over from an earlier purchase attempt.
        ModalStatus.Visibility = Visibility.Collapsed;
        SetBuyState(owned);

        Modal.Visibility = Visibility.Visible;
        // Each open restarts the fade from 0 and the scale from 94%.
        DoubleAnimation fade = new(0, 1, TimeSpan.FromMilliseconds(180));
        Modal.BeginAnimation(OpacityProperty, fade);
        DoubleAnimation scale = new(0.94, 1, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ModalScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        ModalScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
    }

    private void SetBuyState(bool owned)
    {
        BuyBtn.IsEnabled = !owned;
        BuyBtn.Content = owned ? "Owned" : "Purchase";
    }

    private void CloseModal()
    {
        DoubleAnimation fade = new(1, 0, TimeSpan.FromMilliseconds(150));
        // Collapsing waits for the fade to finish, so the modal stays visible while it fades out.
        fade.Completed += (_, _) => Modal.Visibility = Visibility.Collapsed;
        Modal.BeginAnimation(OpacityProperty, fade);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseModal();
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e) => CloseModal();
    /// <summary>
    /// Marking the event handled stops it bubbling on, so the backdrop's close handler does not run
    /// for clicks on the card.
    /// </summary>
    private void ModalCard_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the request so a second click cannot send the purchase twice.
        BuyBtn.IsEnabled = false;
        var result = await _state.Api.PurchaseAsync(_offerId, _offerPrice, _offerItemIds);
        ModalStatus.Visibility = Visibility.Visible;
        if (!result.Success)
        {
            ModalStatus.Text = result.Error;
            ModalStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
            BuyBtn.IsEnabled = true;
            return;
        }
        // The server's balance replaces the local one, and the change event lets other listeners
        // refresh.
        _state.Profile.VBucks = result.Balance;
        _state.RaiseProfileChanged();
        UpdateBalance();
        ModalStatus.Text = "✓  Added to your locker!";
        ModalStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80));
        SetBuyState(true);
        // Reloading refreshes the catalog's ownership flags after the purchase.
        await Reload();
    }

    private static ImageSource? Load(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // Paths starting with "/" become pack URIs for application resources, while others are
            // used as URIs as given; a bad URI or load error yields no image.
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(
                path.StartsWith("/") ? "pack://application:,,," + path : path));
        }
        catch { return null; }
    }
}
