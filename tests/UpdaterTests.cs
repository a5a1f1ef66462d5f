/*
 * Each test drives a real Updater against the local service, whose /dl/ folder (service.Feed)
 * holds a release feed and package written by Feed. Install points Velopack at a fresh temporary
 * folder as installed 1.0.0, so the Updater reads the version and Update program from there. Check
 * and Offer build a new Updater, check once, and Offer also records every Changed report.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Xunit;

namespace ReArena.Tests;

[Collection("service")]
public class UpdaterTests(ServiceFixture service)
{
    /// <summary>
    /// 300,000 random bytes serve as the package in every feed, so DownloadSize must equal 300000
    /// and a download is long enough to show progress strictly between 0 and 100.
    /// </summary>
    private readonly byte[] _package = RandomNumberGenerator.GetBytes(300_000);

    [Fact]
    public async Task CheckReportsWhatTheFeedOffers()
    {
        var log = new NullVelopackLogger();
        // A Linux locator over the test process describes no installed app, so the check that
        // follows must report Portable.
        VelopackApp.Build().SetLocator(new LinuxVelopackLocator(new DefaultProcessImpl(log), log)).Run();
        Assert.Equal(UpdState.Portable, (await Check()).State);

        Install();
        // Without releases.win.json the check cannot read the feed and reports Failed.
        File.Delete(Path.Combine(service.Feed, "releases.win.json"));
        Assert.Equal(UpdState.Failed, (await Check()).State);
        // A feed whose only release is the installed 1.0.0 offers nothing newer.
        Feed("1.0.0");
        Assert.Equal(UpdState.UpToDate, (await Check()).State);
        Feed("2.0.0");
        var updater = await Check();
        Assert.Equal(UpdState.Available, updater.State);
        Assert.Equal("2.0.0", updater.NewVersion);
        Assert.Equal(_package.Length, updater.DownloadSize);

        // A found update stays offered, whatever a later check would say.
        File.Delete(Path.Combine(service.Feed, "releases.win.json"));
        // The same Updater checks again against a missing feed and still reports Available.
        await updater.CheckAsync();
        Assert.Equal(UpdState.Available, updater.State);
    }

    [Fact]
    public async Task InstallDownloadsThePackageAndHandsItToUpdate()
    {
        var root = Install();
        Feed("2.0.0");
        var (updater, seen) = await Offer();
        await updater.DownloadAndRestartAsync();
        // Progress is only required to pass some value between 0 and 100; the final report must be
        // Installing at 100.
        Assert.Contains(seen, s => s.State == UpdState.Downloading && s.Progress is > 0 and < 100);
        Assert.Equal((UpdState.Installing, 100), seen[^1]);

        var args = Path.Combine(root, "Update.args");
        string Applied() => File.Exists(args) ? File.ReadAllText(args) : "";
        // The Update program writes Update.args once it runs, so this waits up to about five
        // seconds, 50 times 100 ms.
        for (var i = 0; i < 50 && Applied() == ""; i++) await Task.Delay(100);
        Assert.StartsWith($"apply --package {Path.Combine(root, "ReArena-2.0.0-full.nupkg")} ", Applied());
    }

    [Fact]
    public async Task PackageNotMatchingTheFeedFailsAndIsOfferedAgain()
    {
        Install();
        // The feed's SHA256 is taken over [1, 2, 3] rather than the package, so the downloaded
        // file cannot match it.
        Feed("2.0.0", sha256Of: [1, 2, 3]);
        var (updater, seen) = await Offer();
        await updater.DownloadAndRestartAsync();
        // After the mismatch the last two reports are Failed then Available, both at progress 0.
        Assert.Equal([(UpdState.Failed, 0), (UpdState.Available, 0)], seen.TakeLast(2));
    }

    private static async Task<Updater> Check()
    {
        var updater = new Updater();
        await updater.CheckAsync();
        return updater;
    }

    private static async Task<(Updater, List<(UpdState State, int Progress)>)> Offer()
    {
        var updater = await Check();
        Assert.Equal(UpdState.Available, updater.State);
        var seen = new List<(UpdState, int)>();
        // Subscribing after the check means seen holds only reports from the download onward.
        updater.Changed += (state, progress) => seen.Add((state, progress));
        return (updater, seen);
    }

    /// An installed 1.0.0 in a new folder, whose Update program is the stand-in.
    private static string Install()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var update = Path.Combine(root, "Update");
        File.Copy(Path.GetFullPath("../../../../stubs/Update", AppContext.BaseDirectory), update);
        // Run with this locator makes root the install folder, version 1.0.0 and channel win,
        // which is why the feed file is releases.win.json.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("ReArena", "1.0.0", root, root, root, update, "win")).Run();
        return root;
    }

    /// A feed of one full release: its package and the feed's entry with size and SHA256.
    private void Feed(string version, byte[]? sha256Of = null)
    {
        var file = $"ReArena-{version}-full.nupkg";
        File.WriteAllBytes(Path.Combine(service.Feed, file), _package);
        // Hex of the hash, over sha256Of when given, else over the package actually written.
        var sha256 = Convert.ToHexString(SHA256.HashData(sha256Of ?? _package));
        var asset = new { PackageId = "ReArena", Version = version, Type = "Full", FileName = file, SHA256 = sha256, Size = _package.Length };
        File.WriteAllText(Path.Combine(service.Feed, "releases.win.json"), JsonSerializer.Serialize(new { Assets = new[] { asset } }));
    }
}
