using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace ReArena;

/// The service's own page, where the player signs in and queues, under the update offer.
internal sealed class MainWindow : Window
{
    private const string Home = "https://service.example/";
    private readonly Updater _updater;
    private readonly DockPanel _strip = new() { Margin = new Thickness(8, 4, 8, 4), Visibility = Visibility.Collapsed };
    private readonly TextBlock _offer = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.Button _update = new() { Content = "Update", Padding = new Thickness(12, 2, 12, 2) };

    public MainWindow(Watcher watcher, Updater updater)
    {
        _updater = updater;
        Title = "ReArena";
        Width = 1100;
        Height = 760;

        var web = new WebView2 { Source = new Uri(Home) };
        DockPanel.SetDock(_update, Dock.Right);
        _strip.Children.Add(_update);
        _strip.Children.Add(_offer);
        var page = new DockPanel();
        DockPanel.SetDock(_strip, Dock.Top);
        page.Children.Add(_strip);
        page.Children.Add(web);
        Content = page;

        // The watch polls as the player signed in here, so it gets the page's cookies after each
        // navigation.
        web.NavigationCompleted += async (_, _) =>
        {
            var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(Home);
            watcher.SetCookies(cookies.Select(c => (c.Name, c.Value)));
        };
        _update.Click += async (_, _) => await updater.DownloadAndRestartAsync();
        // Raised off the UI thread (download progress among others).
        updater.Changed += (_, _) => Dispatcher.InvokeAsync(ShowOffer);
    }

    /// e.g. "ReArena 1.2.3 (5.2 MB)"
    public static string Offer(Updater u) => $"ReArena {u.NewVersion} ({u.DownloadSize / 1048576.0:0.0} MB)";

    private void ShowOffer()
    {
        var s = _updater.State;
        _strip.Visibility = s is UpdState.Available or UpdState.Downloading or UpdState.Installing
            ? Visibility.Visible : Visibility.Collapsed;
        _update.Visibility = s == UpdState.Available ? Visibility.Visible : Visibility.Collapsed;
        _offer.Text = s switch
        {
            UpdState.Downloading => $"Downloading ReArena {_updater.NewVersion}: {_updater.Progress}%",
            UpdState.Installing => $"Installing ReArena {_updater.NewVersion}; it restarts when done.",
            _ => "Update available: " + Offer(_updater),
        };
    }

    /// Closing only hides the window; the tray keeps running.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
