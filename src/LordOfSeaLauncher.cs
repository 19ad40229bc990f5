/*
 * Keeps a game directory in step with a server, using a signed latest.json that names a manifest
 * by URL and SHA-256, and a manifest that lists every file by relative path, size and content
 * hash. GetLatestAsync fetches latest.json, checks it and passes it to Signature.VerifyLatest. The
 * caller then gives the result to UpdateLauncherAsync, which may swap the launcher executable, and
 * to UpdateAsync. UpdateAsync scans local files, downloads missing or changed ones in parallel as
 * content-addressed objects (optionally gzip-compressed), verifies them and moves them into place.
 * A state.json under the .launcher folder records each file's size, write time and hash so later
 * scans can skip rehashing, and it gets a version only after a complete run. Interrupted downloads
 * leave .dl part files, which the next attempt resumes with HTTP Range requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Windows.Forms;

namespace LordOfSeaLauncher
{
    /// <summary>latest.json: sürüm, manifest adresi + manifest SHA-256'sı + isteğe bağlı launcher bilgisi + imza.</summary>
    [System.Runtime.Serialization.DataContract]
    public class LatestInfo
    {
        /// <summary>
        /// GetLatestAsync requires Version and Manifest to be non-empty. Every field that
        /// CanonicalText reads is covered by the signature, while Sig itself is not part of that
        /// text.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string Version;

        [System.Runtime.Serialization.DataMember(Name = "manifest")]
        public string Manifest;
        /// <summary>
        /// UpdateAsync compares the downloaded manifest's hash with this value, ignoring case. When
        /// the value is missing, that comparison is against null and always fails.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "manifestSha256", EmitDefaultValue = false)]
        public string ManifestSha256;

        /// <summary>Launcher güncellemesi — yalnız sunucu ilan ederse.</summary>
        [System.Runtime.Serialization.DataMember(Name = "launcher", EmitDefaultValue = false)]
        public LauncherInfo Launcher;

        /// <summary>Kısa duyuru metni.</summary>
        [System.Runtime.Serialization.DataMember(Name = "notice", EmitDefaultValue = false)]
        public string Notice;

        /// <summary>Üstteki alanların imzası.</summary>
        [System.Runtime.Serialization.DataMember(Name = "sig", EmitDefaultValue = false)]
        public string Sig;

        /// <summary>İmzalanan canonical metin.</summary>
        public string CanonicalText()
        {
            // Builds the exact signed text: a fixed header line, then one key=value line per
            // field, joined with "\n" and with no trailing newline. Null fields leave nothing
            // after the "=", hashes are lower-cased, and a missing launcher section gives empty
            // launcher values and "launcher.size=0". For example, Version "1.2" with no launcher
            // yields a "version=1.2" line and that zero size line. Any change to the order, keys
            // or formatting changes the signed text.
            LauncherInfo launcher = Launcher;
            return string.Join("\n", new[] {
                "LOS-PATCH-v1",
                "version=" + Version,
                "manifest=" + Manifest,
                "manifestSha256=" + (ManifestSha256 ?? "").ToLowerInvariant(),
                "launcher.version=" + (launcher != null ? launcher.Version : null),
                "launcher.url=" + (launcher != null ? launcher.Url : null),
                "launcher.sha256=" + ((launcher != null ? launcher.Sha256 : null) ?? "").ToLowerInvariant(),
                "launcher.size=" + (launcher != null ? launcher.Size : 0L).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "notice=" + Notice
            });
        }
    }

    /// <summary>latest.json içindeki launcher bölümü.</summary>
    [System.Runtime.Serialization.DataContract]
    public class LauncherInfo
    {
        /// <summary>
        /// Url is fetched through GetBytesAsync, so it may be relative to the patcher's base URL or
        /// absolute. The downloaded bytes must match Size and Sha256 exactly.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string Version;

        [System.Runtime.Serialization.DataMember(Name = "url")]
        public string Url;

        [System.Runtime.Serialization.DataMember(Name = "sha256")]
        public string Sha256;

        [System.Runtime.Serialization.DataMember(Name = "size")]
        public long Size;
    }

    /// <summary>Oyunun sunucudaki manifesti (manifest.json)</summary>
    [System.Runtime.Serialization.DataContract]
    public class GameManifest
    {
        /// <summary>
        /// Exe must be a safe relative path that also appears among Files. Version must equal the
        /// version in latest.json. Validate and UpdateAsync enforce both rules.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string Version;

        [System.Runtime.Serialization.DataMember(Name = "exe")]
        public string Exe;

        [System.Runtime.Serialization.DataMember(Name = "files")]
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    /// <summary>
    /// One entry per installed file. Path uses forward slashes relative to the game directory.
    /// Sha256 is the hash of the uncompressed content and also names the server object and the
    /// local part files.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ManifestFile
    {
        [System.Runtime.Serialization.DataMember(Name = "path")]
        public string Path;

        [System.Runtime.Serialization.DataMember(Name = "size")]
        public long Size;

        [System.Runtime.Serialization.DataMember(Name = "sha256")]
        public string Sha256;

        /// <summary>&gt;0 → <c>objects/ab/hash.gz</c>, indirilen bayt bu.</summary>
        [System.Runtime.Serialization.DataMember(Name = "gz")]
        public long Gz;

        /// <summary>
        /// Bytes actually transferred for this entry. The space check, the progress totals and the
        /// resume length limit all use this value.
        /// </summary>
        public long DownloadSize { get { return Gz > 0 ? Gz : Size; } }

        /// <summary>İçerik adresli nesnenin göreli URL yolu.</summary>
        public string ObjectUrl
        {
            // Example: a hash beginning "ab" with Gz 500 gives "objects/ab/<hash>.gz". With Gz 0
            // the path is the same without ".gz". The hash is used with its case as given.
            get { return "objects/" + Sha256.Substring(0, 2) + "/" + Sha256 + (Gz > 0 ? ".gz" : ""); }
        }
    }

    /// <summary>Yerel durum (<c>state.json</c>): kurulu sürüm + eldeki dosyaların
    /// ölçüsü/zaman damgası/özeti — değişmeyen dosyaların yeniden hesaplanmasını önler.</summary>
    [System.Runtime.Serialization.DataContract]
    public class LocalState
    {
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string Version;

        /// <summary>
        /// Keys are manifest paths compared without regard to case. LoadState copies loaded entries
        /// into a new dictionary with this same comparer.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "files")]
        public Dictionary<string, LocalFile> Files =
            new Dictionary<string, LocalFile>(StringComparer.OrdinalIgnoreCase);
    }

    [System.Runtime.Serialization.DataContract]
    public class LocalFile
    {
        /// <summary>
        /// Size and MTimeUtcTicks form the cache key that Inspect compares with the file on disk.
        /// When both match and no full verify is requested, Sha256 is reused without rehashing.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "size")]
        public long Size;

        /// <summary>UTC ticks — disk LastWriteTimeUtc ile kıyaslanır</summary>
        [System.Runtime.Serialization.DataMember(Name = "mtime")]
        public long MTimeUtcTicks;

        [System.Runtime.Serialization.DataMember(Name = "sha256")]
        public string Sha256;
    }

    /// <summary>
    /// JSON okuma/yazma (UseSimpleDictionaryFormat: sözlükler düz JSON nesnesi olarak yazılır).
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// One settings object is shared, and each call builds a new serializer for T.
        /// UseSimpleDictionaryFormat writes the LocalState file map as an object keyed by path
        /// instead of a key/value array.
        /// </summary>
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        /// <summary>
        /// Decodes the string as UTF-8 and deserializes it. Callers handle a malformed input
        /// differently: GetLatestAsync wraps the error, UpdateAsync lets the manifest error
        /// propagate, and LoadState swallows it.
        /// </summary>
        public static T Parse<T>(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(T), Settings);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)ser.ReadObject(ms);
        }

        public static string Write<T>(T obj)
        {
            var ser = new DataContractJsonSerializer(typeof(T), Settings);
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    /// <summary>Güncellemenin aşaması.</summary>
    public enum PatchPhase
    {
        /// <summary>
        /// UpdateAsync reports these phases in order. FetchingList comes once, Checking before each
        /// file, Downloading as bytes arrive and as files finish, and Finalizing once after all
        /// downloads succeed.
        /// </summary>
        FetchingList,
        Checking,
        Downloading,
        Finalizing
    }

    /// <summary>
    /// During Checking, Done and Total count manifest bytes scanned. During Downloading they count
    /// object bytes, and Done can move backwards when a failed or restarted object is taken back.
    /// FetchingList and Finalizing reports leave every counter at zero.
    /// </summary>
    public class PatchProgress
    {
        public PatchPhase Phase;

        /// <summary>İşlenen bayt</summary>
        public long Done;
        public long Total;

        /// <summary>Kontrol edilen/indirilen dosya sayısı</summary>
        public int FilesDone;
        public int FilesTotal;
    }

    /// <summary>
    /// Downloaded counts the files fetched in this run. DownloadedBytes sums their download sizes,
    /// including bytes resumed from earlier runs.
    /// </summary>
    public class PatchResult
    {
        public string Version;
        public string ExePath;
        public int Downloaded;
        public long DownloadedBytes;
    }

    /// <summary>
    /// Thrown when fetched data does not match the hash, size or version announced in latest.json.
    /// These checks run outside the per-object retry loop, so they are not retried.
    /// </summary>
    public class UntrustedUpdateException : Exception
    {
        public UntrustedUpdateException(string message) : base(message) { }
    }

    /// <summary>İndirmeye başlamadan önce boş alan yetmezse fırlatılır.</summary>
    public class NotEnoughSpaceException : Exception
    {
        /// <summary>
        /// Both values are byte counts computed in UpdateAsync. Free is never negative here,
        /// because an unreadable free-space value skips the check entirely.
        /// </summary>
        public readonly long Needed;
        public readonly long Free;
        public NotEnoughSpaceException(long needed, long free)
            : base(string.Format("disk alanı yetersiz: {0} gerekli, {1} boş", needed, free)) { Needed = needed; Free = free; }
    }

    /// <summary>
    /// İçerik adresli nesneler + paralel indirme + gzip + SHA-256 doğrulaması + yarım kalan
    /// indirmelerin sürdürülmesi. Hedef dizin parametre olarak gelir.
    /// </summary>
    public class Patcher
    {
        /// <summary>
        /// Parallel caps the number of concurrent object downloads. Retries is the total number of
        /// attempts per object, not the number of extra ones.
        /// </summary>
        public const int Parallel = 4;
        private const int Retries = 4;

        /// <summary>Küçük dosyalar ve yanıt başlıkları için zaman aşımı.</summary>
        private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(20);
        /// <summary>Nesne indirirken bu kadar sessiz kalırsa bağlantı takılmış demektir.</summary>
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Boş alan hesabına eklenen pay.</summary>
        private const long SpaceMargin = 64L * 1024 * 1024;

        private readonly HttpClient http;
        private readonly string baseUrl;
        private readonly string gameDir;
        private readonly string stateDir;   // gameDir\.launcher — istemciye özel, manifestte yok
        private readonly string statePath;

        // --- isteğe bağlı bant genişliği sınırı ---
        private readonly RateLimiter limiter;

        /// <summary>
        /// speedLimitMBps is multiplied by 1024*1024, so it is in mebibytes per second; zero or a
        /// negative value leaves limiter null and downloads unthrottled. All parallel downloads
        /// share the one limiter, so the cap applies to their combined rate. baseUrl gets a
        /// trailing slash so that relative paths resolve under it instead of replacing its last
        /// segment.
        /// </summary>
        public Patcher(HttpClient http, string baseUrl, string gameDir, int speedLimitMBps = 0)
        {
            this.http = http;
            this.baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            this.gameDir = gameDir;
            this.stateDir = Path.Combine(gameDir, ".launcher");
            this.statePath = Path.Combine(stateDir, "state.json");
            this.limiter = speedLimitMBps > 0 ? new RateLimiter(speedLimitMBps * 1024L * 1024L) : null;
        }

        /// <summary>
        /// Reads state.json on every access. It returns null when the file is missing, unreadable,
        /// or left by an update that did not finish.
        /// </summary>
        public string InstalledVersion { get { return LoadState().Version; } }

        /// <summary>
        /// The bytes are decoded as UTF-8 and parsed, and parse errors become InvalidDataException.
        /// A missing version or manifest is rejected before the object reaches
        /// Signature.VerifyLatest.
        /// </summary>
        public async Task<LatestInfo> GetLatestAsync(CancellationToken ct)
        {
            byte[] bytes = await GetBytesAsync("latest.json", ct);
            LatestInfo info;
            try { info = Json.Parse<LatestInfo>(Encoding.UTF8.GetString(bytes)); }
            catch (Exception e) { throw new InvalidDataException("latest.json okunamadı", e); }
            if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Manifest))
                throw new InvalidDataException("latest.json geçersiz");
            Signature.VerifyLatest(info);   // imzasız / kurcalanmış manifest kabul edilmez
            return info;
        }

        /// <summary>
        /// latest.json çalışan sürümden farklı bir launcher ilan ediyorsa onu indirir, ölçüsünü ve
        /// SHA-256'sını imzalı değerlerle karşılaştırır ve exePath'in yerine koyar (eskisi
        /// exePath.old olur). Launcher değiştiyse true döner.
        /// </summary>
        public async Task<bool> UpdateLauncherAsync(LatestInfo latest, string currentVersion, string exePath, CancellationToken ct)
        {
            // Nothing happens when no launcher is announced, its version is empty, or it equals
            // currentVersion. Any other version string, older or newer, triggers the replacement.
            LauncherInfo launcher = latest.Launcher;
            if (launcher == null || string.IsNullOrEmpty(launcher.Version) || launcher.Version == currentVersion)
                return false;
            byte[] b = await GetBytesAsync(launcher.Url, ct);
            // The whole file is held in memory. Its length and SHA-256 must equal the signed
            // values in latest.json before anything touches the disk.
            if (b.Length != launcher.Size || !string.Equals(Hex(Sha(b)), launcher.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UntrustedUpdateException("launcher güncellemesi imzalı değerlerle uyuşmuyor");
            string newPath = exePath + ".new";
            string oldPath = exePath + ".old";
            // The order matters. The new file is written beside the exe, any earlier .old copy is
            // removed, the running exe is renamed to .old, and only then does the new file take
            // the exe's name.
            File.WriteAllBytes(newPath, b);
            TryDelete(oldPath);
            // Çalışan exe silinemez ama yeniden adlandırılabilir.
            File.Move(exePath, oldPath);
            File.Move(newPath, exePath);
            return true;
        }

        /// <summary>
        /// Güncellemeyi yapar. fullVerify: true ise yerel dosyanın HER BİRİNİN sha256'sı yeniden
        /// hesaplanır (yavaş ama yanlış pozitif yok); false ise ölçü+zaman damgası önbelleği kullanılır.
        /// </summary>
        public async Task<PatchResult> UpdateAsync(LatestInfo latest, bool fullVerify,
            IProgress<PatchProgress> progress, CancellationToken ct)
        {
            // Steps: fetch and check the manifest, scan local files, check free space, download
            // the needed objects with bounded parallelism, save state, delete files dropped from
            // the manifest, then record the new version. progress must not be null, because Report
            // is called on it directly.
            progress.Report(new PatchProgress { Phase = PatchPhase.FetchingList });
            byte[] manifestBytes = await GetBytesAsync(latest.Manifest, ct);

            // The manifest is hashed exactly as received, before parsing, so any change to its
            // bytes fails against the signed hash.
            if (!string.Equals(Hex(Sha(manifestBytes)), latest.ManifestSha256, StringComparison.OrdinalIgnoreCase))
                throw new UntrustedUpdateException("manifest hash'i imzalı değerle uyuşmuyor");

            GameManifest manifest = Json.Parse<GameManifest>(Encoding.UTF8.GetString(manifestBytes));
            Validate(manifest);
            // Rejects a manifest that is well-formed but belongs to another release.
            if (manifest.Version != latest.Version)
                throw new UntrustedUpdateException("manifest sürümü uyuşmuyor");

            Directory.CreateDirectory(gameDir);
            Directory.CreateDirectory(stateDir);
            // newState starts with the old version and no files. It collects only files verified
            // in this run, so entries for missing or changed files drop out until they are
            // downloaded.
            LocalState state = LoadState();
            LocalState newState = new LocalState { Version = state.Version };

            // --- tarama: ne tam, ne indirilmesi gerekiyor? ---
            List<ManifestFile> needed = new List<ManifestFile>();
            // A file counts as checked whether it was hashed, taken from the cache or skipped for
            // a wrong size. Files with a matching hash go straight into newState, and all others
            // go to needed.
            long checkTotal = manifest.Files.Sum(f => f.Size);
            long checkDone = 0;
            int checkedFiles = 0;
            foreach (ManifestFile f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                progress.Report(new PatchProgress
                {
                    Phase = PatchPhase.Checking, Done = checkDone, Total = checkTotal,
                    FilesDone = checkedFiles, FilesTotal = manifest.Files.Count
                });
                string local = LocalPath(f.Path);
                // Inspect runs on the thread pool because hashing large files blocks. It receives
                // the old state so it can look up cached entries.
                LocalFile cur = await Task.Run(() => Inspect(local, f, state, fullVerify), ct);
                // A null result means the file is missing or has the wrong size. A result with a
                // different hash means the content changed. Either way the file is queued for
                // download.
                if (cur != null && string.Equals(cur.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase))
                    newState.Files[f.Path] = cur;
                else
                    needed.Add(f);
                checkDone += f.Size;
                checkedFiles++;
            }

            // İndirmeden önce boş alan kontrolü.
            string dlDir = Path.Combine(stateDir, "dl");
            // Part files live in .launcher\dl and are named by hash. They survive a failed or
            // cancelled run, and the next run reuses them.
            Directory.CreateDirectory(dlDir);
            // Yarım kalan parçaların ve yerine geçilecek dosyaların kapladığı yer düşülür.
            long need = needed.Sum(f => f.DownloadSize - PartialLength(dlDir, f) + f.Size - ExistingSize(f)) + SpaceMargin;
            // For each file, need adds the object bytes still to fetch and the full unpacked size,
            // minus what the existing copy occupies, then adds 64 MiB once. Example: Gz 40 MB with
            // 10 MB already in the part file, Size 100 MB and an old 60 MB copy give 40 − 10 + 100
            // − 60 = 70 MB plus the margin.
            long free = FreeSpace(gameDir);
            // The check is skipped when nothing is needed or when free space could not be read
            // (-1).
            if (needed.Count > 0 && free >= 0 && free < need)
                throw new NotEnoughSpaceException(need, free);

            // --- indirme + doğrulama + yerine koyma ---
            long total = needed.Sum(f => f.DownloadSize);

            // Yarım kalan indirmeler zaten indirilmiş sayılır; kaldığı yerden sürdürülür.
            long done = needed.Sum(f => PartialLength(dlDir, f));

            // total sums the object sizes, and done starts at the bytes already in part files, so
            // a resumed run shows its earlier progress at once. gate allows at most Parallel
            // downloads at a time.
            SemaphoreSlim gate = new SemaphoreSlim(Parallel);
            // Files with the same content share their part files, so they download one at a time.
            Dictionary<string, SemaphoreSlim> sameContent = needed.Select(f => f.Sha256.ToLowerInvariant()).Distinct()
                .ToDictionary(h => h, h => new SemaphoreSlim(1));
            // sync guards done, finished and newState.Files, which the parallel tasks all update.
            object sync = new object();
            int finished = 0;

            // Shared progress callback. The download methods pass positive deltas as bytes arrive
            // and negative ones to take back bytes that must be fetched again; add(0) only
            // republishes the current counts.
            Action<long> add = delta =>
            {
                long d;
                int fin;
                lock (sync) { done += delta; d = done; fin = finished; }
                progress.Report(new PatchProgress
                {
                    Phase = PatchPhase.Downloading, Done = d, Total = total,
                    FilesDone = fin, FilesTotal = needed.Count
                });
            };

            // The first Downloading report shows resumed bytes before any new chunk arrives.
            if (needed.Count > 0)
                add(0);

            // Every task starts at once. Each waits first for the lock of its content hash and
            // then for a parallel slot, so a file waiting on a duplicate does not hold a slot.
            // Once both are held, the finally releases them whether the download succeeds or
            // fails.
            List<Task> tasks = needed.Select(async f =>
            {
                SemaphoreSlim turn = sameContent[f.Sha256.ToLowerInvariant()];
                await turn.WaitAsync(ct);
                await gate.WaitAsync(ct);
                try
                {
                    // After a successful download, the entry and the finished count are updated
                    // under the lock, and add(0) then reports the new file count.
                    LocalFile downloaded = await DownloadWithRetryAsync(f, dlDir, add, ct);
                    lock (sync) { newState.Files[f.Path] = downloaded; finished++; }
                    add(0);
                }
                finally { gate.Release(); turn.Release(); }
            }).ToList();

            // Hata olsa da tamamlanan dosyalar durum dosyasına kaydedilir.
            try { await Task.WhenAll(tasks); }
            finally { if (newState.Files.Count > 0) SaveState(MergeForPartial(state, newState)); }

            // Reached only when every download succeeded. Otherwise the error from WhenAll
            // propagates after the finally has saved the finished files, merged with old entries
            // and a null version.
            progress.Report(new PatchProgress { Phase = PatchPhase.Finalizing });
            // --- manifestte artık olmayan eski dosyaları sil ---
            HashSet<string> keep = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            // Deletes files listed in the old state but absent from the new manifest. Files never
            // recorded in state are left alone, and delete failures are ignored.
            foreach (string rel in state.Files.Keys.Where(p => !keep.Contains(p)).ToList())
            {
                try { File.Delete(LocalPath(rel)); } catch { }
            }

            // The part folder is removed and the version written only at this point. state.json
            // therefore names a version only after every manifest file was verified or downloaded.
            TryDeleteDir(dlDir);
            newState.Version = manifest.Version;
            SaveState(newState);

            // ExePath is the manifest's exe resolved under gameDir. Validate has already ensured
            // that the exe is among the listed files.
            return new PatchResult
            {
                Version = manifest.Version,
                ExePath = LocalPath(manifest.Exe),
                Downloaded = needed.Count,
                DownloadedBytes = total,
            };
        }

        /// <summary>Eski durumu, bu turda tamamlanan dosyalarla birleştirir; sürüm boş bırakılır
        /// ki yarım kalan güncelleme kurulu sürüm sayılmasın.</summary>
        private static LocalState MergeForPartial(LocalState old, LocalState partial)
        {
            // Old entries are copied first, and this run's entries replace them by path. Entries
            // for files not re-downloaded keep their old size, time and hash, and the next scan
            // compares those against the disk and the manifest again.
            LocalState merged = new LocalState { Version = null };
            foreach (KeyValuePair<string, LocalFile> kv in old.Files)
                merged.Files[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, LocalFile> kv in partial.Files)
                merged.Files[kv.Key] = kv.Value;
            return merged;
        }

        // ------------------------------------------------------------------
        private static void Validate(GameManifest m)
        {
            // Rejects a null or empty manifest, any file whose path is unsafe or whose hash is not
            // 64 hex digits, and an exe that is unsafe or not listed with exactly the same,
            // case-sensitive path string.
            if (m == null || m.Files == null || m.Files.Count == 0 || string.IsNullOrEmpty(m.Exe))
                throw new InvalidDataException("manifest boş");
            foreach (ManifestFile f in m.Files)
            {
                if (!SafeRelative(f.Path))
                    throw new InvalidDataException("geçersiz dosya yolu: " + f.Path);
                // The hash format matters because ObjectUrl, the part file names and the object
                // URL path are all built from it.
                if (f.Sha256 == null || f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("geçersiz hash: " + f.Path);
            }
            if (!SafeRelative(m.Exe) || !m.Files.Any(f => f.Path == m.Exe))
                throw new InvalidDataException("exe manifest'te yok");
        }

        private static bool SafeRelative(string p)
        {
            // Accepts only forward-slash relative paths of at most 260 characters. It rejects a
            // leading slash, a backslash, a colon, an empty, "." or ".." segment, anything inside
            // .launcher, and invalid path characters. Example: "data/a.pak" passes, while
            // "data//a.pak", "../a.pak" and ".launcher/state.json" fail.
            if (string.IsNullOrWhiteSpace(p) || p.Length > 260) return false;
            if (p.StartsWith("/") || p.Contains("\\") || p.Contains(":")) return false;
            string[] parts = p.Split('/');
            return parts.All(s => s.Length > 0 && s != "." && s != "..")
                && !parts[0].Equals(".launcher", StringComparison.OrdinalIgnoreCase)
                && p.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }

        private string LocalPath(string rel)
        {
            // Converts forward slashes to the platform separator. Path.Combine would return a
            // rooted rel unchanged, a case that SafeRelative's checks exclude.
            return Path.Combine(gameDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        private long ExistingSize(ManifestFile f)
        {
            // Size of the current local copy for the space estimate, or 0 when the copy is absent
            // or cannot be read.
            try { FileInfo fi = new FileInfo(LocalPath(f.Path)); return fi.Exists ? fi.Length : 0; }
            catch { return 0; }
        }

        private static string RawPath(string dlDir, ManifestFile f)
        {
            // The name depends only on the lower-cased hash, so manifest entries with identical
            // content share one part file. UpdateAsync downloads those entries one at a time for
            // this reason.
            return Path.Combine(dlDir, f.Sha256.ToLowerInvariant() + ".dl");
        }

        /// <summary>Daha önce yarım kalmış parça dosyasının ölçüsü. İndirilecek boyuttan büyükse
        /// geçersiz sayılır ve 0 döner.</summary>
        private static long PartialLength(string dlDir, ManifestFile f)
        {
            // Example: with DownloadSize 1000, a 400-byte part file returns 400, and a 1200-byte
            // one returns 0; DownloadAsync then deletes the oversized one.
            try
            {
                FileInfo fi = new FileInfo(RawPath(dlDir, f));
                return fi.Exists && fi.Length <= f.DownloadSize ? fi.Length : 0;
            }
            catch { return 0; }
        }

        /// <summary>Hedefin bulunduğu birimdeki boş alan. Okunamazsa -1.</summary>
        private static long FreeSpace(string dir)
        {
            // Measures the drive that holds gameDir. A result of -1 tells UpdateAsync to skip the
            // space check.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch { return -1; }
        }

        private static LocalFile Inspect(string path, ManifestFile f, LocalState state, bool fullVerify)
        {
            FileInfo fi = new FileInfo(path);
            // Returns null, without hashing, for a missing file or one whose size differs from the
            // manifest.
            if (!fi.Exists || fi.Length != f.Size)
                return null;

            long ticks = fi.LastWriteTimeUtc.Ticks;
            LocalFile cached;
            // Without fullVerify, a state entry with the same size and last-write time is returned
            // as it is. Otherwise, or when there is no entry, the file is hashed in full.
            if (!fullVerify && state.Files.TryGetValue(f.Path, out cached)
                && cached.Size == fi.Length && cached.MTimeUtcTicks == ticks)
                return cached;

            // The fresh entry goes into newState only if its hash matches the manifest.
            return new LocalFile { Size = fi.Length, MTimeUtcTicks = ticks, Sha256 = HashFile(path) };
        }

        private static string HashFile(string path)
        {
            // Streams the file through SHA-256 with a 1 MiB buffer, so large files are never
            // loaded whole.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                return Hex(sha.ComputeHash(fs));
        }

        private static byte[] Sha(byte[] b) { using (SHA256 s = SHA256.Create()) return s.ComputeHash(b); }
        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        private async Task<LocalFile> DownloadWithRetryAsync(ManifestFile f, string dlDir, Action<long> add, CancellationToken ct)
        {
            // Attempts are numbered from 1. A failure is logged through Program.Log and retried
            // only while attempt < Retries, the token is not cancelled and the error is not
            // NotEnoughSpaceException. With Retries 4 the waits are 1, 2 and 3 seconds, and the
            // fourth failure propagates. Each retry calls DownloadAsync again, which resumes from
            // any remaining part file.
            int attempt = 1;
            while (true)
            {
                try { return await DownloadAsync(f, dlDir, add, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested && attempt < Retries && !(ex is NotEnoughSpaceException))
                {
                    Program.Log("  " + f.Path + ": deneme " + attempt + " başarısız (" + ex.GetBaseException().Message + ")");
                    // The delay observes ct, so cancelling during a back-off ends the loop with
                    // OperationCanceledException.
                    await Task.Delay(1000 * attempt, ct);
                }
                attempt++;
            }
        }

        private async Task<LocalFile> DownloadAsync(ManifestFile f, string dlDir, Action<long> add, CancellationToken ct)
        {
            var raw = RawPath(dlDir, f);
            // First the raw object is fetched into the .dl file, a step skipped when a complete
            // part already exists. It is then decompressed if needed, hashed, written to a .part
            // file and moved into place. An oversized part reads as length 0 and is deleted first.
            long have = PartialLength(dlDir, f);
            // Geçersiz (fazla büyük) parça dosyası varsa sil.
            if (have == 0 && File.Exists(raw)) File.Delete(raw);

            // --- 1) Ham (gzip veya sıkıştırılmamış) veriyi indir ya da sürdür ---
            if (have < f.DownloadSize)
                have = await FetchRawAsync(f, raw, have, add, ct);
            // --- 2) Sıkıştırmayı aç + SHA-256 doğrula + dosyaya yaz ---
            string outTmp = Path.Combine(dlDir, f.Sha256.ToLowerInvariant() + ".part");
            // If this step fails for any reason other than cancellation, both temporary files are
            // deleted and the object's whole download size is taken back from progress, so the
            // retry starts from zero. On cancellation the .dl file stays in place for resuming.
            try
            {
                // A zero-byte object is never fetched, so its empty part file is created here.
                using (FileStream rawFs = new FileStream(raw, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read, 1048576, true))
                using (Stream src = f.Gz > 0 ? (Stream)new GZipStream(rawFs, CompressionMode.Decompress) : rawFs)
                using (SHA256 sha = SHA256.Create())
                using (FileStream outFs = new FileStream(outTmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
                {
                    // The bytes are hashed and written in the same pass. Reading stops with an
                    // error as soon as more than Size bytes appear, so an oversized stream is
                    // never written out in full.
                    byte[] buf = new byte[128 * 1024];
                    long written = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        sha.TransformBlock(buf, 0, n, null, 0);
                        await outFs.WriteAsync(buf, 0, n, ct);
                        written += n;
                        if (written > f.Size)
                            throw new InvalidDataException("dosya beklenenden büyük: " + f.Path);
                    }
                    // Finishing with zero bytes completes the hash so sha.Hash can be read. Both
                    // the exact byte count and the hash must match the manifest.
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (written != f.Size || !string.Equals(Hex(sha.Hash), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("bütünlük doğrulaması başarısız: " + f.Path);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                TryDelete(raw); TryDelete(outTmp);
                add(-f.DownloadSize);
                throw;
            }

            // An existing copy, even a read-only one, has its attributes cleared and is deleted,
            // because File.Move does not overwrite a target. The parent folder is created for new
            // subdirectories.
            string local = LocalPath(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            if (File.Exists(local))
            {
                File.SetAttributes(local, FileAttributes.Normal);
                File.Delete(local);
            }
            File.Move(outTmp, local);
            TryDelete(raw); // .dl artık gereksiz

            FileInfo fi = new FileInfo(local);
            // Records the file's actual size and write time after the move, so the next quick scan
            // recognizes the file from the cache.
            return new LocalFile { Size = fi.Length, MTimeUtcTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256.ToLowerInvariant() };
        }

        /// <summary>Nesnenin ham baytlarını parça dosyasına indirir; varsa kaldığı yerden (Range) sürdürür.
        /// İndirilen toplam bayt sayısını döner.</summary>
        private async Task<long> FetchRawAsync(ManifestFile f, string raw, long have, Action<long> add, CancellationToken ct)
        {
            // stall is linked to ct, so either the caller or a timeout cancels the transfer. It
            // first limits the wait for response headers to ListTimeout and is later reused as the
            // no-data timer.
            using (CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, baseUrl + f.ObjectUrl);
                // With an existing part, the request asks for bytes from offset have to the end.
                if (have > 0)
                    req.Headers.Range = new RangeHeaderValue(have, null);
                // Yanıt başlıkları bu süre içinde gelmezse takılmış demektir.
                stall.CancelAfter(ListTimeout);
                // A timeout raised by stall and not by ct becomes TimeoutException, which the
                // retry loop treats as a failure it can retry.
                HttpResponseMessage resp;
                try { resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException("sunucu yanıt vermedi: " + f.Path); }
                // Registering Dispose on the stall token means a timeout also closes the response,
                // which ends a read that does not observe cancellation.
                using (resp)
                using (stall.Token.Register(() => { try { resp.Dispose(); } catch {} }))
                {

                    // Sunucu Range'i dinlemediyse baştan başla, hazır parçayı sayma.
                    if (have > 0 && resp.StatusCode == System.Net.HttpStatusCode.OK) { add(-have); have = 0; }
                    else if (have > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    { add(-have); TryDelete(raw); throw new IOException("geçersiz kısmi indirme, baştan alınacak: " + f.Path); }

                    // Checked before this line: a 200 reply to a ranged request means the whole
                    // object is coming, so the resumed bytes are taken out of progress and the
                    // file is recreated. A 416 reply deletes the part and throws, so the next
                    // attempt starts fresh. Other error statuses throw here.
                    resp.EnsureSuccessStatusCode();
                    // An error raised after stall fired but while ct is still live becomes
                    // TimeoutException. A non-cancellation error raised after the caller cancelled
                    // is reported as OperationCanceledException.
                    try
                    {
                        using (Stream net = await resp.Content.ReadAsStreamAsync())
                        using (FileStream outFs = new FileStream(raw, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
                        {
                            byte[] buf = new byte[64 * 1024];
                            // Her okunan parçadan sonra takılma süresi yeniden başlar.
                            stall.CancelAfter(StallTimeout);
                            // The stall timer is reset before the first read and after every
                            // chunk, so only 30 seconds with no data cancels the transfer.
                            int n;
                            while ((n = await net.ReadAsync(buf, 0, buf.Length, stall.Token)) > 0)
                            {
                                stall.CancelAfter(StallTimeout);
                                // A chunk that would push the total past DownloadSize is refused,
                                // so the part file never grows beyond the expected object.
                                if (have + n > f.DownloadSize)
                                    throw new InvalidDataException("nesne beklenenden büyük: " + f.Path);
                                await outFs.WriteAsync(buf, 0, n, ct);
                                have += n;
                                // Progress is advanced for each chunk. When a limit is set, the
                                // shared limiter may then delay the next read.
                                add(n);
                                if (limiter != null)
                                    await limiter.WaitAsync(n, ct);
                            }
                        }
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested && stall.IsCancellationRequested
                        && (ex is OperationCanceledException || ex is ObjectDisposedException || ex is IOException || ex is System.Net.WebException))
                    { throw new TimeoutException("indirme takıldı (30 sn veri yok): " + f.Path); }
                    catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OperationCanceledException))
                    { throw new OperationCanceledException(ct); }

                    // A stream that ends before DownloadSize bytes raises IOException. The part
                    // file keeps what arrived, so the retry resumes from that point.
                    if (have != f.DownloadSize)
                        throw new IOException("bağlantı erken kapandı: " + f.Path);
                    return have;
                }
            }
        }

        /// <summary>Küçük dosyalar (latest.json, manifest) için tam okuma + zaman aşımı.</summary>
        private async Task<byte[]> GetBytesAsync(string rel, CancellationToken ct)
        {
            // The ticks query parameter keeps caches from serving an old latest.json or manifest.
            // "&" is used when the path already has a query.
            // A relative path is resolved against baseUrl; an absolute URL is used as it is.
            string u = new Uri(new Uri(baseUrl), rel).AbsoluteUri + (rel.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
            // GetAsync buffers the whole body, so the ListTimeout applies to the full download of
            // the small file. Only a timeout, not a caller's cancellation, is turned into
            // TimeoutException.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(ListTimeout);
                try
                {
                    using (HttpResponseMessage resp = await http.GetAsync(u, cts.Token))
                    { resp.EnsureSuccessStatusCode(); return await resp.Content.ReadAsByteArrayAsync(); }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException("sunucu " + ((int)ListTimeout.TotalSeconds) + " sn içinde yanıt vermedi"); }
            }
        }

        // --- state ---
        private LocalState LoadState()
        {
            try
            {
                if (File.Exists(statePath))
                {
                    LocalState s = Json.Parse<LocalState>(File.ReadAllText(statePath));
                    if (s != null)
                    {
                        Dictionary<string, LocalFile> ci = new Dictionary<string, LocalFile>(StringComparer.OrdinalIgnoreCase);
                        if (s.Files != null) foreach (KeyValuePair<string, LocalFile> kv in s.Files) ci[kv.Key] = kv.Value;
                        s.Files = ci;
                        return s;
                    }
                }
            }
            catch { }
            // A missing, unreadable or malformed state file yields an empty state. The next scan
            // then hashes every file that has the expected size.
            return new LocalState();
        }

        private void SaveState(LocalState s)
        {
            Directory.CreateDirectory(stateDir);
            // The state is written to a .tmp file before the old file is replaced, so a failure
            // during writing leaves the previous state.json intact.
            string tmp = statePath + ".tmp";
            File.WriteAllText(tmp, Json.Write(s));
            if (File.Exists(statePath)) File.Delete(statePath);
            File.Move(tmp, statePath);
        }

        /// <summary>
        /// Failures are swallowed so that cleanup never replaces the error that is being
        /// propagated.
        /// </summary>
        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
        private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }



        /// <summary>Basit hız sınırlayıcı: 2 saniyelik pencerelerde sayılan bayta göre gereken süre
        /// dolana kadar bekletir.</summary>
        private sealed class RateLimiter
        {
            /// <summary>
            /// One window counts bytes from all callers under a lock. The wait is the time those
            /// bytes should take at the limit minus the time already elapsed. For example, at 1
            /// MiB/s, 3 MiB counted 1 second into the window gives a 2-second delay. The window
            /// resets on the first call made more than 2 seconds after it started.
            /// </summary>
            private readonly long bytesPerSec;
            private readonly object sync = new object();
            private DateTime windowStart = DateTime.UtcNow;
            private long windowBytes;
            public RateLimiter(long bytesPerSec) { this.bytesPerSec = bytesPerSec; }
            public Task WaitAsync(int n, CancellationToken ct)
            {
                TimeSpan wait;
                lock (sync)
                {
                    DateTime now = DateTime.UtcNow;
                    if ((now - windowStart).TotalSeconds > 2) { windowStart = now; windowBytes = 0; }
                    windowBytes += n;
                    double secNeeded = (double)windowBytes / bytesPerSec;
                    wait = TimeSpan.FromSeconds(Math.Max(0, secNeeded - (now - windowStart).TotalSeconds));
                }
                return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
            }
        }
    }
}
