// Stand-in: oyunun gerçek yama sunucusu burada yok. Bu küçük program bir oyun klasörünü launcher'ın
// okuduğu biçimde yayımlar (objects/, manifest.json, imzalı latest.json) ve yayımlanan klasörü
// 127.0.0.1 üzerinde HTTP ile sunar; Range isteğine o noktadan 206 ile yanıt verir.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LordOfSeaLauncher.Stubs
{
    /// <summary>Yama sunucusu stand-in'i: yayımlama, imzalama ve sunma.</summary>
    public static class PatchServer
    {
        // Geliştirme anahtarının özel yarısı; açık yarısı Signature'da. Yalnız bu stand-in ve
        // testler imzalar.
        private const string PrivateKeyXml =
            "<RSAKeyValue><Modulus>7i9DsMmxTcj8N87VON6uGorVUC3Ml/ZCBchcyEc55f/27o0VxElAdyJ25mMdQ++6PoD3uNB1XuN/5SBTzNormySmUGXIa+JVnfq74vL4xsZA6eMcLJtfcN36NSgCztJ4VFux0h+ctjskBl+ien2wsvnIsKys4IX+QyLvZlyBKaUO687Vb88k2jTEQ5NnMZAo2abLDcOr4U4ccTJmDFYMpyl5nUfXEVqYjn2BTPuKOiocoY7IE8pEt5qdJTxV9iH7ecHav8xNBfCW389QfxuWvf/xjimNpQO+f4Cco+ac03pqwq/w+AbDkFQNJ3HiRPd466+98KWQ91plRpCsluAlCQ==</Modulus><Exponent>AQAB</Exponent><P>+exCv0cy66ZuKLgT0kQPSvE8OVGh1bfliM8jpkuanZBtMQIssNW5UVKyHv332/3g9KTgMewoK+qYEv3AFHM9fv56YGqBJGIGRPNIHrS1Z4rYh7lHfrskVszvbhfDehOf55DNCaM9Vw4BZi0XqwRnE4MI42Co2KmCL99js4HidKE=</P><Q>8/nvNgL7Lavaks3M+ZGQjDSWQCINiZpkhkjzg4QetGrMEz4NsJHVA26gc5XEQDPnz3RpFt9a2kN3/qnlctLLvxHsvlezHkXqZxN0XWTQnf2yI02VSXSHE99syG/gQD2yFeP+0YQUZUlgVqG4ObKGS6F1te6slmtNJJZNxlSc72k=</Q><DP>SuCZItu/CtEjQfncnmubtVVPONEXToO5NmLxCFqwaTKjNEK1hwmRayb+jMCEaRnIMyPOs8ZQRtATXeU+jiH0s76khYyDQpZH0JKe8ewsSWhU9VzyaarB+WuO9IoUG9gTWXqNo6yPrSxaCPXLmIZKJ5Njr1P/YmJuyc8A/QAWC+E=</DP><DQ>WzMIWlZO8kmVUN8hSgFB2UcnCx4vlUpjXVcTwAu5NpPdaSv/DgvVZo0J6WsIiz9b3c6UIfqoCYLC7i0wGfX2N5xJtPUvfZeBAbrh+q9e1FArMMsljOnEPId+MIaxexIU6d3qOQN4ZExDeN7G8LptPQRD7hgj566AjbapqAOlDlE=</DQ><InverseQ>L9KbNpICgyDeLqD/1OkXXAMqSZ6zrJZk+Y6YkKVhTT0pZGo1JukkseojtrjpAKMjQYTCLTV5Sa3CT6YgUChK74mt0UxDTBGJ1nwawdMj+KR6DWbR/T+9TiomFgVik3Gj2sGuAGYUEPLfCbbXwObN+yd9n+opooPyg6xcIdUCEt0=</InverseQ><D>GVDlPzZk1clxw2XExH9onnIYs6W2jAVU5aPy9qeZaBCheJ/+ywblJvR/EkRBIU4q68dN7TMc8om4N4yM06ZxwZLu6Xc0CwF6y6iRjVD5b7k1P5bP0Q7voUG6vSkkSULWHtNDLnwFLlpRXSsPjDjtTcyeT+b+lfuv94dQTj8xTFFmKmBO87jvDpKgKDeCa057BKPhy4ByVbYezBSIvcGD1tAYf+w1ECfhof448vAivBnKrOtEGNTXuQtEgcQEcnOiuD64Yf8lxPF1Tv7BHA3+aeHt7eYTS8JoYHYLM2BJjn+JBKEkT3NaUetxbkZDerQoosMeq1Wm0FsrHaRHkuqFwQ==</D></RSAKeyValue>";

        public static int Main(string[] args)
        {
            if (args.Length >= 5 && args[0] == "publish")
            {
                int n = Array.IndexOf(args, "--notice");
                int l = Array.IndexOf(args, "--launcher");
                Publish(args[1], args[2], args[3], args[4],
                    n > 0 ? args[n + 1] : null, l > 0 ? args[l + 1] : null, l > 0 ? args[l + 2] : null);
                Console.WriteLine("yayımlandı: " + args[2]);
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                Serve(args[1], int.Parse(args[2]), Console.Out);
                Console.WriteLine("sunuluyor: http://127.0.0.1:" + args[2] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("kullanım: PatchServer publish <oyun klasörü> <çıktı klasörü> <sürüm> <exe> [--notice METİN] [--launcher DOSYA SÜRÜM]");
            Console.Error.WriteLine("          PatchServer serve <klasör> <port>");
            return 2;
        }

        /// <summary>gameDir'deki dosyaları outDir'e nesne olarak yazar (gzip daha küçükse .gz),
        /// manifest.json'u ve imzalı latest.json'u yazar.</summary>
        public static void Publish(string gameDir, string outDir, string version, string exe,
            string notice, string launcherFile, string launcherVersion)
        {
            string src = Path.GetFullPath(gameDir);
            GameManifest manifest = new GameManifest { Version = version, Exe = exe };
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                byte[] data = File.ReadAllBytes(file);
                byte[] gz = Gzip(data);
                ManifestFile f = new ManifestFile
                {
                    Path = file.Substring(src.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                    Size = data.Length,
                    Sha256 = Hex(data),
                    Gz = gz.Length < data.Length ? gz.Length : 0
                };
                WriteFile(outDir, f.ObjectUrl, f.Gz > 0 ? gz : data);
                manifest.Files.Add(f);
            }
            byte[] manifestBytes = Encoding.UTF8.GetBytes(Json.Write(manifest));
            WriteFile(outDir, "manifest.json", manifestBytes);

            LatestInfo info = new LatestInfo { Version = version, Manifest = "manifest.json", ManifestSha256 = Hex(manifestBytes), Notice = notice };
            if (launcherFile != null)
            {
                byte[] lb = File.ReadAllBytes(launcherFile);
                string url = "launcher/" + launcherVersion + "/" + Path.GetFileName(launcherFile);
                WriteFile(outDir, url, lb);
                info.Launcher = new LauncherInfo { Version = launcherVersion, Url = url, Sha256 = Hex(lb), Size = lb.Length };
            }
            WriteLatest(outDir, info);
        }

        /// <summary>info'yu geliştirme anahtarıyla imzalar ve outDir/latest.json olarak yazar.</summary>
        public static void WriteLatest(string outDir, LatestInfo info)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PrivateKeyXml);
                info.Sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(info.CanonicalText()),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            WriteFile(outDir, "latest.json", Encoding.UTF8.GetBytes(Json.Write(info)));
        }

        /// <summary>root klasörünü http://127.0.0.1:port/ üzerinde sunar; her isteği log'a yazar.</summary>
        public static HttpListener Serve(string root, int port, TextWriter log)
        {
            string full = Path.GetFullPath(root);
            TextWriter sync = TextWriter.Synchronized(log);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(c, full, sync));
                }
            }) { IsBackground = true };
            accept.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext c, string root, TextWriter log)
        {
            HttpListenerResponse resp = c.Response;
            string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
            try
            {
                string path = Path.GetFullPath(Path.Combine(root, rel));
                if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
                {
                    resp.StatusCode = 404;
                    log.WriteLine("404 " + rel);
                    return;
                }
                // Yanıt kapanmadan yeniden yayımlanan dosya yazılabilsin.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long from = 0;
                    string range = c.Request.Headers["Range"];
                    // Launcher yalnız "bytes=N-" biçiminde ister.
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                    {
                        from = long.Parse(range.Substring(6, range.Length - 7));
                        if (from >= fs.Length)
                        {
                            resp.StatusCode = 416;
                            log.WriteLine("416 " + rel);
                            return;
                        }
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", "bytes " + from + "-" + (fs.Length - 1) + "/" + fs.Length);
                        fs.Position = from;
                    }
                    resp.ContentLength64 = fs.Length - from;
                    log.WriteLine(resp.StatusCode + " " + rel + (from > 0 ? " @" + from : ""));
                    fs.CopyTo(resp.OutputStream);
                }
            }
            catch (Exception e) { log.WriteLine("hata " + rel + ": " + e.Message); }
            finally { try { resp.Close(); } catch { } }
        }

        private static void WriteFile(string outDir, string rel, byte[] data)
        {
            string path = Path.Combine(outDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static byte[] Gzip(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        private static string Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
