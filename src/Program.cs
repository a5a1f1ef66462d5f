using System.Windows;
using Velopack;

namespace ReArena;

/// The start: joins the tray, the match watch, the updater and the main window.
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's install and update hooks run first; Updater needs the locator it sets.
        VelopackApp.Build().Run();

        // The app comes before the tray, whose icon is read through a pack:// URI; it lives in the
        // tray, so only Quit ends it.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var tray = new Tray();
        var watcher = new Watcher();
        var updater = new Updater();
        var window = new MainWindow(watcher, updater);

        tray.Open += () =>
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        };
        tray.Quit += async () =>
        {
            watcher.Stop();
            await watcher.CancelQueueAsync();   // awaited so the exit doesn't kill the request
            tray.Dispose();
            app.Shutdown();
        };
        // Both are raised off the UI thread.
        watcher.Changed += (id, status) =>
            app.Dispatcher.InvokeAsync(() => tray.Balloon(status ?? "", id?.ToString() ?? ""));
        updater.Changed += (state, _) => app.Dispatcher.InvokeAsync(() =>
        {
            if (state == UpdState.Installing) tray.Balloon("Installing update", "ReArena restarts when it is done.");
            if (state == UpdState.Failed) tray.Balloon("Update failed", "It can be tried again from the window.");
        });
        app.Startup += async (_, _) =>
        {
            await updater.CheckAsync();
            if (updater.State == UpdState.Available) tray.Balloon("Update available", MainWindow.Offer(updater));
        };

        // --tray is the Run value that Tray.SetStartup writes: start without the window.
        if (!args.Contains("--tray")) window.Show();
        watcher.Start();
        app.Run();
    }
}
