/*
 * Each test polls the local service through a Watcher and collects its Changed reports in a
 * BlockingCollection, taking them one at a time with a five-second limit. The session cookie names
 * the player.
 */
using System.Collections.Concurrent;
using Xunit;

namespace ReArena.Tests;

/// <summary>
/// The collection starts the shared service even though this class takes no fixture.
/// </summary>
[Collection("service")]
public class WatcherTests
{
    [Fact]
    public async Task WatchReportsEachChangeOfThePlayersMatchUntilTheQueueIsCancelled()
    {
        var (watcher, seen) = Watch([("session", "alice")]);
        // The first poll reports no match, and a state that has not changed must not be reported
        // again for 1.5 seconds.
        Assert.Equal((null, null), Next(seen));
        Assert.False(seen.TryTake(out _, TimeSpan.FromSeconds(1.5)), "an unchanged state was reported again");
        await Queue("alice");
        Assert.Equal((null, "queued"), Next(seen));
        // Alice waits alone as queued; once bob queues both get the same id with status found,
        // which alice's watch reports.
        await Queue("bob");
        var (id, status) = Next(seen);
        Assert.NotNull(id);
        Assert.Equal("found", status);

        await watcher.CancelQueueAsync();
        // Cancelling removes alice's match, so the state returns to no id and no status.
        Assert.Equal((null, null), Next(seen));
        watcher.Stop();
    }

    [Fact]
    public void ErrorAnswersRaiseNothing()
    {
        var (watcher, seen) = Watch([]);   // no session: every poll is answered 401
        Assert.False(seen.TryTake(out _, TimeSpan.FromSeconds(2.5)));
        watcher.Stop();
    }

    private static (Watcher, BlockingCollection<(long?, string?)>) Watch((string, string)[] cookies)
    {
        var watcher = new Watcher();
        var seen = new BlockingCollection<(long?, string?)>();
        watcher.Changed += (id, status) => seen.Add((id, status));
        watcher.SetCookies(cookies);
        watcher.Start();
        return (watcher, seen);
    }

    private static (long?, string?) Next(BlockingCollection<(long?, string?)> seen)
    {
        // Fails the test when no report arrives within five seconds.
        Assert.True(seen.TryTake(out var change, TimeSpan.FromSeconds(5)), "no change reported");
        return change;
    }

    /// What the service's own page does when the player queues.
    private static async Task Queue(string player)
    {
        // UseCookies is off so the hand-written Cookie header is sent as the session.
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://service.example/api/queue");
        request.Headers.Add("Cookie", "session=" + player);
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }
}
