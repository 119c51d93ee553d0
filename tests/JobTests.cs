/*
 * Integration tests run the launcher's jobs (check, install, update, download, self-update, play)
 * against a real release served over HTTP, then re-sign altered manifests to show which ones
 * parsing refuses. One Release fixture is shared by every test in the "release" collection: it
 * builds the release folder, starts the update server, copies the server's settings into
 * environment variables, and performs one Check whose manifest most tests reuse. Tests that
 * install get their own fresh folder from NewFolder, so they never see each other's files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using Xunit;

namespace WeldaNix {
/// <summary>
/// Lays out a small release, serves it with stubs/update-server.py on a free port of 127.0.0.1 and
/// sets the launcher's three settings before OnlineUpdate or ReleaseInfo is first used.
/// </summary>
public sealed class Release : IDisposable {
    /// <summary>
    /// Goes four folders up from the test binary's folder to reach the repository root, where the
    /// stub sources and the server script are.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    internal readonly string Temp = Path.Combine(Path.GetTempPath(), "fufu-jobs-" + Guid.NewGuid().ToString("N"));
    internal readonly string Folder;
    internal readonly OnlineUpdate Checked;
    internal readonly UpdateManifest Manifest;
    readonly Process server;

    public Release() {
        Folder = Path.Combine(Temp, "release");
        Directory.CreateDirectory(Path.Combine(Folder, "app"));
        Directory.CreateDirectory(Path.Combine(Folder, "resources"));
        // Compiles stubs/7z.cs with mcs into the release as 7z.exe. Run fails the fixture if the
        // compiler exits with anything but 0.
        Run("mcs", "-out:" + Path.Combine(Folder, "7z.exe") + " " + Path.Combine(Repo, "stubs/7z.cs"));
        File.WriteAllText(Path.Combine(Folder, "7z.dll"), "7z");
        File.WriteAllText(Path.Combine(Folder, "launcher.exe"), "launcher");
        var game = Path.Combine(Folder, "app/soltemex.exe");
        // The game is a shell script that writes "played" into its current directory. The play
        // test looks for that file in the client folder.
        File.WriteAllText(game, "#!/bin/sh\necho played > played\n");
        Run("chmod", "+x " + game);
        foreach (var name in new[] { "a.pak", "b.pak", "c.pak" }) File.WriteAllText(Path.Combine(Folder, "app", name), name);
        // One block plus 64 KiB of random bytes makes the resource span more than one block. Seed
        // 1 gives the same bytes on every run.
        var noise = new byte[ReleaseFile.Block + 65536];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(Path.Combine(Folder, "resources/base.dat"), noise);
        server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Repo, "stubs/update-server.py") + " " + Folder) {
            UseShellExecute = false, RedirectStandardOutput = true });
        // The server prints three lines such as export NAME='value'. The prefix is cut, the line
        // is split at the first '=' only, and the quotes are trimmed. These must be set before
        // OnlineUpdate or ReleaseInfo is first touched.
        for (int i = 0; i < 3; i++) {
            var setting = server.StandardOutput.ReadLine().Substring("export ".Length).Split(new[] { '=' }, 2);
            Environment.SetEnvironmentVariable(setting[0], setting[1].Trim('\''));
        }
        // The shared Checked and Manifest come from this one Check. Resigned and several tests
        // rely on both.
        Checked = Online();
        Manifest = Checked.Check();
    }

    public void Dispose() {
        // The server is killed and awaited before Temp is deleted, so the served folder is removed
        // only after the server has exited.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Temp, true);
    }

    internal static void Run(string file, string arguments) {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    /// <summary>Status lines and progress amounts go into log, in the order they come.</summary>
    internal OnlineUpdate Online(List<string> log = null, CancellationToken token = default(CancellationToken)) {
        log = log ?? new List<string>();
        // Only the progress amount is logged. The full size and the rate are dropped, so tests can
        // find the first amount right after a status line.
        return new OnlineUpdate(log.Add, (amount, full, rate) => log.Add(amount.ToString()), token);
    }

    internal string NewFolder() { return Path.Combine(Temp, Guid.NewGuid().ToString("N")); }

    /// <summary>The release's manifest, changed and signed again with the server's key.</summary>
    internal UpdateManifest Resigned(Action<UpdateManifest> change) {
        // Starts from the bytes the server actually signed, not from Manifest, so the change
        // applies to an exact copy.
        var manifest = UpdateManifest.Parse(Checked.SignedData, Checked.Signature);
        change(manifest);
        var data = Path.Combine(Temp, "changed.json");
        using (var stream = File.Create(data)) new DataContractJsonSerializer(typeof(UpdateManifest)).WriteObject(stream, manifest);
        // Signs with the key kept under the release's .keys folder. Parse then checks the changed
        // manifest against a valid signature, so any refusal comes from its content rules.
        Run("openssl", "dgst -sha256 -sign " + Path.Combine(Folder, ".keys/sign.pem") + " -out " + data + ".sig " + data);
        return UpdateManifest.Parse(File.ReadAllBytes(data), File.ReadAllBytes(data + ".sig"));
    }
}

/// <summary>
/// xUnit builds one Release for every class in this collection and runs those classes one after
/// another, so the environment settings never race.
/// </summary>
[CollectionDefinition("release")]
public class ReleaseCollection : ICollectionFixture<Release> { }

/// <summary>
/// One test a job of the launcher, through the stand-in server, then the manifest rules they rest on.
/// </summary>
[Collection("release")]
public class JobTests {
    readonly Release release;
    public JobTests(Release release) { this.release = release; }

    [Fact]
    public void CheckAcceptsOnlyTheSignedManifest() {
        var online = release.Online();
        Assert.Equal(ReleaseInfo.Build, online.Check().build);
        var changed = (byte[])online.SignedData.Clone();
        // Flipping one bit in the middle of the signed bytes must make Parse refuse with a message
        // about the signature.
        changed[changed.Length / 2] ^= 1;
        Assert.Contains("签名", Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(changed, online.Signature)).Message);
        // A resource name the server does not have must be reported as unavailable.
        Assert.False(online.ResourceAvailable(new ReleaseFile { name = "missing.7z", bytes = 1 }));
    }

    [Fact]
    public void FreshInstallLaysOutTheClient() {
        var root = release.NewFolder();
        Assert.True(release.Online().Install(release.Manifest, root));
        Assert.True(InstallPayload.Ready(root));
        Assert.Equal("a.pak", File.ReadAllText(Path.Combine(root, "a.pak")));
        Assert.Equal(release.Manifest.ReceiptText, File.ReadAllText(Path.Combine(root, ".fufu-release")));
        // After the install, the test expects the resource archive to be gone from the cache.
        Assert.False(File.Exists(Path.Combine(OnlineUpdate.CacheFor(root), UpdateManifest.Resources)));
    }

    [Fact]
    public void UpdateFollowsTheReceiptAndTheGame() {
        var root = release.NewFolder();
        var online = release.Online();
        var m = release.Manifest;
        online.Install(m, root);
        // A second install of an unchanged client reports no work (false). After b.pak is altered,
        // the install reports work again and restores its contents.
        Assert.False(online.Install(m, root));
        File.WriteAllText(Path.Combine(root, "b.pak"), "changed");
        Assert.True(online.Install(m, root));
        Assert.Equal("b.pak", File.ReadAllText(Path.Combine(root, "b.pak")));
        var receipt = Path.Combine(root, ".fufu-release");
        // A receipt with a higher build number makes Install refuse with a higher-version message.
        File.WriteAllText(receipt, m.build + 1 + "\n");
        Assert.Contains("版本更高", Assert.Throws<IOException>(() => online.Install(m, root)).Message);
        // Same build, but a 64-zero hash on its third line, leads to a refusal about the base
        // resources.
        File.WriteAllText(receipt, m.build + "\n\n" + new string('0', 64));
        Assert.Contains("基础资源", Assert.Throws<IOException>(() => online.Install(m, root)).Message);
        var game = Path.Combine(release.Temp, "soltemex.exe");
        // Copies /bin/sleep to a soltemex.exe outside the client, which shows the running-game
        // check does not depend on where the game lies. The finally block kills it so later tests
        // are not blocked.
        File.Copy("/bin/sleep", game);
        using (var running = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false }))
            try { Assert.Contains("游戏正在运行", Assert.Throws<IOException>(() => online.Install(m, root)).Message); }
            finally { running.Kill(); running.WaitForExit(); }
    }

    [Fact]
    public void DownloadResumesFromIntactBlocksAndStopsWhenCancelled() {
        var file = release.Manifest.Get(UpdateManifest.Resources);
        var archive = File.ReadAllBytes(Path.Combine(release.Folder, file.name));
        foreach (var spoilt in new[] { false, true }) {
            var cache = release.NewFolder();
            Directory.CreateDirectory(cache);
            // The part holds one whole block plus 100 bytes. Intact, the first progress amount
            // after the download status line is Block: the block is kept and the 100 bytes are
            // dropped. With byte 5 flipped, the first block fails and the download restarts at 0.
            var part = new byte[ReleaseFile.Block + 100];
            Array.Copy(archive, part, part.Length);
            if (spoilt) part[5] ^= 1;
            File.WriteAllBytes(Path.Combine(cache, file.name + ".part"), part);
            var log = new List<string>();
            Assert.True(file.Matches(release.Online(log).Download(file, cache)));
            Assert.Equal(spoilt ? "0" : ReleaseFile.Block.ToString(), log[log.IndexOf("下载游戏资源") + 1]);
        }
        var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // A token cancelled before Download starts must throw OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => release.Online(null, cancel.Token).Download(file, release.NewFolder()));
    }

    [Fact]
    public void SelfUpdateWaitsForANewerLauncher() {
        Assert.False(release.Online().SelfUpdate(release.Manifest, false));
        // Without an update folder, ReplaceLauncher refuses with a message naming it.
        Assert.Contains("更新目录", Assert.Throws<IOException>(() => OnlineUpdate.ReplaceLauncher(Process.GetCurrentProcess().Id, false)).Message);
    }

    [Fact]
    public void PlayInstallsThenStartsTheGameInItsFolder() {
        var root = release.NewFolder();
        using (var form = new LauncherForm(false)) {
            // Reading Handle creates the form's native window before Work runs.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            // Work installs into root and then starts the game, which writes "played" in its
            // working directory.
            form.Work(root, true, CancellationToken.None);
        }
        var played = Path.Combine(root, "played");
        // The game runs apart from the test, so the test polls up to 100 times at 100 ms each,
        // about 10 seconds in all.
        for (int i = 0; i < 100 && !File.Exists(played); i++) Thread.Sleep(100);
        Assert.True(File.Exists(played));
    }

    [Fact]
    public void ParseRefusesUnfitManifests() {
        // An unchanged re-sign must parse, which shows each refusal below comes from its change
        // alone.
        release.Resigned(m => { });
        var changes = new Action<UpdateManifest>[] {
            m => m.product = "Other",
            m => m.build = m.launcher = ReleaseInfo.Build - 1,
            m => m.launcher = m.build + 1,
            m => m.launcher = 0,
            m => m.files[0] = m.files[1],
            m => m.patch = new[] { m.patch[0], m.patch[1], m.patch[2] },
            m => m.patch[0].name = "../escape.exe",
            m => m.patch[1].name = m.patch[0].name.ToUpperInvariant(),
            m => m.patch[0].sha256 = m.patch[0].sha256.ToUpperInvariant(),
            m => m.Get(UpdateManifest.Resources).chunks = new[] { m.Get(UpdateManifest.Resources).chunks[0] },
        };
        foreach (var change in changes) Assert.Throws<InvalidDataException>(() => release.Resigned(change));
    }
}
}
