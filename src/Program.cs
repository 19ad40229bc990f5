/*
 * Reads launcher settings from the app config, resolves the game folder against the launcher's own
 * folder, builds a Patcher with one HttpClient and a speed limit, then runs MainForm until it
 * closes. Log writes timestamped lines under that game folder, relying on Main having set logPath
 * first.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace LordOfSeaLauncher
{
    /// <summary>Başlangıç noktası: ayarları App.config'ten okur, Patcher'ı kurar ve ana pencereyi açar.</summary>
    public static class Program
    {
        /// <summary>
        /// Set once in Main; before that, Log fails inside its try and writes nothing.
        /// </summary>
        private static string logPath;

        [STAThread]
        public static void Main()
        {
            NameValueCollection s = ConfigurationManager.AppSettings;
            // GameDir, launcher'ın bulunduğu klasöre göredir.
            string gameDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s["GameDir"]));
            logPath = Path.Combine(gameDir, ".launcher", "launcher.log");
            // Kendini güncellemeden kalan eski exe bir sonraki açılışta silinir.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }

            // No overall timeout, so a request ends only on completion, failure or caller
            // cancellation.
            HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // A missing SpeedLimitMBps becomes 0, but a non-numeric value throws here, before any
            // window opens.
            Patcher patcher = new Patcher(http, s["PatchUrl"], gameDir,
                int.Parse(s["SpeedLimitMBps"] ?? "0", CultureInfo.InvariantCulture));
            string[] links = { s["WebsiteUrl"], s["DiscordUrl"], s["YouTubeUrl"], s["InstagramUrl"], s["FacebookUrl"] };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(patcher, gameDir, links));
        }

        /// <summary>Oyun klasöründeki .launcher\launcher.log dosyasına zaman damgalı bir satır ekler; hiç fırlatmaz.</summary>
        public static void Log(string line)
        {
            try
            {
                // Created on every call, since the folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
