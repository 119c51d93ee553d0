/*
 * Unit tests of InstallPayload's path checks and of OnlineUpdate's free-space count, with no
 * server involved. Each test gets its own temp folder through the constructor and Dispose, and the
 * class joins the release collection only so the fixture's settings exist first.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace WeldaNix {
/// <summary>
/// The path and space rules every job rests on. They need no server, but share its collection,
/// which sets the settings before OnlineUpdate is first used.
/// </summary>
[Collection("release")]
public class RuleTests : IDisposable {
    readonly string temp = Path.Combine(Path.GetTempPath(), "fufu-rules-" + Guid.NewGuid().ToString("N"));

    public RuleTests() { Directory.CreateDirectory(temp); }
    public void Dispose() { Directory.Delete(temp, true); }

    [Fact]
    public void IsPatchKeepsPathsInsideTheClient() {
        Assert.True(InstallPayload.IsPatch("soltemex.exe"));
        Assert.True(InstallPayload.IsPatch("data/ui\\main.pak"));
        // Refuses null or empty names, rooted and drive paths, empty, "." or ".." segments, a
        // trailing separator and embedded NUL. Both / and \ count as separators.
        foreach (var name in new[] { null, "", "/etc/passwd", "C:\\x", "c:x", "\\x", "a//b", "a/./b", "../x", "a\\..\\..\\x", "a/", "a\0b" })
            Assert.False(InstallPayload.IsPatch(name), name);
    }

    [Fact]
    public void CheckPathRefusesWhatCannotHoldAClient() {
        // A trailing separator is removed from the returned path.
        Assert.Equal(temp, InstallPayload.CheckPath(temp + Path.DirectorySeparatorChar));
        var file = Path.Combine(temp, "file");
        File.WriteAllText(file, "");
        // Empty, blank, a filesystem root and an existing file are all refused.
        foreach (var root in new[] { "", "  ", Path.GetPathRoot(temp), file })
            Assert.Throws<IOException>(() => InstallPayload.CheckPath(root));
    }

    [Fact]
    public void LinksAreRefused() {
        var link = Path.Combine(temp, "link");
        Release.Run("ln", "-s \"" + temp + "\" \"" + link + "\"");
        // A path that does not exist and a real folder both pass. Only the symbolic link is
        // refused, by EnsureOrdinary and by CheckPath alike.
        InstallPayload.EnsureOrdinary(Path.Combine(temp, "missing"));
        InstallPayload.EnsureOrdinary(temp);
        Assert.Throws<IOException>(() => InstallPayload.EnsureOrdinary(link));
        Assert.Throws<IOException>(() => InstallPayload.CheckPath(link));
    }

    [Fact]
    public void InstallRefusesAFolderWithStrayFiles() {
        var root = Path.Combine(temp, "game");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "notes.txt"), "");
        // A null manifest is enough here because the test expects the stray-file check to throw
        // first.
        var error = Assert.Throws<IOException>(() => new OnlineUpdate(s => { }, (a, b, c) => { }, CancellationToken.None).Install(null, root));
        Assert.Contains("空目录", error.Message);
    }

    [Fact]
    public void NeedCountsTheResourceBytesStillMissing() {
        var root = Path.Combine(temp, "game");
        var part = Path.Combine(OnlineUpdate.CacheFor(root), UpdateManifest.Resources + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllBytes(part, new byte[4000]);
        // With 4000 bytes already in the part file, a 10000-byte resource still needs 6000 on top
        // of the fixed amount. For 3000 bytes, the larger part leaves no extra.
        Assert.Equal(37580963840L + 6000, OnlineUpdate.Need(root, 10000));
        Assert.Equal(37580963840L, OnlineUpdate.Need(root, 3000));
    }
}
}
