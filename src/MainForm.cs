/*
 * Draws and drives the launcher's borderless window entirely in OnPaint. Fixed rectangles serve
 * both as drawing areas and as hit zones, so ActionAt alone decides the cursor shape, whether a
 * press starts a window drag, and what a click does. Run is the single work flow: it starts when
 * the window is shown and again from the pause, retry and verify buttons. It fetches the latest
 * info, may hand over to a new launcher, then updates the game while OnProgress feeds status,
 * detail and fraction. The state field decides which buttons are live and which icon is drawn, and
 * each change ends in Invalidate so the next paint shows it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace LordOfSeaLauncher
{
    /// <summary>
    /// Ana pencere, yalnız koddan: kenarlıksız, kendi başlık çubuğu, sürüm ve ilerleme bilgisi,
    /// düğmeler ve bağlantı simgeleri Glyphs ile çizilir.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Busy covers any running Run call. Paused is entered only when that run is cancelled
        /// through its own token. Failed is set only by Fail, and Ready only after UpdateAsync
        /// returns.
        /// </summary>
        private enum UiState { Busy, Paused, Ready, Failed }

        private static readonly Color Back = Color.FromArgb(16, 24, 38);
        private static readonly Color Bar = Color.FromArgb(28, 40, 60);
        private static readonly Color Ink = Color.FromArgb(228, 233, 240);
        private static readonly Color Dim = Color.FromArgb(128, 144, 166);
        private static readonly Color Gold = Color.FromArgb(214, 168, 72);
        private static readonly Color Good = Color.FromArgb(104, 200, 130);
        private static readonly Color Bad = Color.FromArgb(232, 98, 84);

        /// <summary>
        /// Height of the custom title bar; the minimise and close boxes span it, and a left press
        /// elsewhere inside it starts a window drag.
        /// </summary>
        private const int TitleHeight = 40;

        private readonly Patcher patcher;
        private readonly string gameDir;
        private readonly string[] links;
        private readonly System.Windows.Forms.Timer spin = new System.Windows.Forms.Timer { Interval = 40 };
        private readonly Font font = new Font(FontFamily.GenericSansSerif, 10f);
        private readonly Font bigFont = new Font(FontFamily.GenericSansSerif, 13f, FontStyle.Bold);

        /// <summary>
        /// Client-pixel boxes for the 760×444 client: the close box ends at 716 + 44 = 760, so both
        /// title buttons sit flush right, and the progress track 32..728 leaves equal 32-pixel
        /// margins.
        /// </summary>
        private readonly RectangleF minRect = new RectangleF(672, 0, 44, TitleHeight);
        private readonly RectangleF closeRect = new RectangleF(716, 0, 44, TitleHeight);
        private readonly RectangleF iconRect = new RectangleF(32, 232, 28, 28);
        private readonly RectangleF progressRect = new RectangleF(32, 310, 696, 10);
        private readonly RectangleF pauseRect = new RectangleF(32, 344, 150, 44);
        private readonly RectangleF verifyRect = new RectangleF(194, 344, 200, 44);
        private readonly RectangleF playRect = new RectangleF(548, 340, 180, 52);
        /// <summary>
        /// Slot i pairs with links[i] and with the i-th link glyph drawn in OnPaint, so links needs
        /// at least five entries, since ActionAt reads links[i] for every slot.
        /// </summary>
        private readonly RectangleF[] linkRects = new RectangleF[5];

        private UiState state = UiState.Busy;
        private LatestInfo latest;
        private PatchResult result;
        private string installed;
        private string status = "";
        private string detail = "";
        /// <summary>
        /// Progress from 0 to 1; OnPaint caps it at 1 and skips the fill at 0.
        /// </summary>
        private float fraction;
        private float angle;
        /// <summary>
        /// Remembers the mode of the last run so that resuming after a pause repeats the same kind
        /// of check.
        /// </summary>
        private bool lastFullVerify;
        /// <summary>
        /// Replaced on each Run, so a cancel from PauseOrResume only stops the run that is current.
        /// </summary>
        private CancellationTokenSource cts;
        private bool dragging;
        private Point dragFrom;

        public MainForm(Patcher patcher, string gameDir, string[] links)
        {
            this.patcher = patcher;
            this.gameDir = gameDir;
            this.links = links;
            // Slot i starts at x = 32 + 36·i (32, 68, 104, 140, 176) on a row at y 404, below the
            // button row, which ends at 392.
            for (int i = 0; i < linkRects.Length; i++)
                linkRects[i] = new RectangleF(32 + i * 36, 404, 24, 24);

            Text = "Lord of Sea";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 444);
            BackColor = Back;
            DoubleBuffered = true;
            installed = patcher.InstalledVersion;
            // Each 40 ms tick turns the spinner by 12 degrees, a full turn in 30 ticks (1.2 s),
            // and repaints only the icon box instead of the whole window.
            spin.Tick += (s, e) => { angle = (angle + 12f) % 360f; Invalidate(Rectangle.Ceiling(iconRect)); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first run does a quick check and forces a fresh fetch of the latest info.
            Run(false, true);
        }

        /// <summary>latest.json'u (gerekirse) alır, launcher güncellemesine bakar, sonra oyunu günceller.</summary>
        private async void Run(bool fullVerify, bool refetch)
        {
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            lastFullVerify = fullVerify;
            // The UI switches to Busy before the first await, so the buttons grey out and the
            // spinner runs at once.
            state = UiState.Busy;
            status = "Sunucuya bağlanılıyor…";
            detail = "";
            fraction = 0f;
            spin.Start();
            Invalidate();
            try
            {
                // Resuming after a pause and a full verify both pass refetch false and reuse the
                // fetched info; the first start and a retry after failure fetch again.
                if (refetch || latest == null)
                {
                    // Cleared before the await so that during the fetch the title shows no version
                    // and verify stays disabled; if the fetch throws, latest stays null, and the
                    // next Run must fetch again.
                    latest = null;
                    latest = await patcher.GetLatestAsync(ct);
                    Invalidate();
                    // The running version is passed in, so a launcher already at the published
                    // version gets false and the game update goes on in this window.
                    if (await patcher.UpdateLauncherAsync(latest, Application.ProductVersion, Application.ExecutablePath, ct))
                    {
                        // Yeni launcher başlatılır, bu pencere kapanır.
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false });
                        Close();
                        return;
                    }
                }
                // Progress<T> created here on the UI thread posts each report back to it, so
                // OnProgress can set fields and call Invalidate directly.
                result = await patcher.UpdateAsync(latest, fullVerify, new Progress<PatchProgress>(OnProgress), ct);
                state = UiState.Ready;
                status = "Oyun hazır";
                // For example, 3 files and 3,145,728 bytes give "3 dosya indirildi (3.0 MB)", with
                // the current culture's decimal mark.
                detail = string.Format("{0} dosya indirildi ({1})", result.Downloaded, Mb(result.DownloadedBytes));
                fraction = 1f;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation from this run's own token counts as a pause; any other
                // OperationCanceledException reaches the general catch and is shown as a failure.
                state = UiState.Paused;
                status = "Duraklatıldı";
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
            // Re-read after every outcome, so the label matches the disk even after a pause or a
            // failure.
            installed = patcher.InstalledVersion;
            spin.Stop();
            Invalidate();
        }

        private void Fail(Exception ex)
        {
            // The log gets the whole exception text, while the window shows only its message in
            // the detail line.
            Program.Log("hata: " + ex);
            state = UiState.Failed;
            status = "Bir sorun oluştu";
            detail = ex.Message;
            Invalidate();
        }

        private void OnProgress(PatchProgress p)
        {
            // Duraklatıldıktan sonra gelen eski raporlar yok sayılır.
            if (state != UiState.Busy)
                return;
            // Every phase other than the three named ones shows the finishing text.
            switch (p.Phase)
            {
                case PatchPhase.FetchingList: status = "Dosya listesi alınıyor…"; break;
                case PatchPhase.Checking: status = "Dosyalar kontrol ediliyor…"; break;
                case PatchPhase.Downloading: status = "İndiriliyor…"; break;
                default: status = "Tamamlanıyor…"; break;
            }
            // For example, 3 of 5 files with 2,097,152 of 4,194,304 bytes give "3 / 5 dosya · 2.0
            // / 4.0 MB" and a fraction of 0.5. With no file count the detail line is left empty.
            detail = p.FilesTotal > 0
                ? string.Format("{0} / {1} dosya · {2} / {3}", p.FilesDone, p.FilesTotal, Mb(p.Done), Mb(p.Total))
                : "";
            // A zero total gives 0 rather than a division by zero.
            fraction = p.Total > 0 ? (float)p.Done / p.Total : 0f;
            Invalidate();
        }

        private static string Mb(long bytes)
        {
            // Divides by 1,048,576 (2^20), so 1,572,864 bytes shows as "1.5 MB", or "1,5 MB" in
            // cultures that use a decimal comma.
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        }

        private void Play()
        {
            try
            {
                // Play is reachable only in Ready, which only a finished Run sets along with
                // result. The game starts with gameDir as its working folder, and a start failure
                // goes through Fail, which turns the pause button into retry.
                Process.Start(new ProcessStartInfo(result.ExePath) { WorkingDirectory = gameDir, UseShellExecute = false });
            }
            catch (Exception ex) { Fail(ex); }
        }

        private void PauseOrResume()
        {
            // Busy cancels the token, and Run's catch then moves to Paused. Paused resumes in the
            // previous mode with the info already fetched. The remaining case is Failed, since
            // ActionAt never routes here in Ready, and it starts over with a fresh fetch.
            if (state == UiState.Busy)
                cts.Cancel();
            else if (state == UiState.Paused)
                Run(lastFullVerify, false);
            else
                Run(false, true);   // hatadan sonra yeniden dene
        }

        private static void Open(string url)
        {
            // Mono, Linux'ta adresi kabukla açamaz; orada xdg-open açar.
            try { Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url)); }
            catch (Exception ex) { Program.Log("bağlantı açılamadı: " + url + " (" + ex.Message + ")"); }
        }

        /// <summary>Bu noktadaki tıklanabilir öğenin işi; yoksa null.</summary>
        private Action ActionAt(Point p)
        {
            // Checks run in this order and the first match wins. Each button is gated on the same
            // state test OnPaint uses to grey it, so a disabled button gives null, which means no
            // hand cursor and no click.
            if (minRect.Contains(p)) return () => WindowState = FormWindowState.Minimized;
            if (closeRect.Contains(p)) return Close;
            if (playRect.Contains(p) && state == UiState.Ready) return Play;
            if (pauseRect.Contains(p) && state != UiState.Ready) return PauseOrResume;
            // Verify starts a full check but reuses the fetched info instead of fetching it again.
            if (verifyRect.Contains(p) && state != UiState.Busy && latest != null) return () => Run(true, false);
            for (int i = 0; i < linkRects.Length; i++)
            {
                // Copied into a local so each lambda keeps its own slot's address; empty slots
                // give no action and no hand cursor.
                string url = links[i];
                if (linkRects[i].Contains(p) && !string.IsNullOrEmpty(url)) return () => Open(url);
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Başlık çubuğunun boş yerinden pencere sürüklenir.
            if (e.Button == MouseButtons.Left && e.Y < TitleHeight && ActionAt(e.Location) == null)
            {
                dragging = true;
                // Stored in client coordinates: OnMouseMove shifts the window by the cursor's
                // offset from this point, so the grabbed spot stays under the cursor.
                dragFrom = e.Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
                Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
            else
                Cursor = ActionAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends a drag, even one that did not start it.
            dragging = false;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks act; a drag begun on blank title space has no action under it, so
            // releasing it does nothing.
            Action a = e.Button == MouseButtons.Left ? ActionAt(e.Location) : null;
            if (a != null) a();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // --- başlık çubuğu ---
            using (SolidBrush b = new SolidBrush(Bar)) g.FillRectangle(b, 0, 0, ClientSize.Width, TitleHeight);
            DrawText(g, "LORD OF SEA  ·  launcher " + Application.ProductVersion, font, Dim, 16, 12);
            Glyphs.Minimize(g, new RectangleF(minRect.X + 16, 20, 12, 0), Ink, 1.5f);
            Glyphs.Close(g, new RectangleF(closeRect.X + 16, 14, 12, 12), Ink, 1.5f);

            // --- sürümler ve duyuru ---
            DrawText(g, "Son sürüm: " + (latest != null ? latest.Version : "—"), bigFont, Ink, 32, 70);
            DrawText(g, "Kurulu sürüm: " + (installed ?? "yok"), font, Dim, 32, 100);
            // The notice row and its icon appear only once the fetched info carries a non-empty
            // notice.
            if (latest != null && !string.IsNullOrEmpty(latest.Notice))
            {
                Glyphs.Info(g, new RectangleF(32, 136, 20, 20), Gold);
                DrawText(g, latest.Notice, font, Ink, 60, 138);
            }

            // --- durum ---
            switch (state)
            {
                case UiState.Busy: Glyphs.Spinner(g, iconRect, Bar, Gold, angle); break;
                case UiState.Ready: Glyphs.Check(g, iconRect, Good); break;
                case UiState.Paused: Glyphs.PauseCircle(g, iconRect, Gold); break;
                default: Glyphs.Warning(g, iconRect, Bad); break;
            }
            DrawText(g, status, bigFont, Ink, 70, 233);
            // Detail is drawn in a 658×40 box ending at the track's right edge, so long error
            // messages wrap onto a second line instead of running off the window.
            using (SolidBrush b = new SolidBrush(state == UiState.Failed ? Bad : Dim))
                g.DrawString(detail, font, b, new RectangleF(70, 262, 658, 40));
            using (GraphicsPath p = Glyphs.Rounded(progressRect, 5f))
            using (SolidBrush b = new SolidBrush(Bar)) g.FillPath(b, p);
            // At zero nothing is drawn, so no rounded sliver shows on an idle bar. For example, a
            // fraction of 0.25 fills 174 of the 696 pixels.
            if (fraction > 0f)
                using (GraphicsPath p = Glyphs.Rounded(new RectangleF(progressRect.X, progressRect.Y, progressRect.Width * Math.Min(fraction, 1f), progressRect.Height), 5f))
                using (SolidBrush b = new SolidBrush(Gold)) g.FillPath(b, p);

            // --- düğmeler ---
            DrawButton(g, pauseRect, state == UiState.Paused ? "Devam et" : state == UiState.Failed ? "Tekrar dene" : "Duraklat",
                state != UiState.Ready, Bar, state == UiState.Busy ? Glyphs.Pause : (Action<Graphics, RectangleF, Color>)null);
            // Enabled under the same condition as its branch in ActionAt: not busy, with latest
            // info present.
            DrawButton(g, verifyRect, "Dosyaları doğrula", state != UiState.Busy && latest != null, Bar, Glyphs.Refresh);
            // The gold fill makes DrawButton use the bold font and the dark background colour for
            // the play label.
            DrawButton(g, playRect, "OYNA", state == UiState.Ready, Gold, null);

            // --- bağlantılar ---
            Glyphs.Website(g, linkRects[0], Dim);
            // Glyph order must follow the order of the links array, as slot i opens links[i].
            Glyphs.Discord(g, linkRects[1], Dim, Back);
            Glyphs.YouTube(g, linkRects[2], Dim, Back);
            Glyphs.Instagram(g, linkRects[3], Dim);
            Glyphs.Facebook(g, linkRects[4], Dim, Back);
        }

        private static void DrawText(Graphics g, string text, Font f, Color c, float x, float y)
        {
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(text, f, b, x, y);
        }

        private void DrawButton(Graphics g, RectangleF r, string text, bool enabled, Color fill,
            Action<Graphics, RectangleF, Color> glyph)
        {
            // Disabled buttons get Dim text on a Bar fill whatever fill was asked for; gold
            // buttons get Back text for contrast, and all others get Ink.
            Color fg = !enabled ? Dim : fill == Gold ? Back : Ink;
            using (GraphicsPath p = Glyphs.Rounded(r, 8f))
            using (SolidBrush b = new SolidBrush(enabled ? fill : Bar)) g.FillPath(b, p);
            RectangleF textRect = r;
            if (glyph != null)
            {
                // The glyph takes a 20-pixel square 12 pixels from the left edge, centred
                // vertically: for the 44-pixel pause button its top is 344 + 12 = 356. The text
                // then centres in the width left after the first 28 pixels.
                glyph(g, new RectangleF(r.X + 12, r.Y + (r.Height - 20) / 2, 20, 20), fg);
                textRect = new RectangleF(r.X + 28, r.Y, r.Width - 28, r.Height);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush b = new SolidBrush(fg))
                g.DrawString(text, fill == Gold ? bigFont : font, b, textRect, sf);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees the timer and the two fonts the form created itself.
                spin.Dispose();
                font.Dispose();
                bigFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
