/*
 * Checks for, downloads and installs launcher and game updates. OnlineUpdate fetches a manifest
 * and its RSA signature over TLS, accepting only a server whose certificate hash equals Pin.
 * UpdateManifest.Parse verifies that signature before it deserializes and validates the JSON, and
 * ReleaseFile gives each listed file's size, SHA-256 and, for the resource archive, per-block
 * hashes. Install compares the local client with the manifest, downloads only what is missing into
 * a per-folder cache, and then calls InstallPayload.Apply. SelfUpdate, ReplaceLauncher and
 * CleanupLauncher hand the launcher over between two processes. Download resets the instance's
 * route, counters and stopwatch fields at its start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace WeldaNix {
[DataContract]
class ReleaseFile {
    [DataMember]
    internal string name;
    [DataMember]
    internal long bytes;
    [DataMember]
    internal string sha256;
    [DataMember]
    internal string[] chunks;
    /// <summary>
    /// Sets both the span covered by each chunk hash and the size of each ranged request. A
    /// 40,000,000-byte file has (40,000,000 + 16,777,215) / 16,777,216 = 3 chunks, and the last one
    /// holds 6,445,568 bytes.
    /// </summary>
    internal const int Block = 16777216;

    /// <summary>
    /// Produces lowercase hex with no dashes, the form IsHash requires, so hashes can be compared
    /// as plain strings.
    /// </summary>
    internal static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }
    internal static string HashFile(string path) {
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144,
            FileOptions.SequentialScan))
        using (var sha = SHA256.Create())
            return Hex(sha.ComputeHash(input));
    }

    /// <summary>
    /// The length check runs first, so the costly hash is computed only when the size already
    /// agrees. A missing file or a reparse point returns false.
    /// </summary>
    internal bool Matches(string path) {
        var info = new FileInfo(path);
        return info.Exists && info.Length == bytes
            && (info.Attributes & FileAttributes.ReparsePoint) == 0
            && HashFile(path) == sha256;
    }

    /// <summary>
    /// The resource flag selects the larger size limit and demands one chunk hash per block,
    /// ceil(bytes / Block). Chunks on non-resource entries are never checked here.
    /// </summary>
    internal void Validate(bool resource) {
        if (bytes < 1 || bytes > (resource ? 0x1900000000L : 0x20000000L) || !IsHash(sha256))
            throw new InvalidDataException("文件信息不完整。");
        if (!resource) return;
        if (chunks == null || chunks.Length != (bytes + Block - 1) / Block)
            throw new InvalidDataException("资源分段清单无效。");
        foreach (var hash in chunks) if (!IsHash(hash)) throw new InvalidDataException("资源分段缺少校验值。");
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex digits. \z anchors at the true end of the string, so a
    /// trailing newline fails, which $ would allow.
    /// </summary>
    static bool IsHash(string value) { return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}\\z"); }
}

[DataContract]
sealed class UpdateManifest {
    [DataMember]
    internal long build;
    [DataMember]
    internal long launcher;
    [DataMember]
    internal ReleaseFile[] files;
    [DataMember]
    internal ReleaseFile[] patch;
    [DataMember]
    internal string product;
    internal const string Resources = "client-resources.7z.001";
    /// <summary>
    /// Parse requires files to have exactly this many entries and Get to find each name. The list
    /// must therefore hold exactly these names, because any extra or duplicate entry pushes one of
    /// them out and makes Get throw.
    /// </summary>
    internal static readonly string[] Needed = { "launcher.exe", "7z.exe", "7z.dll", "app.7z", Resources };
    internal string ReceiptText { get { return build + "\n" + Get("app.7z").sha256 + "\n" + Get(Resources).sha256; } }

    /// <summary>
    /// Returns the first entry with this exact, case-sensitive name, and throws instead of
    /// returning null.
    /// </summary>
    internal ReleaseFile Get(string name) {
        foreach (var file in files) if (file != null && file.name == name) return file;
        throw new InvalidDataException("版本清单缺少 " + name);
    }

    /// <summary>
    /// The signature is checked over the raw bytes before deserialization, so the JSON reader only
    /// ever sees signed content. PersistKeyInCsp = false keeps the imported public key out of any
    /// stored key container.
    /// </summary>
    internal static UpdateManifest Parse(byte[] data, byte[] signature) {
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        using (var sha = SHA256.Create()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(ReleaseInfo.Key);
            if (!rsa.VerifyData(data, sha, signature))
                throw new InvalidDataException("更新签名不匹配，已停止安装。");
        }
        UpdateManifest manifest;
        using (var stream = new MemoryStream(data))
            manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
        // The manifest must name the expected product and must not be older than this launcher's
        // Build. Its launcher build must lie between 1 and its own build, and it needs at least
        // four patch entries.
        if (manifest == null || manifest.product != "FufuPC" || manifest.build < ReleaseInfo.Build
            || manifest.launcher > manifest.build || manifest.launcher < 1
            || manifest.files == null || manifest.files.Length != Needed.Length
            || manifest.patch == null || manifest.patch.Length < 4)
            throw new InvalidDataException("版本清单不适用于此启动器。");
        // Only the resource entry is checked with the larger limit and the chunk rules.
        foreach (var name in Needed) manifest.Get(name).Validate(name == Resources);
        // Compares paths ignoring case, as the Windows file system does, so two patch entries that
        // differ only in case are rejected as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.patch) {
            if (file == null || file.name == null || !InstallPayload.IsPatch(file.name) || !paths.Add(file.name))
                throw new InvalidDataException("补丁路径不正确。");
            file.Validate(false);
        }
        return manifest;
    }

    /// <summary>
    /// Stops at the first file that is missing or differs in size or hash. True means every patch
    /// file under root matches the manifest exactly.
    /// </summary>
    internal bool VerifyPatch(string root) {
        foreach (var file in patch) {
            string path = Path.Combine(root, file.name);
            InstallPayload.EnsureOrdinary(path);
            if (!file.Matches(path)) return false;
        }
        return true;
    }
}

sealed class OnlineUpdate {
    static readonly string Pin = Environment.GetEnvironmentVariable("FUFU_UPDATE_PIN") ?? "63a5a82a85121189c778bc5149926430ae4900f2222a11d8e57e3152fbca2eb3";
    static readonly string[] Hosts = (Environment.GetEnvironmentVariable("FUFU_UPDATE_HOSTS") ?? "203.0.113.10:443").Split(',');
    readonly Action<string> status;
    readonly Action<long, long, double> progress;
    readonly CancellationToken token;
    internal byte[] SignedData { get; private set; }
    internal byte[] Signature { get; private set; }
    internal string Endpoint { get { return Hosts[route]; } }
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    int route;
    long totalRead;
    long lastPulse;

    internal OnlineUpdate(Action<string> s, Action<long, long, double> p, CancellationToken cancel) {
        status = s;
        progress = p;
        token = cancel;
        // Sets TLS 1.2 for the whole process, not just for this instance's requests.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Cancellation is checked before each request is built. Redirects, proxies and caching are all
    /// disabled. The callback ignores chain and name errors: it accepts a connection only when the
    /// SHA-256 of the server certificate's raw data equals Pin.
    /// </summary>
    HttpWebRequest Request(string name, bool shortRequest) {
        token.ThrowIfCancellationRequested();
        var request = (HttpWebRequest)WebRequest.Create("https://" + Endpoint + "/update/" + name);
        request.AllowAutoRedirect = false;
        request.Proxy = null;
        request.Timeout = shortRequest ? 5500 : 15000;
        request.ReadWriteTimeout = shortRequest ? 6500 : 35000;
        request.UserAgent = "FufuPC/" + ReleaseInfo.Build;
        request.KeepAlive = true;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
            if (cert == null) return false;
            using (var sha = SHA256.Create()) return ReleaseFile.Hex(sha.ComputeHash(cert.GetRawCertData())) == Pin;
        };
        return request;
    }

    /// <summary>
    /// Accepts only a 200 response whose declared length is between 1 and maximum. It then reads
    /// exactly that many bytes and throws if the stream ends early. Cancelling the token aborts the
    /// request.
    /// </summary>
    byte[] ReadSmall(string name, int maximum) {
        var request = Request(name, true);
        using (token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength <= 0 || response.ContentLength > maximum)
                throw new InvalidDataException("更新响应长度异常。");
            using (var stream = response.GetResponseStream()) {
                var data = new byte[(int)response.ContentLength];
                int total = 0;
                while (total < data.Length) {
                    int count = stream.Read(data, total, data.Length - total);
                    if (count == 0) throw new EndOfStreamException("更新信息不完整。");
                    total += count;
                }
                return data;
            }
        }
    }

    /// <summary>
    /// Closes the response carried by a WebException so its connection is released before a retry.
    /// </summary>
    static void CloseResponse(Exception error) {
        var web = error as WebException;
        if (web != null && web.Response != null) web.Response.Close();
    }

    /// <summary>
    /// The manifest and its signature always come from the same route. On the last host the
    /// original exception is rethrown. Cancellation is checked first, so a cancelled check surfaces
    /// as cancellation rather than as a network error.
    /// </summary>
    internal UpdateManifest Check() {
        status("正在检查启动器和游戏版本");
        for (int attempt = 0; attempt < Hosts.Length; attempt++) {
            try {
                SignedData = ReadSmall("manifest.json", 1048576);
                Signature = ReadSmall("manifest.sig", 1024);
                var manifest = UpdateManifest.Parse(SignedData, Signature);
                status("已验证第一国度更新清单 " + manifest.build);
                return manifest;
            } catch (Exception error) {
                CloseResponse(error);
                token.ThrowIfCancellationRequested();
                if (attempt == Hosts.Length - 1) throw;
                SwitchRoute();
            }
        }
        throw new IOException("暂时无法连接更新服务。");
    }

    /// <summary>
    /// Moves to the next host in turn, and does nothing when only one host exists.
    /// </summary>
    void SwitchRoute() {
        if (Hosts.Length == 1) return;
        route = (route + 1) % Hosts.Length;
        status("尝试备用线路 " + Endpoint);
    }

    /// <summary>
    /// Sends a HEAD request and returns true only for a 200 response whose length equals the
    /// manifest size. A 404 returns false, and every other failure propagates.
    /// </summary>
    internal bool ResourceAvailable(ReleaseFile file) {
        var request = Request(file.name, true);
        request.Method = "HEAD";
        try {
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
                return response.StatusCode == HttpStatusCode.OK && response.ContentLength == file.bytes;
        } catch (WebException error) {
            var response = error.Response as HttpWebResponse;
            bool missing = response != null && response.StatusCode == HttpStatusCode.NotFound;
            CloseResponse(error);
            if (missing) return false;
            throw;
        }
    }

    /// <summary>
    /// Reports at most once every 300 ms unless forced. Speed is the bytes fetched since Download
    /// started divided by elapsed seconds, with a floor of 0.45 s. For example, 1,000,000 bytes
    /// after 0.1 s reports 1,000,000 / 0.45 ≈ 2,222,222 bytes per second.
    /// </summary>
    void Pulse(long amount, long full, bool force) {
        long now = elapsed.ElapsedMilliseconds;
        if (force || now - lastPulse >= 300) {
            progress(amount, full, totalRead / Math.Max(0.45, elapsed.Elapsed.TotalSeconds));
            lastPulse = now;
        }
    }

    /// <summary>
    /// Keeps the longest prefix of whole blocks whose hashes match and truncates the rest. For a
    /// 40,000,000-byte file with 20,000,000 bytes on disk, block 0 is hashed, block 1 needs
    /// 16,777,216 bytes but only 3,222,784 remain, so 16,777,216 bytes are kept. A file without
    /// chunks always restarts at 0.
    /// </summary>
    long Resume(FileStream stream, ReleaseFile file, byte[] buf) {
        long kept = 0;
        if (stream.Length > 0 && file.chunks != null) {
            status("正在校验已下载的资源");
            for (int i = 0; i < file.chunks.Length; i++) {
                token.ThrowIfCancellationRequested();
                long width = Math.Min(ReleaseFile.Block, file.bytes - kept);
                if (stream.Length - kept < width) break;
                using (var sha = SHA256.Create()) {
                    long finish = kept + width;
                    while (stream.Position < finish) {
                        int count = stream.Read(buf, 0, (int)Math.Min(buf.Length, finish - stream.Position));
                        if (count <= 0) throw new IOException("资源缓存无法读取。");
                        sha.TransformBlock(buf, 0, count, null, 0);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    // The first bad block ends the scan, and every later block is discarded even
                    // if it is intact.
                    if (ReleaseFile.Hex(sha.Hash) != file.chunks[i]) break;
                }
                kept += width;
                Pulse(kept, file.bytes, false);
            }
        }
        stream.Position = kept;
        stream.SetLength(kept);
        return kept;
    }

    /// <summary>
    /// Requests [from, end) and requires a 206 response, the exact Content-Range including the
    /// total size, and the exact length. For from = 16,777,216 and end = 33,554,432 on a
    /// 40,000,000-byte file, the header must read "bytes 16777216-33554431/40000000".
    /// </summary>
    void ReadRange(ReleaseFile file, FileStream stream, byte[] buf, long from, long end, string digest) {
        var request = Request(file.name, false);
        request.AddRange(from, end - 1);
        using (token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.PartialContent
                || response.Headers["Content-Range"] != "bytes " + from + "-" + (end - 1) + "/" + file.bytes
                || response.ContentLength != end - from)
                throw new InvalidDataException("分段下载响应与请求不一致。");
            using (var sha = SHA256.Create())
            using (var body = response.GetResponseStream()) {
                while (stream.Position < end) {
                    token.ThrowIfCancellationRequested();
                    int count = body.Read(buf, 0, (int)Math.Min(buf.Length, end - stream.Position));
                    if (count <= 0) throw new EndOfStreamException("下载中途断开。");
                    sha.TransformBlock(buf, 0, count, null, 0);
                    stream.Write(buf, 0, count);
                    totalRead += count;
                    Pulse(stream.Position, file.bytes, false);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                // Bytes are written as they are hashed, so when this check fails they are already
                // on disk. Download truncates them back to from.
                if (ReleaseFile.Hex(sha.Hash) != digest) throw new InvalidDataException("下载内容校验失败。");
                stream.Flush();
            }
        }
    }

    /// <summary>
    /// Returns the path of a verified file in cache. The .part file is opened with FileShare.None,
    /// so only one download of a file can run at a time.
    /// </summary>
    internal string Download(ReleaseFile file, string cache) {
        InstallPayload.EnsureOrdinary(cache);
        Directory.CreateDirectory(cache);
        var final = Path.Combine(cache, file.name);
        var part = final + ".part";
        InstallPayload.EnsureOrdinary(final);
        InstallPayload.EnsureOrdinary(part);
        token.ThrowIfCancellationRequested();
        if (file.Matches(final)) return final;
        // A mismatching finished file becomes the .part file, so its good blocks can survive
        // Resume. If both files exist, the .part is used and the final file is replaced at the
        // end.
        if (File.Exists(final) && !File.Exists(part)) File.Move(final, part);
        var buf = new byte[131072];
        using (var stream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, buf.Length)) {
            long have = Resume(stream, file, buf);
            string label = file.chunks == null ? "下载更新组件 " + file.name : "下载游戏资源";
            status(label);
            // Reset after Resume, so the reported speed counts only bytes from the network.
            totalRead = 0;
            elapsed.Restart();
            lastPulse = 0;
            Pulse(have, file.bytes, true);
            long end;
            for (; have < file.bytes; have = end) {
                // A file without chunks is fetched as one range and checked against its whole-file
                // hash. A chunked file is fetched one block at a time. have / Block is always a
                // valid index, because have starts on a block boundary and each pass advances to
                // the next boundary or to the end.
                end = file.chunks == null ? file.bytes : Math.Min(file.bytes, have + ReleaseFile.Block);
                string digest = file.chunks == null ? file.sha256 : file.chunks[(int)(have / ReleaseFile.Block)];
                // Allows six attempts per range. After a failure the partial range is cut off, and
                // the wait grows as 1000 << attempt, capped at 15000 ms, giving 1, 2, 4, 8 and 15
                // s. WaitOne returns true only when cancelled.
                for (int attempt = 0; ; attempt++) {
                    token.ThrowIfCancellationRequested();
                    try { ReadRange(file, stream, buf, have, end, digest); break; }
                    catch (Exception error) {
                        CloseResponse(error);
                        stream.SetLength(have);
                        stream.Position = have;
                        token.ThrowIfCancellationRequested();
                        if (attempt >= 5) throw;
                        SwitchRoute();
                        if (token.WaitHandle.WaitOne(Math.Min(15000, 1000 << attempt))) token.ThrowIfCancellationRequested();
                        status(label + "，正在重试");
                    }
                }
            }
            Pulse(file.bytes, file.bytes, true);
        }
        status("正在校验 " + file.name);
        // The whole file is hashed once more after all its blocks pass. On failure the .part file
        // stays in place for a later resume.
        if (!file.Matches(part)) throw new InvalidDataException("文件校验失败，已保留下载进度。");
        if (File.Exists(final)) File.Replace(part, final, null);
        else File.Move(part, final);
        return final;
    }

    /// <summary>
    /// The cache sits beside the install folder rather than inside it, so it does not count against
    /// Install's empty-folder check. It is named from the first 12 hex digits of the hash of the
    /// lowercased full path, so the same folder written in a different case maps to the same cache.
    /// </summary>
    internal static string CacheFor(string root) {
        var full = InstallPayload.CheckPath(root);
        string id;
        using (var sha = SHA256.Create())
            id = ReleaseFile.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(full.ToLowerInvariant()))).Substring(0, 12);
        var cache = Path.Combine(Directory.GetParent(full).FullName, ".fufu-download-" + id);
        InstallPayload.EnsureOrdinary(cache);
        return cache;
    }

    internal static long Need(string root, long bytes) {
        string path = Path.Combine(CacheFor(root), UpdateManifest.Resources);
        InstallPayload.EnsureOrdinary(path);
        InstallPayload.EnsureOrdinary(path + ".part");
        long have = File.Exists(path) ? new FileInfo(path).Length :
            File.Exists(path + ".part") ? new FileInfo(path + ".part").Length : 0;
        // A fixed reserve plus the resource bytes still missing. With bytes 10,000 and 4,000 on
        // disk the result is the reserve plus 6,000. Having more than bytes on disk clamps the
        // result to the reserve.
        return 37580963840L + Math.Max(0, bytes - Math.Min(bytes, have));
    }

    /// <summary>
    /// Returns false unless the manifest offers a newer launcher. The signed bytes are saved
    /// unchanged so the new process can verify the same manifest itself. The new process receives
    /// this PID and the play flag.
    /// </summary>
    internal bool SelfUpdate(UpdateManifest m, bool play) {
        if (m.launcher <= ReleaseInfo.Build) return false;
        string directory = Path.GetDirectoryName(Application.ExecutablePath);
        string folder = Path.Combine(directory, ".weldanix-" + Guid.NewGuid().ToString("N"));
        InstallPayload.EnsureOrdinary(folder);
        string exe = Download(m.Get("launcher.exe"), folder);
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), SignedData);
        File.WriteAllBytes(Path.Combine(folder, "manifest.sig"), Signature);
        token.ThrowIfCancellationRequested();
        Process.Start(new ProcessStartInfo(exe, "-replace " + Process.GetCurrentProcess().Id + (play ? " -play" : "")) { UseShellExecute = false, WorkingDirectory = folder });
        return true;
    }

    /// <summary>
    /// Runs from the hidden folder. The folder name must match the pattern, the stored manifest
    /// must verify, its launcher build must equal this Build, and this executable must match its
    /// hash. The old process must run from the parent folder with the expected product name; it is
    /// then signalled through the named event and given 30 s to exit.
    /// </summary>
    internal static void ReplaceLauncher(int pid, bool play) {
        string currentExe = Application.ExecutablePath;
        var folder = new FileInfo(currentExe).Directory;
        if (!Regex.IsMatch(folder.Name, "^\\.weldanix-[a-f0-9]{32}$") || folder.Parent == null)
            throw new IOException("启动器更新目录错误。");
        InstallPayload.EnsureOrdinary(currentExe);
        var manifest = UpdateManifest.Parse(File.ReadAllBytes(Path.Combine(folder.FullName, "manifest.json")),
            File.ReadAllBytes(Path.Combine(folder.FullName, "manifest.sig")));
        if (manifest.launcher != ReleaseInfo.Build || !manifest.Get("launcher.exe").Matches(currentExe))
            throw new IOException("启动器替换文件检查失败。");
        string target;
        using (var old = Process.GetProcessById(pid)) {
            target = old.MainModule.FileName;
            if (!Path.GetDirectoryName(target).Equals(folder.Parent.FullName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(FileVersionInfo.GetVersionInfo(target).ProductName, "FufuPC", StringComparison.Ordinal))
                throw new IOException("原启动器位置已改变。");
            using (var signal = EventWaitHandle.OpenExisting("Local\\FufuReady-" + pid)) signal.Set();
            if (!old.WaitForExit(30000)) throw new IOException("请关闭原启动器再重新更新。");
        }
        // File.Replace consumes its source, so a copy is moved into place and the running
        // executable stays where it is.
        string copy = Path.Combine(folder.FullName, "fufu-next.exe");
        File.Copy(currentExe, copy);
        string backup = Path.Combine(folder.FullName, "previous.exe");
        // The old launcher is kept as previous.exe and restored if the new file fails its hash
        // check or does not start.
        File.Replace(copy, target, backup);
        try {
            if (!manifest.Get("launcher.exe").Matches(target)) throw new IOException("新启动器校验失败。");
            Process.Start(new ProcessStartInfo(target, "-updated " + folder.Name + (play ? " -play" : "")) { UseShellExecute = false, WorkingDirectory = folder.Parent.FullName });
        } catch {
            File.Replace(backup, target, null);
            throw;
        }
    }

    /// <summary>
    /// Acts only on names that match the hidden-folder pattern and deletes only the listed files.
    /// The non-recursive delete leaves a folder that still holds other files, and I/O and access
    /// errors are ignored.
    /// </summary>
    internal static void CleanupLauncher(string name) {
        if (!Regex.IsMatch(name, "^\\.weldanix-[a-f0-9]{32}$")) return;
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        try {
            InstallPayload.EnsureOrdinary(folder);
            foreach (var file in new[] { "launcher.exe", "manifest.json", "manifest.sig", "previous.exe" })
                File.Delete(Path.Combine(folder, file));
            Directory.Delete(folder, false);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Returns false when the local patch already matches and only the receipt needed updating, and
    /// true after download and apply. A fresh install is refused in a folder that is not empty.
    /// </summary>
    internal bool Install(UpdateManifest m, string root) {
        root = InstallPayload.CheckPath(root);
        if (GamePaths.Running()) throw new IOException("游戏正在运行，已保留当前版本。退出游戏后再更新。");
        bool fresh = !InstallPayload.HasResources(root);
        var cache = CacheFor(root);
        var receipt = Path.Combine(root, ".fufu-release");
        InstallPayload.EnsureOrdinary(receipt);
        if (fresh && Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0)
            throw new IOException("目录中已有文件，请选择空目录或已有的客户端。");
        if (!fresh) {
            if (File.Exists(receipt)) {
                var record = File.ReadAllLines(receipt);
                long current;
                if (record.Length > 0 && long.TryParse(record[0], out current) && current > m.build)
                    throw new IOException("本机游戏版本更高，暂不回退。");
                if (record.Length >= 3 && record[2] != m.Get(UpdateManifest.Resources).sha256)
                    throw new IOException("基础资源版本已更换，请选空目录安装新版，原游戏会保留。");
            }
            if (InstallPayload.Ready(root) && m.VerifyPatch(root)) {
                if (!File.Exists(receipt) || File.ReadAllText(receipt) != m.ReceiptText)
                    File.WriteAllText(receipt, m.ReceiptText);
                status("已核对本机补丁，无需下载");
                return false;
            }
        }
        // A fresh install reserves Need's total; patching an existing client reserves 128 MiB.
        long need = fresh ? Need(root, m.Get(UpdateManifest.Resources).bytes) : 128L * 1048576;
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < need)
            throw new IOException("该磁盘可用空间不足。请预留 " + Math.Ceiling(need / 1073741824.0) + " GB 后重试。");
        foreach (var name in new[] { "7z.exe", "7z.dll", "app.7z" })
            Download(m.Get(name), cache);
        // The resource archive is fetched only for fresh installs and is deleted after Apply. A
        // failed delete is ignored.
        if (fresh) Download(m.Get(UpdateManifest.Resources), cache);
        token.ThrowIfCancellationRequested();
        InstallPayload.Apply(root, cache, fresh, status, m);
        if (fresh) {
            try { File.Delete(Path.Combine(cache, UpdateManifest.Resources)); }
            catch (IOException) { }
            // The game is already installed at this point, so a shortcut failure is reported
            // through status instead of being thrown.
            try { InstallPayload.CreateDesktopShortcut(Path.Combine(root, "soltemex.exe")); }
            catch (Exception error) { status("游戏已安装。未能创建快捷方式 " + error.Message); }
        }
        return true;
    }
}

/// <summary>
/// Build is the running launcher's own build, compared against the manifest's build and launcher
/// values. Key is the public key Parse uses to verify signatures.
/// </summary>
static class ReleaseInfo {
    public const long Build = 2026121401L;
    public static readonly string Key = Environment.GetEnvironmentVariable("FUFU_UPDATE_KEY") ??
        "<RSAKeyValue><Modulus>voKorTS//TDqQdPLlBgi9fxkRCiNjeBMI8Z98ZmsKEG0wE5DEKdR+k7GF7T3Mldb0+8CCjsGSFy1qcAoR0KC93HOIfypI3ZpwHB+rR4xtoFeQde7V+OhPx8bprqyf2MUSNjqvC8Cz/8NHNxGLS9pwBuEOP1FhpKzr5RNT5JbIYUc1JTksEk0oT4I8aOzSCaghCrj+f//y+IxD0714m+DGrcaz9HXKingPyxo9M0ySBFsMKjD50j7GMYACp8alxGeWNRKX/EBnxh/Zl61Lg3gF9yblEgyD3zMrAyjY8fgQUG6LENTSftpC+AsX7PHuWsqxyDBDB80BJEpyktCoq6PIUbt0ZEaaHMzkCcZ2AkiVu5aJMsswvUa6+v5xCILZTK/lCMMNAjyN9jZc8vsrfCZdLjMde5tKS9IG9xDwt7dwQoWAvzpq7+6YLrQ4ToG6U/EsM+GZJKMGjJTit31Jci4+VYLPcwa3k6LYcMTk2QbO1MCijND4g3XMc8y8KHbwNsx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}

/// <summary>
/// Lays the downloaded archives out as a client and keeps every path the updater touches ordinary.
/// A client holds soltemex.exe and the patch files at its root, the base resources in resources\
/// and the receipt .fufu-release.
/// </summary>
static class InstallPayload {
    /// <summary>
    /// A patch path must stay inside the client: no ':' and no empty, "." or ".." segment between
    /// '/' and '\', which also refuses every rooted path, and no character the file system forbids
    /// in a name.
    /// </summary>
    internal static bool IsPatch(string name) {
        if (string.IsNullOrEmpty(name) || name.IndexOf(':') >= 0) return false;
        foreach (var part in name.Split('/', '\\'))
            if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Throws when the path exists and is a link or junction, so no write is redirected elsewhere.
    /// A missing path passes.
    /// </summary>
    internal static void EnsureOrdinary(string path) {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("不支持链接或连接点：" + path);
    }

    /// <summary>
    /// Returns the full path without a trailing separator. An empty entry, a drive or file-system
    /// root (the cache lies beside the folder, so it needs a parent), a file and a link are refused.
    /// </summary>
    internal static string CheckPath(string root) {
        if (string.IsNullOrWhiteSpace(root)) throw new IOException("请选择安装目录。");
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (full == Path.GetPathRoot(full + Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            throw new IOException("不能安装到磁盘根目录，请选择其中的文件夹。");
        if (File.Exists(full)) throw new IOException("安装位置是一个文件，请选择文件夹。");
        EnsureOrdinary(full);
        return full;
    }

    internal static bool HasResources(string root) {
        var resources = Path.Combine(root, "resources");
        return Directory.Exists(resources) && Directory.GetFileSystemEntries(resources).Length > 0;
    }

    internal static bool Ready(string root) { return HasResources(root) && File.Exists(Path.Combine(root, "soltemex.exe")); }

    /// <summary>
    /// Unpacks with the downloaded 7z.exe (7z.dll lies beside it): the resource archive first on a
    /// fresh install, then app.7z. The result must be a ready client whose patch matches the
    /// manifest before the receipt is written.
    /// </summary>
    internal static void Apply(string root, string cache, bool fresh, Action<string> status, UpdateManifest manifest) {
        Directory.CreateDirectory(root);
        foreach (var archive in fresh ? new[] { UpdateManifest.Resources, "app.7z" } : new[] { "app.7z" }) {
            status("正在解压 " + archive);
            var start = new ProcessStartInfo(Path.Combine(cache, "7z.exe"), "x -y \"-o" + root + "\" \"" + Path.Combine(cache, archive) + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cache };
            using (var unpack = Process.Start(start)) {
                unpack.WaitForExit();
                if (unpack.ExitCode != 0) throw new IOException("解压 " + archive + " 失败，错误码 " + unpack.ExitCode + "。");
            }
        }
        if (!Ready(root) || !manifest.VerifyPatch(root)) throw new InvalidDataException("安装后的游戏文件与版本清单不符。");
        var receipt = Path.Combine(root, ".fufu-release");
        EnsureOrdinary(receipt);
        File.WriteAllText(receipt, manifest.ReceiptText);
    }

    /// <summary>
    /// Writes an Internet Shortcut that opens the exe, a form that needs no COM.
    /// </summary>
    internal static void CreateDesktopShortcut(string exe) {
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "第一国度.url");
        EnsureOrdinary(link);
        File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
    }
}

/// <summary>
/// The game process and the install folder, which is kept under HKCU because the restart after a
/// self-update passes only the hidden folder's name.
/// </summary>
static class GamePaths {
    const string Key = "Software\\WeldaNix";
    internal static bool Running() {
        var found = Process.GetProcessesByName("soltemex");
        foreach (var process in found) process.Dispose();
        return found.Length > 0;
    }

    internal static string Root {
        get { using (var key = Registry.CurrentUser.OpenSubKey(Key)) return key == null ? "" : key.GetValue("Root") as string ?? ""; }
        set { using (var key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("Root", value); }
    }
}

/// <summary>
/// The launcher window. 更新 and 开始游戏 run Work on a background thread, every callback reaches
/// the window through BeginInvoke, and 取消 or closing the window cancels the running action.
/// </summary>
sealed class LauncherForm : Form {
    readonly TextBox folder = new TextBox { Left = 12, Top = 14, Width = 420 };
    readonly Button browse = new Button { Text = "浏览…", Left = 440, Top = 12, Width = 100 };
    readonly Button update = new Button { Text = "更新", Left = 12, Top = 48, Width = 100 };
    readonly Button play = new Button { Text = "开始游戏", Left = 120, Top = 48, Width = 100 };
    readonly Button cancel = new Button { Text = "取消", Left = 228, Top = 48, Width = 100, Enabled = false };
    readonly Label state = new Label { Left = 12, Top = 86, Width = 528, Height = 36, Text = "请选择安装目录，然后更新或开始游戏。" };
    readonly ProgressBar bar = new ProgressBar { Left = 12, Top = 126, Width = 528, Maximum = 1000 };
    readonly Label speed = new Label { Left = 12, Top = 158, Width = 528 };
    CancellationTokenSource work;

    internal LauncherForm(bool playNow) {
        Text = "FufuPC";
        ClientSize = new System.Drawing.Size(552, 184);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Controls.AddRange(new Control[] { folder, browse, update, play, cancel, state, bar, speed });
        folder.Text = GamePaths.Root;
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        };
        update.Click += delegate { Act(false); };
        play.Click += delegate { Act(true); };
        cancel.Click += delegate { work.Cancel(); };
        FormClosing += delegate { if (work != null) work.Cancel(); };
        if (playNow) Shown += delegate { Act(true); };
    }

    /// <summary>
    /// Starts one action; the controls stay locked until it ends, and a failure ends in the status
    /// line.
    /// </summary>
    void Act(bool start) {
        work = new CancellationTokenSource();
        var token = work.Token;
        string root = folder.Text;
        Busy(true);
        new Thread(delegate() {
            try { Work(root, start, token); }
            catch (OperationCanceledException) { Say("已取消。"); }
            catch (Exception error) { Say(error.Message); }
            finally { Post(delegate { work.Dispose(); work = null; Busy(false); }); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Checks and remembers the folder, checks the manifest, hands over to a newer launcher, installs
    /// or patches the client and, with start, runs the game from its folder.
    /// </summary>
    internal void Work(string root, bool start, CancellationToken token) {
        root = InstallPayload.CheckPath(root);
        GamePaths.Root = root;
        var online = new OnlineUpdate(Say, Show, token);
        var manifest = online.Check();
        // The new launcher sets this event from ReplaceLauncher and then waits for this process to
        // exit, so the window closes once it is set.
        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\FufuReady-" + Process.GetCurrentProcess().Id)) {
            if (online.SelfUpdate(manifest, start)) {
                Say("正在更新启动器");
                WaitHandle.WaitAny(new[] { ready, token.WaitHandle });
                token.ThrowIfCancellationRequested();
                Post(Close);
                return;
            }
        }
        if (!InstallPayload.HasResources(root) && !online.ResourceAvailable(manifest.Get(UpdateManifest.Resources)))
            throw new IOException("游戏资源尚未发布，请稍后再试。");
        if (online.Install(manifest, root)) Say("游戏已更新。");
        if (!start) return;
        Say("正在启动游戏");
        Process.Start(new ProcessStartInfo(Path.Combine(root, "soltemex.exe")) { UseShellExecute = false, WorkingDirectory = root }).Dispose();
    }

    void Busy(bool on) {
        folder.Enabled = browse.Enabled = update.Enabled = play.Enabled = !on;
        cancel.Enabled = on;
        if (on) { bar.Value = 0; speed.Text = ""; }
    }

    void Say(string text) { Post(delegate { state.Text = text; }); }

    void Show(long amount, long full, double rate) {
        Post(delegate {
            bar.Value = full > 0 ? (int)(amount * 1000 / full) : 0;
            speed.Text = string.Format("{0:F1} / {1:F1} MB    {2:F1} MB/s", amount / 1048576.0, full / 1048576.0, rate / 1048576.0);
        });
    }

    /// <summary>
    /// A window that is already closed drops the call.
    /// </summary>
    void Post(MethodInvoker action) {
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }
}

static class Program {
    /// <summary>
    /// -replace PID [-play] runs in the downloaded launcher and hands over to it. -updated NAME
    /// [-play] runs in the replaced launcher: it removes the hidden folder and opens the window.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        bool play = args.Length > 2 && args[2] == "-play";
        if (args.Length > 1 && args[0] == "-replace") {
            try { OnlineUpdate.ReplaceLauncher(int.Parse(args[1]), play); }
            catch (Exception error) { MessageBox.Show(error.Message, "FufuPC", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            return;
        }
        if (args.Length > 1 && args[0] == "-updated") OnlineUpdate.CleanupLauncher(args[1]);
        Application.Run(new LauncherForm(play && args[0] == "-updated"));
    }
}
}
