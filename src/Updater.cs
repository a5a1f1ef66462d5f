using Velopack;
using Velopack.Sources;

namespace ReArena;

public enum UpdState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Installing,
    Failed,
    /// Not installed (extracted zip) — nothing to update.
    Portable,
}

/// In-app update checks and upgrades via Velopack against the release feed.
public sealed class Updater
{
    public const string Feed = "https://service.example/dl/";

    private readonly UpdateManager _mgr = new(new SignedFeedSource());
    private UpdateInfo? _info;

    public UpdState State { get; private set; } = UpdState.Idle;
    public int Progress { get; private set; }
    public event Action<UpdState, int>? Changed;

    /// e.g. "1.2.3" from the running assembly.
    public static string CurrentVersion
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            // Only three parts are kept, so revision numbers never appear in the version string.
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public string? NewVersion => _info?.TargetFullRelease.Version.ToString();
    /// <summary>
    /// Deltas are summed when present; with none the full package size is the download, e.g. deltas
    /// of 2 MB and 3 MB give 5 MB.
    /// </summary>
    public long DownloadSize => _info is null ? 0
        : _info.DeltasToTarget.Length == 0 ? _info.TargetFullRelease.Size
        : _info.DeltasToTarget.Sum(d => d.Size);

    private void Set(UpdState s, int p = 0)
    {
        State = s;
        Progress = p;
        Changed?.Invoke(s, p);
    }

    public async Task CheckAsync()
    {
        // An extracted copy has no install to update, so it reports Portable on every check.
        if (!_mgr.IsInstalled)
        {
            Set(UpdState.Portable);
            return;
        }
        // A found update stays offered; rechecking would overwrite the pending info or race an
        // active download.
        if (State is UpdState.Available or UpdState.Downloading or UpdState.Installing)
            return;
        try
        {
            Set(UpdState.Checking);
            _info = await _mgr.CheckForUpdatesAsync();
            // A null result from the manager means no newer release, which maps to UpToDate.
            Set(_info is null ? UpdState.UpToDate : UpdState.Available);
        }
        catch
        {
            _info = null;
            Set(UpdState.Failed);
        }
    }

    public async Task DownloadAndRestartAsync()
    {
        if (_info is null || State is UpdState.Downloading or UpdState.Installing)
            return;
        try
        {
            Set(UpdState.Downloading, 0);
            await _mgr.DownloadUpdatesAsync(_info, p => Set(UpdState.Downloading, p));
            Set(UpdState.Installing, 100);
            await Task.Delay(600);   // let the user read the last toast
            _mgr.ApplyUpdatesAndRestart(_info.TargetFullRelease);
            // process exits; Velopack relaunches the new version
        }
        catch
        {
            // Failed is raised first so listeners see the error before the state returns to
            // Available for a retry.
            Set(UpdState.Failed);
            Set(UpdState.Available);     // offer the retry path again
        }
    }
}

/// The release feed at Updater.Feed; Velopack checks each downloaded package against the
/// SHA256 that the feed lists for it.
public sealed class SignedFeedSource() : SimpleWebSource(Updater.Feed);
