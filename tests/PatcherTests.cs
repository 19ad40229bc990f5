/*
 * Runs Patcher end to end against a PatchServer listener on the loopback address. Each test
 * instance gets its own temp tree: src holds files to publish, www is the served root and game is
 * the install target. It also gets its own listener on a free port, and Dispose removes all of it.
 * Tests publish content with PatchServer.Publish or hand-written manifests, then call
 * GetLatestAsync, UpdateAsync or UpdateLauncherAsync and check the files on disk and serverLog.
 * Each serverLog line starts with the status code and the requested path. xUnit builds a new
 * instance per test, so no state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LordOfSeaLauncher.Stubs;
using Xunit;

namespace LordOfSeaLauncher.Tests
{
    /// <summary>Patcher, yama sunucusu stand-in'ine karşı: her test kendi klasörü ve sunucusuyla.</summary>
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// A random GUID in the folder name keeps one run's files apart from any other's.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "los-test-" + Guid.NewGuid().ToString("N"));
        private readonly string src;
        private readonly string www;
        private readonly string game;
        private readonly StringWriter serverLog = new StringWriter();
        private readonly HttpListener server;
        private readonly string baseUrl;
        /// <summary>
        /// One client shared by every Patcher a test creates, disposed with the test.
        /// </summary>
        private readonly HttpClient http = new HttpClient();

        public PatcherTests()
        {
            src = Path.Combine(root, "src");
            www = Path.Combine(root, "www");
            game = Path.Combine(root, "game");
            Directory.CreateDirectory(www);
            // Binding port 0 lets the OS pick a free port, which is read back and released so the
            // HTTP listener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            // Serve returns the started listener. Closing it in Dispose makes the accept loop's
            // GetContext throw, which ends that thread.
            server = PatchServer.Serve(www, port, serverLog);
        }

        public void Dispose()
        {
            server.Close();
            http.Dispose();
            // Cleanup failures are ignored, so a file still held open does not fail a test that
            // passed.
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// Records every report at once, without a synchronization context; the lock covers reports
        /// arriving from more than one thread when downloads overlap.
        /// </summary>
        private sealed class Collect : IProgress<PatchProgress>
        {
            public readonly List<PatchProgress> Reports = new List<PatchProgress>();
            public void Report(PatchProgress p) { lock (Reports) Reports.Add(p); }
        }

        /// <summary>
        /// The fixed seed makes the bytes repeatable, so the same seed always gives the same
        /// content and the same hash.
        /// </summary>
        private static byte[] Random(int n, int seed)
        {
            byte[] b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Lowercase hex SHA-256, the same form the server uses in object names and the patcher
        /// uses in partial file names.
        /// </summary>
        private static string Hex(byte[] b)
        {
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>src klasörünü yalnız verilen dosyalarla doldurup yayımlar.</summary>
        private void Publish(string version, Dictionary<string, byte[]> files)
        {
            // src is wiped so files from an earlier publish are not carried over. www is not
            // wiped, so objects from earlier versions are still served.
            if (Directory.Exists(src)) Directory.Delete(src, true);
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                string p = Path.Combine(src, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, f.Value);
            }
            PatchServer.Publish(src, www, version, "LordOfSea.exe", null, null, null);
        }

        /// <summary>Elle yazılmış bir manifesti, hash'i doğru ve imzalı bir latest.json ile yayımlar.</summary>
        private void PublishManifest(string latestVersion, GameManifest m)
        {
            byte[] manifestBytes = Encoding.UTF8.GetBytes(Json.Write(m));
            File.WriteAllBytes(Path.Combine(www, "manifest.json"), manifestBytes);
            // Writes only the manifest, with no objects behind it. Its hash in the signed
            // latest.json is correct, so only the manifest's content decides the outcome.
            PatchServer.WriteLatest(www, new LatestInfo { Version = latestVersion, Manifest = "manifest.json", ManifestSha256 = Hex(manifestBytes) });
        }

        private Patcher NewPatcher(int speedLimitMBps = 0)
        {
            return new Patcher(http, baseUrl, game, speedLimitMBps);
        }

        /// <summary>
        /// A new Patcher for each call, with no speed limit, so each update starts from what is on
        /// disk.
        /// </summary>
        private async Task<PatchResult> Update(bool fullVerify = false, Collect progress = null)
        {
            Patcher p = NewPatcher();
            return await p.UpdateAsync(await p.GetLatestAsync(CancellationToken.None), fullVerify,
                progress ?? new Collect(), CancellationToken.None);
        }

        private string Local(string rel)
        {
            return Path.Combine(game, rel);
        }

        [Fact]
        public async Task InstallsIntoEmptyFolderThenUpdatesChangedAndDroppedFiles()
        {
            byte[] exe = Random(3000, 1);
            // 20,000 repeats of a six-byte word (120,000 bytes) compress far smaller, so this file
            // is stored gzipped and its request path ends in .gz.
            byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("deniz ", 20000)));
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", exe }, { "data/text.txt", text }, { "data/old.bin", Random(500, 2) } });
            Collect progress = new Collect();

            PatchResult r1 = await Update(false, progress);

            // All three files are new on an empty folder, so all three count as downloaded.
            Assert.Equal(3, r1.Downloaded);
            Assert.Equal(Local("LordOfSea.exe"), r1.ExePath);
            Assert.Equal(exe, File.ReadAllBytes(Local("LordOfSea.exe")));
            Assert.Equal(text, File.ReadAllBytes(Local("data/text.txt")));
            Assert.Contains(serverLog.ToString().Split('\n'), l => l.StartsWith("200 objects/") && l.Trim().EndsWith(".gz"));
            Assert.Equal("1.0", NewPatcher().InstalledVersion);
            // The last download report must show every byte and all three files done.
            PatchProgress last = progress.Reports.Last(p => p.Phase == PatchPhase.Downloading);
            Assert.Equal(last.Total, last.Done);
            Assert.Equal(3, last.FilesDone);

            byte[] text2 = Encoding.UTF8.GetBytes("yeni sürüm");
            // Aynı içerikli iki dosya aynı anda, boş dosya da ayrıca indirilir.
            byte[] pak = Random(4 * 1024 * 1024, 3);
            // Version 2.0 keeps the exe, changes text.txt, adds two identical pak files and an
            // empty file, and drops old.bin.
            Publish("2.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", exe }, { "data/text.txt", text2 }, { "data/a.pak", pak }, { "data/b.pak", pak }, { "data/bos.txt", new byte[0] } });

            PatchResult r2 = await Update();

            // 4 = text.txt + a.pak + b.pak + bos.txt; the unchanged exe is not counted.
            Assert.Equal(4, r2.Downloaded);
            Assert.Equal(text2, File.ReadAllBytes(Local("data/text.txt")));
            Assert.Equal(pak, File.ReadAllBytes(Local("data/b.pak")));
            // Aynı nesne iki kez, denemeler çakışmadan istenir.
            Assert.Equal(2, serverLog.ToString().Split('\n').Count(l => l.Contains(Hex(pak))));
            Assert.Empty(File.ReadAllBytes(Local("data/bos.txt")));
            // A file missing from the new manifest is removed from the install.
            Assert.False(File.Exists(Local("data/old.bin")));
            Assert.Equal("2.0", NewPatcher().InstalledVersion);
        }

        [Fact]
        public async Task RefusesUnsignedOrTamperedLatest()
        {
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", Random(100, 1) } });
            string path = Path.Combine(www, "latest.json");
            LatestInfo signed = Json.Parse<LatestInfo>(File.ReadAllText(path));

            foreach (Action<LatestInfo> tamper in new Action<LatestInfo>[] {
                i => i.Notice = "sahte duyuru",
                i => i.Version = "9.9",
                i => i.Sig = null,
                i => i.Sig = "bu base64 değil!",
                i => i.Sig = Convert.ToBase64String(new byte[256]) })
            {
                // Each case starts from a fresh copy of the signed info, so exactly one thing
                // differs. A changed notice or version no longer matches the signed text, and a
                // null signature is missing. A non-Base64 signature cannot be decoded, and 256
                // zero bytes decode but do not verify.
                LatestInfo copy = Json.Parse<LatestInfo>(Json.Write(signed));
                tamper(copy);
                File.WriteAllText(path, Json.Write(copy));
                await Assert.ThrowsAsync<UntrustedUpdateException>(() => NewPatcher().GetLatestAsync(CancellationToken.None));
            }
        }

        [Fact]
        public async Task RefusesManifestThatDoesNotMatchSignedHashOrVersion()
        {
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", Random(100, 1) } });
            // One extra byte changes the manifest's SHA-256, so it no longer matches
            // ManifestSha256 in the signed latest.json.
            File.AppendAllText(Path.Combine(www, "manifest.json"), " ");
            UntrustedUpdateException hash = await Assert.ThrowsAsync<UntrustedUpdateException>(() => Update());
            Assert.Contains("hash", hash.Message);

            GameManifest m = Json.Parse<GameManifest>(File.ReadAllText(Path.Combine(www, "manifest.json")));
            m.Version = "0.9";
            // Re-signed with the correct hash, but the manifest says 0.9 while latest says 1.0.
            PublishManifest("1.0", m);
            UntrustedUpdateException version = await Assert.ThrowsAsync<UntrustedUpdateException>(() => Update());
            Assert.Contains("sürüm", version.Message);
            // After both refusals the install folder has not been created.
            Assert.False(Directory.Exists(game));
        }

        [Fact]
        public async Task RejectsUnsafeManifestPathsAndHashes()
        {
            // 64 hex characters, so the hash is well formed and only the path is at fault.
            string hash = new string('a', 64);
            // Each of these must be refused: a parent escape, an absolute path, a backslash, a
            // drive-relative name, an empty segment, a dot segment, and a path into the launcher's
            // own .launcher folder.
            foreach (string bad in new[] { "../kacak.txt", "/etc/kacak", "data\\a.txt", "c:kacak", "data//a.txt", "./a.txt", ".launcher/state.json" })
            {
                PublishManifest("1.0", new GameManifest
                {
                    Version = "1.0", Exe = "LordOfSea.exe",
                    Files = { new ManifestFile { Path = "LordOfSea.exe", Size = 1, Sha256 = hash }, new ManifestFile { Path = bad, Size = 1, Sha256 = hash } }
                });
                InvalidDataException e = await Assert.ThrowsAsync<InvalidDataException>(() => Update());
                Assert.Contains("geçersiz dosya yolu", e.Message);
            }

            // One hash is too short; the other has the right length but characters outside hex.
            foreach (string badHash in new[] { "abc", new string('g', 64) })
            {
                PublishManifest("1.0", new GameManifest { Version = "1.0", Exe = "LordOfSea.exe", Files = { new ManifestFile { Path = "LordOfSea.exe", Size = 1, Sha256 = badHash } } });
                InvalidDataException e = await Assert.ThrowsAsync<InvalidDataException>(() => Update());
                Assert.Contains("geçersiz hash", e.Message);
            }

            // An Exe that names no file in the manifest is refused as invalid data.
            PublishManifest("1.0", new GameManifest { Version = "1.0", Exe = "Yok.exe", Files = { new ManifestFile { Path = "LordOfSea.exe", Size = 1, Sha256 = hash } } });
            await Assert.ThrowsAsync<InvalidDataException>(() => Update());
        }

        [Fact]
        public async Task PauseKeepsPartialDownloadAndResumeContinuesWithRange()
        {
            byte[] big = Random(3 * 1024 * 1024, 3);
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", big } });
            // A 1 MB/s limit stretches the 3 MB file to about three seconds, so the cancel lands
            // partway through it.
            Patcher limited = NewPatcher(1);
            LatestInfo latest = await limited.GetLatestAsync(CancellationToken.None);
            CancellationTokenSource cts = new CancellationTokenSource();
            Progress<PatchProgress> cancelMidway = new Progress<PatchProgress>(p =>
            {
                // Cancels once more than 256 KiB has arrived.
                if (p.Phase == PatchPhase.Downloading && p.Done > 256 * 1024) cts.Cancel();
            });

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => limited.UpdateAsync(latest, false, cancelMidway, cts.Token));
            // The partial download is kept under the install folder at .launcher/dl/<sha256>.dl.
            string partial = Path.Combine(game, ".launcher", "dl", Hex(big) + ".dl");
            long kept = new FileInfo(partial).Length;
            // Strictly between empty and complete, so the cancel really came partway through the
            // file.
            Assert.InRange(kept, 1, big.Length - 1);
            // A paused first install records no installed version.
            Assert.Null(limited.InstalledVersion);

            Collect progress = new Collect();
            await Update(false, progress);

            Assert.Equal(big, File.ReadAllBytes(Local("LordOfSea.exe")));
            Assert.Contains("206 objects/", serverLog.ToString());
            // The server log must show a 206 request starting at exactly the kept byte count.
            Assert.Contains("@" + kept, serverLog.ToString());
            // The first download report of the resumed run already counts the bytes kept from
            // before.
            Assert.Equal(kept, progress.Reports.First(p => p.Phase == PatchPhase.Downloading).Done);
        }

        [Fact]
        public async Task QuickScanTrustsCacheButFullVerifyRedownloadsDamagedFile()
        {
            byte[] exe = Random(5000, 4);
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", exe } });
            await Update();
            string path = Local("LordOfSea.exe");
            // Mono sets mtime to the microsecond only, so a whole second is used and cached first.
            DateTime mtime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The first update runs only to record this write time in the launcher's cache.
            File.SetLastWriteTimeUtc(path, mtime);
            await Update();
            byte[] damaged = (byte[])exe.Clone();
            // Flipping one byte keeps the length; the write time is set back below, so nothing the
            // quick scan looks at has changed.
            damaged[10] ^= 0xFF;
            File.WriteAllBytes(path, damaged);
            File.SetLastWriteTimeUtc(path, mtime);

            // The quick scan keeps the damaged file, while the full verify hashes it, fetches it
            // again and restores the right bytes.
            Assert.Equal(0, (await Update()).Downloaded);
            Assert.Equal(1, (await Update(fullVerify: true)).Downloaded);
            Assert.Equal(exe, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task FailedIntegrityCheckIsRetriedThenRefused()
        {
            byte[] exe = Random(5000, 5);
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", exe } });
            // Objects live at objects/<first two hex digits>/<full hash>. Other bytes of the same
            // length make every download fail its hash check.
            string obj = Path.Combine(www, "objects", Hex(exe).Substring(0, 2), Hex(exe));
            File.WriteAllBytes(obj, Random(5000, 6));

            InvalidDataException e = await Assert.ThrowsAsync<InvalidDataException>(() => Update());

            Assert.Contains("bütünlük", e.Message);
            // Four requests for the object: the first attempt plus three retries before the
            // patcher gives up.
            Assert.Equal(4, serverLog.ToString().Split('\n').Count(l => l.StartsWith("200 objects/")));
            // A file that never passed its check is not installed.
            Assert.False(File.Exists(Local("LordOfSea.exe")));
        }

        [Fact]
        public async Task NotEnoughSpaceIsRefusedBeforeDownloading()
        {
            PublishManifest("1.0", new GameManifest
            {
                Version = "1.0", Exe = "LordOfSea.exe",
                Files = { new ManifestFile { Path = "LordOfSea.exe", Size = 1L << 55, Sha256 = new string('a', 64) } }
            });

            NotEnoughSpaceException e = await Assert.ThrowsAsync<NotEnoughSpaceException>(() => Update());

            Assert.True(e.Needed > e.Free);
            // The refusal comes before any object is requested.
            Assert.DoesNotContain("objects/", serverLog.ToString());
        }

        [Fact]
        public async Task SpeedLimitThrottlesDownloads()
        {
            Publish("1.0", new Dictionary<string, byte[]> { { "LordOfSea.exe", Random(3 * 1024 * 1024, 7) } });
            Patcher p = NewPatcher(1);
            LatestInfo latest = await p.GetLatestAsync(CancellationToken.None);
            Stopwatch sw = Stopwatch.StartNew();

            await p.UpdateAsync(latest, false, new Collect(), CancellationToken.None);

            // At 1 MB/s, 3 MB takes about 3 s, and the 2 s bound leaves slack for timing.
            Assert.True(sw.Elapsed > TimeSpan.FromSeconds(2), "1 MB/s ile 3 MB " + sw.Elapsed + " sürdü");
        }

        [Fact]
        public async Task LauncherSelfUpdateReplacesExeOnlyWhenVerified()
        {
            byte[] oldExe = Random(800, 8);
            byte[] newExe = Random(900, 9);
            string newFile = Path.Combine(root, "LordOfSeaLauncher.exe");
            Directory.CreateDirectory(root);
            File.WriteAllBytes(newFile, newExe);
            Directory.CreateDirectory(src);
            File.WriteAllBytes(Path.Combine(src, "LordOfSea.exe"), Random(100, 1));
            // Publishes the new launcher as version 1.1 next to the game files.
            PatchServer.Publish(src, www, "1.0", "LordOfSea.exe", null, newFile, "1.1");
            string exePath = Path.Combine(root, "installed", "LordOfSeaLauncher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exePath));
            File.WriteAllBytes(exePath, oldExe);
            Patcher p = NewPatcher();
            LatestInfo latest = await p.GetLatestAsync(CancellationToken.None);

            // A launcher already at 1.1 gets false and is left alone.
            Assert.False(await p.UpdateLauncherAsync(latest, "1.1", exePath, CancellationToken.None));
            // The served launcher is replaced with other bytes of the same size, so its hash no
            // longer matches the signed one; the update is refused and the installed exe stays as
            // it was.
            File.WriteAllBytes(Path.Combine(www, "launcher", "1.1", "LordOfSeaLauncher.exe"), Random(900, 10));
            await Assert.ThrowsAsync<UntrustedUpdateException>(() => p.UpdateLauncherAsync(latest, "1.0", exePath, CancellationToken.None));
            Assert.Equal(oldExe, File.ReadAllBytes(exePath));

            File.WriteAllBytes(Path.Combine(www, "launcher", "1.1", "LordOfSeaLauncher.exe"), newExe);
            // With the genuine file restored, the exe is replaced, and the previous one is kept
            // beside it with an .old suffix.
            Assert.True(await p.UpdateLauncherAsync(latest, "1.0", exePath, CancellationToken.None));
            Assert.Equal(newExe, File.ReadAllBytes(exePath));
            Assert.Equal(oldExe, File.ReadAllBytes(exePath + ".old"));
        }
    }
}
