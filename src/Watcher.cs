using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ReArena;

/// Background poll of GET /api/state that raises Changed when the current
/// match id or status changes. Cookies are supplied via SetCookies.
internal sealed class Watcher
{
    private const string StateUrl = "https://service.example/api/state";
    private readonly HttpClient _http;
    private readonly CookieContainer _jar = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts as a key no real result produces, so the first successful poll always raises Changed,
    /// even with no match.
    /// </summary>
    private string _last = "-";

    /// Raised with the match id and status whenever either changes.
    public event Action<long?, string?>? Changed;

    public Watcher()
    {
        _http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = _jar,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All,
        })
        { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ReArena/" + Updater.CurrentVersion);
    }

    public void SetCookies(IEnumerable<(string name, string value)> cookies)
    {
        // Cookies are scoped to the service host and root path, so they are sent with both the
        // state and cancel requests.
        foreach (var (name, value) in cookies)
            _jar.Add(new Cookie(name, value, "/", "service.example"));
    }

    public void Start()
    {
        // Repeated Start calls are ignored while polling runs, so only one loop exists.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // A failed poll is swallowed so the loop keeps polling once a second until Stop.
                try { await Tick(ct); } catch { /* offline — retry next tick */ }
                // Cancellation during the delay ends the loop instead of waiting out the interval.
                try { await Task.Delay(1000, ct); } catch { return; }
            }
        }, ct);
    }

    /// <summary>
    /// Clearing the source lets a later Start begin a fresh loop; the old one exits on its next
    /// token check.
    /// </summary>
    public void Stop() { _cts?.Cancel(); _cts = null; }

    /// Cancel our active queue so quitting doesn't strand the player in
    /// matchmaking. Awaited, so the caller's shutdown doesn't kill the
    /// in-flight request. 3 s cap so a dead network never hangs the exit.
    public async Task CancelQueueAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var body = new StringContent("{}", Encoding.UTF8, "application/json");
            await _http.PostAsync("https://service.example/api/queue/cancel", body, cts.Token);
        }
        catch { /* server/TCP gone — nothing to do */ }
    }

    private async Task Tick(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(StateUrl, ct);
        // Error responses are ignored rather than reported as "no match", so the last known state
        // stays.
        if (!resp.IsSuccessStatusCode) return;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        long? id = null;
        string? status = null;
        if (doc.RootElement.TryGetProperty("match", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            if (m.TryGetProperty("id", out var i) && i.TryGetInt64(out var v)) id = v;
            if (m.TryGetProperty("status", out var st)) status = st.GetString();
        }
        // Id and status are joined so that a change in either, including to or from null, fires
        // once; a null status and a missing one give the same key.
        var key = $"{id}:{status}";
        if (key == _last) return;
        _last = key;
        Changed?.Invoke(id, status);
    }
}
