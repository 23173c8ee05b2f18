/*
 * Installs, updates, starts and uninstalls a Windows desktop app from a borderless progress
 * window. A background thread fetches a JSON manifest and compares its version with the one
 * recorded on disk. It then either patches a copy of the installed folder or downloads and
 * extracts a full package. In both cases the staged folder is swapped into place, shortcuts and an
 * uninstall registry entry are created, and the app is started. With the uninstall flag, the same
 * window asks for confirmation and then removes processes, shortcuts, the registry entry and
 * files. Worker threads touch the UI only through Ui and share the volatile flags _abort,
 * _swapping and _uninstalling with the UI thread, while log lines stay in memory until FlushLog
 * writes them to launcher.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ComJalvolin
{
    /// <summary>
    /// The form is both the progress window and the owner of every install, update and uninstall
    /// step; the steps run on background threads started from the Shown handler or from
    /// StartUninstall.
    /// </summary>
    internal sealed class Launcher : Form
    {
        // The setting COM_JALVOLIN_MANIFEST, when set, replaces the address, so a run can be
        // pointed at another update server.
        static readonly string MANIFEST = Environment.GetEnvironmentVariable("COM_JALVOLIN_MANIFEST") ?? "https://com-jalvolin.example/update/version.json";
        /// <summary>
        /// Name of the main executable inside the App folder. Its presence decides whether the app
        /// counts as installed and whether an extracted package is accepted.
        /// </summary>
        const string APP_EXE = "COM-JALVOLIN User.exe";
        /// <summary>
        /// Name of the live install folder under the root. App.new and App.old beside it serve as
        /// the staging and backup folders during a swap.
        /// </summary>
        const string APP_DIR = "App";
        /// <summary>
        /// Key under HKEY_CURRENT_USER that RegisterUninstall writes and UninstallWork deletes.
        /// </summary>
        const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\COM-JALVOLIN";
        /// <summary>
        /// Shortcut file name placed on the desktop and in the Start menu programs folder;
        /// DeleteShortcut looks for the same name in both places.
        /// </summary>
        const string LNK_MAIN = "torsadex COM-JALVOLIN.lnk";
        /// <summary>
        /// Shortcut that runs the stable launcher copy with /uninstall; it is created only in the
        /// programs folder.
        /// </summary>
        const string LNK_UNINST = "ถอนการติดตั้ง torsadex COM-JALVOLIN.lnk";

        readonly Label _status = new Label();
        readonly Label _detail = new Label();
        readonly Label _pct = new Label();
        readonly GradientBar _bar = new GradientBar();
        readonly FlatBtn _cancel = new FlatBtn();
        readonly FlatBtn _close = new FlatBtn();
        readonly Font _titleFont = Theme.F(30f, FontStyle.Bold);
        /// <summary>
        /// Set by the first cancel press and read by the worker between steps and after each
        /// downloaded chunk, so it is volatile.
        /// </summary>
        volatile bool _abort;
        readonly bool _selftest;
        readonly bool _uninstall;
        /// <summary>
        /// True while the uninstall thread runs. It keeps StartUninstall from starting a second
        /// thread and decides what the button does.
        /// </summary>
        volatile bool _uninstalling;
        /// <summary>
        /// True from the first folder move to the end of the second move during a swap. The cancel
        /// timer waits while it is set, and every catch path that can follow a swap sets it back to
        /// false.
        /// </summary>
        volatile bool _swapping;
        /// <summary>
        /// Milliseconds that Pace sleeps between steps; zero or less turns the delay off.
        /// </summary>
        readonly int _pace;
        readonly string _log;
        /// <summary>
        /// In-memory log, locked on itself because worker threads append to it and FlushLog writes
        /// it out.
        /// </summary>
        readonly StringBuilder _logBuf = new StringBuilder();
        /// <summary>
        /// Client point where a left press started in the header; OnDragMove moves the window by
        /// the distance from it.
        /// </summary>
        Point _drag;
        bool _dragging;

        /// <summary>
        /// Per-user local application data folder plus a fixed name. It holds the App folder, its
        /// staging siblings, the log and the stable launcher copy.
        /// </summary>
        readonly string _root;
        readonly string _appDir;
        readonly string _appExe;
        /// <summary>
        /// Plain-text version of the installed app. It is written only after a successful swap and
        /// read back by ReadLocalVersion and RegisterUninstall.
        /// </summary>
        readonly string _verFile;

        /// <summary>
        /// selftest runs every step except starting the app and starts removal without a click in
        /// uninstall mode; pace slows the steps; uninstall switches the window to the
        /// confirm-and-remove mode.
        /// </summary>
        public Launcher(bool selftest, int pace, bool uninstall)
        {
            _selftest = selftest;
            _uninstall = uninstall;
            _pace = pace;
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "COM-JALVOLIN");
            // The root is created up front so the log file has a folder even on a first run that
            // stops offline.
            Directory.CreateDirectory(_root);
            _appDir = Path.Combine(_root, APP_DIR);
            _appExe = Path.Combine(_appDir, APP_EXE);
            _verFile = Path.Combine(_appDir, "version.txt");
            _log = Path.Combine(_root, "launcher.log");

            // UserPaint with double buffering lets OnPaint draw the whole background in one pass
            // without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = "COM-JALVOLIN";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 372);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ShowInTaskbar = true;
            KeyPreview = true;
            // This must come after ClientSize is set, because the rounded clip region is built
            // from the client size.
            ApplyRegion();

            _close.Text = "✕";
            _close.Font = Theme.F(11f, FontStyle.Regular);
            _close.Size = new Size(34, 28);
            // The button is placed from the right edge: 620 − 34 − 18 puts its left side at x =
            // 568.
            _close.Location = new Point(ClientSize.Width - _close.Width - 18, 16);
            _close.Click += (a, b) => OnCancelClicked();
            Controls.Add(_close);

            _status.AutoSize = false;
            _status.Font = Theme.F(12f, FontStyle.Regular);
            _status.ForeColor = Theme.Text;
            _status.BackColor = Color.Transparent;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.SetBounds(40, 196, 540, 28);
            _status.Text = _uninstall ? "ต้องการถอนการติดตั้ง torsadex COM-JALVOLIN?" : "กำลังเริ่มต้น…";
            Controls.Add(_status);

            _pct.AutoSize = false;
            _pct.Font = Theme.F(12f, FontStyle.Bold);
            _pct.ForeColor = Theme.Text;
            _pct.BackColor = Color.Transparent;
            _pct.TextAlign = ContentAlignment.MiddleRight;
            // The percent label overlaps the right end of the status label (x 470 to 580). Status
            // is left-aligned and percent right-aligned so they share one row.
            _pct.SetBounds(470, 196, 110, 28);
            _pct.Text = "";
            Controls.Add(_pct);

            _bar.SetBounds(40, 232, 540, 12);
            // The bar animates until the first Prog call gives it a real value; Busy switches it
            // back for steps with no measurable progress.
            _bar.Marquee = true;
            Controls.Add(_bar);

            _detail.AutoSize = false;
            _detail.Font = Theme.F(9f, FontStyle.Regular);
            _detail.ForeColor = Theme.Muted;
            _detail.BackColor = Color.Transparent;
            _detail.TextAlign = ContentAlignment.MiddleLeft;
            _detail.SetBounds(40, 250, 540, 22);
            _detail.Text = _uninstall ? "จะลบโปรแกรมและไอคอนออกจากเครื่องนี้ทั้งหมด (กด ✕ เพื่อยกเลิก)" : "—";
            Controls.Add(_detail);

            // In uninstall mode the bottom button becomes the highlighted confirm action, and the
            // bar stays still until removal starts.
            if (_uninstall)
            {
                _bar.Marquee = false;
                _cancel.Text = "ถอนการติดตั้ง";
                _cancel.Accent = true;
            }
            else
            {
                _cancel.Text = "ยกเลิก";
            }
            _cancel.Font = Theme.F(10.5f, FontStyle.Regular);
            _cancel.Size = new Size(140, 40);
            _cancel.Location = new Point(ClientSize.Width - _cancel.Width - 40, 296);
            // One button has three roles. During install or update it cancels. In uninstall mode
            // the first press starts removal, and a press after removal has re-enabled the button
            // closes the window.
            _cancel.Click += (a, b) =>
            {
                if (!_uninstall)
                {
                    OnCancelClicked();
                }
                else if (!_uninstalling)
                {
                    StartUninstall();
                }
                else
                {
                    Close();
                }
            };
            Controls.Add(_cancel);

            MouseDown += OnDragDown;
            MouseMove += OnDragMove;
            MouseUp += (a, b) => _dragging = false;
            // Escape always goes through the cancel path; Enter starts removal only in uninstall
            // mode.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    OnCancelClicked();
                }
                else if (e.KeyCode == Keys.Return && _uninstall)
                {
                    StartUninstall();
                }
            };
            // Work starts on Shown, so the window handle already exists and the first Ui calls are
            // not dropped. The thread is STA because EnsureShortcut creates COM shell link objects
            // on it.
            Shown += (a, b) =>
            {
                if (_uninstall)
                {
                    if (_selftest)
                    {
                        StartUninstall();
                    }
                    return;
                }
                var t = new Thread(Work);
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            };
        }

        /// <summary>
        /// Clips the borderless window to a rounded rectangle with 14-pixel corners; the path is
        /// disposed once the Region has been built from it.
        /// </summary>
        void ApplyRegion()
        {
            using (var p = Theme.RoundRect(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), 14f))
            {
                Region = new Region(p);
            }
        }

        void OnDragDown(object s, MouseEventArgs e)
        {
            // Only presses with the left button in the top 170 pixels (the header above the
            // divider at y = 150) start a drag, so clicks on the labels and bar never move the
            // window.
            if (e.Button != MouseButtons.Left || e.Y > 170) return;
            _dragging = true;
            _drag = e.Location;
        }

        void OnDragMove(object s, MouseEventArgs e)
        {
            if (!_dragging) return;
            // The pointer keeps the same client offset after each move. Pressing at (100,50) and
            // then moving to (110,55) shifts the window 10 pixels right and 5 down.
            Location = new Point(Location.X + e.X - _drag.X, Location.Y + e.Y - _drag.Y);
        }

        /// <summary>
        /// Draws the background, two soft color glows, the icon tile, title, subtitle, divider and
        /// border. The child controls have transparent backs and sit on top of this drawing.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Rectangle r = ClientRectangle;

            using (var b = new SolidBrush(Theme.Bg))
            {
                g.FillRectangle(b, r);
            }
            using (var glow = new GraphicsPath())
            {
                // The ellipse lies partly off the canvas, so only its lower part shows as a glow
                // from the top-left. The gradient fades from a faint tint at its center to fully
                // transparent at the edge.
                glow.AddEllipse(-160, -230, 620, 420);
                using (var pg = new PathGradientBrush(glow))
                {
                    pg.CenterColor = Color.FromArgb(46, Theme.Purple);
                    pg.SurroundColors = new[] { Color.FromArgb(0, Theme.Bg) };
                    g.FillPath(pg, glow);
                }
            }
            using (var glow2 = new GraphicsPath())
            {
                // The second glow does the same from the top-right corner with the red tint.
                glow2.AddEllipse(300, -200, 520, 360);
                using (var pg = new PathGradientBrush(glow2))
                {
                    pg.CenterColor = Color.FromArgb(34, Theme.Red);
                    pg.SurroundColors = new[] { Color.FromArgb(0, Theme.Bg) };
                    g.FillPath(pg, glow2);
                }
            }
            RectangleF icoR = new RectangleF(40f, 44f, 52f, 52f);
            using (var ip = Theme.RoundRect(icoR, 14f))
            using (var ib = new LinearGradientBrush(icoR, Theme.Purple, Theme.Red, LinearGradientMode.ForwardDiagonal))
            using (var rp = new Pen(ib, 3f))
            using (var bg = new SolidBrush(Color.FromArgb(255, 26, 17, 40)))
            {
                g.FillPath(bg, ip);
                g.DrawPath(rp, ip);
            }
            using (var f = Theme.F(20f, FontStyle.Bold))
            using (var br = new LinearGradientBrush(icoR, Theme.Red, Theme.Purple, LinearGradientMode.Horizontal))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // Draws a lightning glyph centered in the tile, filled with the reverse gradient
                // of the tile's border.
                g.DrawString("\u26A1", f, br, icoR, sf);
            }
            RectangleF titleR = new RectangleF(106f, 40f, 380f, 46f);
            using (var brt = new LinearGradientBrush(titleR, Theme.Red, Theme.Purple, LinearGradientMode.Horizontal))
            using (StringFormat sfL = StringFormat.GenericTypographic)
            {
                g.DrawString("COM-JALVOLIN", _titleFont, brt, titleR.Location, sfL);
            }
            using (var sub = Theme.F(10.5f, FontStyle.Regular))
            using (var ssub = new SolidBrush(Theme.Muted))
            {
                g.DrawString("torsadex · เข้าเล่นเครื่องเช่า", sub, ssub, new PointF(108f, 92f));
            }
            // The one-pixel divider is transparent at both ends and reaches alpha 150 at its
            // midpoint through the three-stop blend.
            using (var lb = new LinearGradientBrush(new Rectangle(40, 150, 540, 1),
                Color.FromArgb(0, Theme.Purple),
                Color.FromArgb(0, Theme.Red), 0f))
            {
                ColorBlend cb = new ColorBlend(3);
                cb.Colors = new[] {
                    Color.FromArgb(0, Theme.Purple),
                    Color.FromArgb(150, Theme.Purple),
                    Color.FromArgb(0, Theme.Red) };
                cb.Positions = new[] { 0f, 0.5f, 1f };
                lb.InterpolationColors = cb;
                g.FillRectangle(lb, new Rectangle(40, 150, 540, 1));
            }
            // The border is inset by half a pixel so the one-pixel pen falls inside the clip
            // region instead of being cut at the edge.
            using (var bp = Theme.RoundRect(new RectangleF(0.5f, 0.5f, r.Width - 1.5f, r.Height - 1.5f), 14f))
            using (var pen2 = new Pen(Color.FromArgb(70, Theme.Purple)))
            {
                g.DrawPath(pen2, bp);
            }
        }

        /// <summary>
        /// Runs the action on the UI thread, using BeginInvoke from workers so they never block.
        /// Calls made before the handle exists or after disposal are dropped, as are the exceptions
        /// raised when the form closes between the check and the call.
        /// </summary>
        void Ui(MethodInvoker a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (ObjectDisposedException) {}
            catch (InvalidOperationException) {}
        }

        /// <summary>
        /// A null detail keeps the current detail line, while an empty string clears it.
        /// </summary>
        void Say(string thai, string detail)
        {
            Ui(() =>
            {
                _status.Text = thai;
                if (detail != null) _detail.Text = detail;
            });
        }

        /// <summary>
        /// v is a fraction of the whole bar. For example, 0.4 sets the bar to 40% and the label to
        /// "40%", and the call also stops any marquee.
        /// </summary>
        void Prog(double v)
        {
            Ui(() =>
            {
                _bar.Marquee = false;
                _bar.Value = v;
                _pct.Text = ((int)Math.Round(v * 100)).ToString(CultureInfo.InvariantCulture) + "%";
            });
        }

        void Busy()
        {
            Ui(() =>
            {
                _bar.Marquee = true;
                _pct.Text = "";
            });
        }

        void Log(string line)
        {
            lock (_logBuf) _logBuf.AppendLine(line);
        }

        /// <summary>
        /// Rewrites the whole log file with everything buffered so far, as UTF-8 with a byte order
        /// mark. Errors are swallowed so a logging failure never ends a run.
        /// </summary>
        void FlushLog()
        {
            try
            {
                lock (_logBuf)
                {
                    File.WriteAllText(_log, _logBuf.ToString(), new UTF8Encoding(true));
                }
            }
            catch { }
        }

        /// <summary>
        /// First press sets the abort flag and closes after 700 ms so workers can notice it, or
        /// later once a swap of the app folder has ended; a second press closes at once.
        /// </summary>
        void OnCancelClicked()
        {
            if (!_abort)
            {
                _abort = true;
                Say("ยกเลิกแล้ว กำลังปิด…", "ยกเลิกโดยผู้ใช้");
                Ui(() => _cancel.Text = "ปิด");
                // A Windows Forms timer ticks on the UI thread. Close therefore runs there, and
                // the timer keeps ticking every 700 ms for as long as _swapping stays set.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 700;
                t.Tick += (a, b) => { if (_swapping) return; t.Stop(); Close(); };
                t.Start();
            }
            else
            {
                Close();
            }
        }

        void Pace()
        {
            // This slows a run for observation and is skipped once cancel is pressed.
            if (_pace > 0 && !_abort) Thread.Sleep(_pace);
        }

        /// <summary>
        /// Main install flow. It sets up TLS, reads the local state and fetches the manifest, then
        /// decides between patching, a full download, starting as-is, or stopping. After that it
        /// checks the executable, ensures shortcuts and starts the app. Every exit path flushes the
        /// log.
        /// </summary>
        void Work()
        {
            bool launched = false;
            Log("COM-JALVOLIN launcher  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Log("root=" + _root);
            Log("CLR " + Environment.Version + " | font " + Theme.Family + " | 64bit=" + (IntPtr.Size == 8));
            try
            {
                SetupTls();
                Pace();
                string localVer = ReadLocalVersion();
                bool appPresent = File.Exists(_appExe);
                Log("app present=" + appPresent + " local version=" + localVer);

                // A manifest failure does not end the run: mf stays null and the offline branch
                // below decides what happens.
                Manifest mf = null;
                Say("กำลังตรวจสอบเวอร์ชันล่าสุด…", MANIFEST);
                Busy();
                try
                {
                    mf = FetchManifest();
                    Log("manifest version=" + mf.version + " size=" + mf.size + " url=" + mf.url);
                }
                catch (Exception e)
                {
                    Log("manifest FAIL: " + e.Message);
                }

                bool needUpdate;
                // Offline with nothing installed, there is nothing to run, so the flow stops and
                // the button becomes close. Offline with the app present, the installed version
                // starts unchanged.
                if (mf == null)
                {
                    if (!appPresent)
                    {
                        Say("ติดตั้งครั้งแรกต้องต่ออินเทอร์เน็ต", "เชื่อมต่อ com-jalvolin.example ไม่ได้ ลองใหม่อีกครั้ง");
                        Ui(() => { _cancel.Text = "ปิด"; _cancel.Accent = false; _cancel.Invalidate(); });
                        Log("RESULT: offline + no app -> stop");
                        FlushLog();
                        return;
                    }
                    Say("ออฟไลน์ กำลังเปิดเวอร์ชันที่ติดตั้งไว้…", "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้");
                    needUpdate = false;
                }
                else
                {
                    // An update is needed when the executable is missing or the manifest version
                    // is numerically greater. For example, "1.10.0" beats "1.9.3" because 10 > 9.
                    // An equal or older manifest never triggers a downgrade.
                    needUpdate = !appPresent || CompareVer(mf.version, localVer) > 0;
                }
                if (needUpdate && !_abort)
                {
                    string titleThai = appPresent ? ("พบเวอร์ชันใหม่ " + mf.version) : ("กำลังติดตั้ง COM-JALVOLIN " + mf.version);
                    string note = (mf.notes != null && mf.notes.Count > 0) ? mf.notes[0] : "กำลังเตรียมไฟล์…";
                    Say(titleThai, note);
                    bool patched = false;
                    // The patch path needs an installed app, a version file that was actually read
                    // rather than the "0.0.0" fallback, and a manifest file list to verify
                    // against. The patch itself is looked up by the exact local version string.
                    if (appPresent && localVer != "0.0.0" && mf.files.Count > 0)
                    {
                        PatchEntry pe;
                        if (mf.patches != null && mf.patches.TryGetValue(localVer, out pe))
                        {
                            try
                            {
                                Log("PATCH path: " + localVer + " -> " + mf.version + "  " + pe.url);
                                ApplyPatch(mf, pe);
                                patched = true;
                                Log("patch applied ok, version=" + mf.version);
                            }
                            catch (Exception e)
                            {
                                // On any patch failure the swap flag is cleared, leftover App.new
                                // and App.old folders are removed, and the flow falls through to
                                // the full download below.
                                _swapping = false;
                                Log("patch FAILED: " + e.Message + " -> ถอยไปโหลดเต็ม");
                                Say("อัปเดตแบบเร็วไม่สำเร็จ กำลังโหลดตัวเต็ม…", "");
                                CleanupWork();
                            }
                        }
                    }
                    if (!patched && !_abort)
                    {
                        // The full package goes to the temp work folder. Its download fills the
                        // bar from 5% to 72% (0.05 + 0.67).
                        string tmpZip = Path.Combine(WorkDir(), "com-jalvolin-update.zip");
                        DownloadFile(mf.url, mf.size, tmpZip, 0.05, 0.67, "กำลังดาวน์โหลดโปรแกรม…");
                        // DownloadFile returns normally on cancel and leaves a partial file, so
                        // the flag is checked again before verifying.
                        if (_abort) { FlushLog(); return; }
                        VerifyFile(tmpZip, mf.size, mf.sha256);
                        Prog(0.80);
                        if (_abort) { FlushLog(); return; }
                        InstallZip(tmpZip, mf.version);
                        try { File.Delete(tmpZip); } catch { }
                    }
                    Prog(0.97);
                }
                else if (!_abort && mf != null)
                {
                    Prog(0.90);
                    // Shows the local version, or the manifest's version when no version file
                    // exists.
                    Say("เป็นเวอร์ชันล่าสุดแล้ว", "v" + (localVer == "0.0.0" ? mf.version : localVer));
                }
                if (_abort) { FlushLog(); return; }

                // This check covers every branch, including the offline one, before shortcuts are
                // made or the app is started.
                if (!File.Exists(_appExe))
                {
                    throw new FileNotFoundException("ไม่พบไฟล์แอปหลังติดตั้ง: " + _appExe);
                }
                EnsureShortcuts();
                Prog(1.0);
                Say("พร้อมใช้งาน กำลังเปิดโปรแกรม…", APP_EXE);
                Log("launch: " + _appExe);
                if (_selftest)
                {
                    Log("RESULT: SELFTEST OK (ข้ามการเปิดแอปจริง)");
                }
                else
                {
                    LaunchApp();
                    launched = true;
                    Log("RESULT: LAUNCHED");
                }
            }
            catch (Exception e)
            {
                // Any failure from download, verify, install or shortcut setup leaves the window
                // open with a close button, so the message stays readable.
                _swapping = false;
                Log("FATAL " + e);
                Say("เกิดข้อผิดพลาด", e.Message);
                Ui(() => { _cancel.Text = "ปิด"; _cancel.Accent = false; _cancel.Invalidate(); });
                FlushLog();
                return;
            }
            FlushLog();
            // The window closes itself only after a launch or a selftest; after cancel, an error
            // or the offline stop it stays until the user closes it.
            if (launched || _selftest)
            {
                Thread.Sleep(launched ? 900 : 400);
                Ui(() => Close());
            }
        }

        /// <summary>
        /// Sets the TLS versions that HttpWebRequest may use. If the runtime rejects the combined
        /// value, only TLS 1.2 is set. The setting is process-wide, so it must run before the first
        /// request.
        /// </summary>
        void SetupTls()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 8;
            Log("TLS forced = " + (int)ServicePointManager.SecurityProtocol);
        }

        /// <summary>
        /// The ticks query value makes each manifest URL unique, and NoCacheNoStore bypasses the
        /// local cache, so a fresh manifest is read on every run. The request gives up after 12
        /// seconds.
        /// </summary>
        Manifest FetchManifest()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(MANIFEST + "?t=" + DateTime.UtcNow.Ticks);
            req.Timeout = 12000;
            req.UserAgent = "COM-JALVOLIN-Launcher/1.0";
            req.Accept = "application/json,*/*";
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            string json;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                json = sr.ReadToEnd();
            }
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // The limit is raised to 8 MB so a large file list still deserializes.
            ser.MaxJsonLength = 8 * 1024 * 1024;
            // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and arrays
            // as object[]; any other top-level value is rejected here.
            var dict = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (dict == null) throw new Exception("manifest ไม่ใช่ JSON object");
            Manifest m = new Manifest();
            object v;
            // Every field is optional and keeps its default when missing. A size that is not
            // numeric makes Convert.ToInt64 throw, and Work then treats the fetch as failed.
            if (dict.TryGetValue("version", out v) && v != null) m.version = v.ToString();
            if (dict.TryGetValue("url", out v) && v != null) m.url = v.ToString();
            if (dict.TryGetValue("size", out v) && v != null) m.size = Convert.ToInt64(v, CultureInfo.InvariantCulture);
            // Hashes are lowercased here, although VerifyFile and VerifyAppAgainstManifest also
            // compare them without regard to case.
            if (dict.TryGetValue("sha256", out v) && v != null) m.sha256 = v.ToString().ToLowerInvariant();
            if (dict.TryGetValue("notes", out v) && v is object[])
            {
                foreach (object o in (object[])v) if (o != null) m.notes.Add(o.ToString());
            }
            // Keys are relative paths inside the App folder and may use forward slashes. An entry
            // whose value is not an object is still listed, with size 0 and no hash, so only its
            // existence is checked.
            if (dict.TryGetValue("files", out v) && v is Dictionary<string, object>)
            {
                foreach (var kv in (Dictionary<string, object>)v)
                {
                    FileEntry fe = new FileEntry();
                    var fd = kv.Value as Dictionary<string, object>;
                    if (fd != null)
                    {
                        object x;
                        if (fd.TryGetValue("size", out x) && x != null) fe.size = Convert.ToInt64(x, CultureInfo.InvariantCulture);
                        if (fd.TryGetValue("sha256", out x) && x != null) fe.sha256 = x.ToString().ToLowerInvariant();
                    }
                    m.files[kv.Key] = fe;
                }
            }
            // Keys are from-versions, matched exactly against the local version text; entries
            // without a url are dropped.
            if (dict.TryGetValue("patches", out v) && v is Dictionary<string, object>)
            {
                foreach (var kv in (Dictionary<string, object>)v)
                {
                    PatchEntry pe = new PatchEntry();
                    var pd = kv.Value as Dictionary<string, object>;
                    if (pd != null)
                    {
                        object x;
                        if (pd.TryGetValue("url", out x) && x != null) pe.url = x.ToString();
                        if (pd.TryGetValue("size", out x) && x != null) pe.size = Convert.ToInt64(x, CultureInfo.InvariantCulture);
                        if (pd.TryGetValue("sha256", out x) && x != null) pe.sha256 = x.ToString().ToLowerInvariant();
                    }
                    if (!string.IsNullOrEmpty(pe.url)) m.patches[kv.Key] = pe;
                }
            }
            // url is the only required field, because the full download must always be possible.
            if (string.IsNullOrEmpty(m.url)) throw new Exception("manifest ไม่มี url");
            return m;
        }

        /// <summary>
        /// The version text is trimmed of whitespace and newlines. A missing or unreadable file
        /// gives "0.0.0", which Work reads as "version unknown".
        /// </summary>
        string ReadLocalVersion()
        {
            try
            {
                if (File.Exists(_verFile))
                {
                    return File.ReadAllText(_verFile, Encoding.UTF8).Trim();
                }
            }
            catch { }
            return "0.0.0";
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers, padding the shorter one with zeros.
        /// "1.2" against "1.2.0" gives 0, and "2.0" against "1.9.9" gives 1. A null side counts as
        /// "0".
        /// </summary>
        static int CompareVer(string a, string b)
        {
            string[] pa = (a ?? "0").Split('.');
            string[] pb = (b ?? "0").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? SafeInt(pa[i]) : 0;
                int y = i < pb.Length ? SafeInt(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Non-digits are stripped first: "3-beta" becomes 3 and "rc" becomes 0. A part too long
        /// for an int fails TryParse and also counts as 0.
        /// </summary>
        static int SafeInt(string s)
        {
            int n;
            return int.TryParse(new string(DigitsOnly(s)), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        static char[] DigitsOnly(string s)
        {
            List<char> l = new List<char>();
            foreach (char c in s)
            {
                if (c >= '0' && c <= '9') l.Add(c);
            }
            // An empty result becomes "0", so TryParse always gets at least one digit.
            if (l.Count == 0) l.Add('0');
            return l.ToArray();
        }

        /// <summary>
        /// Streams the response in 128 KB chunks into dst and maps progress onto pBase to pBase +
        /// pSpan. The total comes from Content-Length, else from the given size; if both are zero
        /// the bar stays at pBase. With pBase 0.05 and pSpan 0.67, a quarter of the file shows
        /// 0.2175, or 22%.
        /// </summary>
        void DownloadFile(string url, long size, string dst, double pBase, double pSpan, string sayThai)
        {
            Log("download " + url + " -> " + dst);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "COM-JALVOLIN-Launcher/1.0";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                long total = resp.ContentLength > 0 ? resp.ContentLength : size;
                byte[] buf = new byte[128 * 1024];
                long got = 0;
                var t0 = DateTime.UtcNow;
                using (var src = resp.GetResponseStream())
                using (var fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024))
                {
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (_abort)
                        {
                            Log("download cancelled at " + got);
                            // Cancel returns without an exception and leaves a partial file;
                            // callers must check _abort themselves.
                            return;
                        }
                        fs.Write(buf, 0, n);
                        got += n;
                        double frac = total > 0 ? (double)got / total : 0;
                        // The one-millisecond floor avoids dividing by zero on a chunk that
                        // arrives at once.
                        double sec = Math.Max((DateTime.UtcNow - t0).TotalSeconds, 0.001);
                        Prog(pBase + frac * pSpan);
                        // One MB here is 1,048,576 bytes; the UI is updated once per chunk.
                        Say(sayThai, string.Format(CultureInfo.InvariantCulture,
                            "{0:n1} / {1:n1} MB · {2:n1} MB/s", got / 1048576.0, total / 1048576.0, (got / 1048576.0) / sec));
                    }
                }
                Log("downloaded " + got + " bytes");
            }
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters, reading the file as a stream rather
        /// than all at once.
        /// </summary>
        static string Sha256File(string path)
        {
            using (var stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The size check is skipped when the expected size is zero or less, and the hash check
        /// when no hash is given. Any mismatch throws, which ends the flow or triggers the patch
        /// fallback.
        /// </summary>
        void VerifyFile(string path, long size, string sha256)
        {
            Say("กำลังตรวจสอบไฟล์…", "ความถูกต้องของแพ็กเกจ");
            long f = new FileInfo(path).Length;
            if (size > 0 && f != size) throw new Exception("ขนาดไฟล์ไม่ตรง (" + f + " != " + size + ")");
            if (!string.IsNullOrEmpty(sha256))
            {
                string actual = Sha256File(path);
                Log("sha256 expect=" + sha256 + " got=" + actual);
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("ลายเซ็นไฟล์ไม่ตรง (ไฟล์อาจเสียหาย)");
            }
        }

        /// <summary>
        /// Downloads and verifies the patch zip (bar 5% to 40%), copies the live App to App.new and
        /// extracts the entries over that copy. It then applies the deletions, verifies the folder
        /// against the manifest and swaps it in. Any exception goes to Work, which falls back to
        /// the full download.
        /// </summary>
        void ApplyPatch(Manifest m, PatchEntry pe)
        {
            string patchZip = Path.Combine(WorkDir(), "com-jalvolin-patch.zip");
            DownloadFile(pe.url, pe.size, patchZip, 0.05, 0.35, "กำลังดาวน์โหลดแพตช์ (อัปเดตเร็ว)…");
            if (_abort) throw new Exception("ยกเลิก");
            VerifyFile(patchZip, pe.size, pe.sha256);
            Prog(0.42);
            string newDir = Path.Combine(_root, "App.new");
            string oldDir = Path.Combine(_root, "App.old");
            // Leftovers from an interrupted earlier run are removed so the copy starts fresh and
            // the later moves find free names.
            if (Directory.Exists(newDir)) DeleteDir(newDir);
            if (Directory.Exists(oldDir)) DeleteDir(oldDir);
            Say("กำลังอัปเดตไฟล์…", "เตรียมฐานเดิม");
            Busy();
            CopyDir(_appDir, newDir);
            Prog(0.55);
            Say("กำลังอัปเดตไฟล์…", "ใช้แพตช์");
            List<string> deletes = new List<string>();
            int replaced = 0;
            using (var za = System.IO.Compression.ZipFile.OpenRead(patchZip))
            {
                foreach (var e in za.Entries)
                {
                    // Entries with an empty Name are folder entries and carry no data.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    // _patch.json at the zip root is metadata and is never extracted; its "delete"
                    // array lists relative paths to remove from the new folder.
                    if (string.Equals(e.FullName, "_patch.json", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var sr = new StreamReader(e.Open(), Encoding.UTF8))
                        {
                            var pd = new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                            if (pd != null)
                            {
                                object a;
                                if (pd.TryGetValue("delete", out a) && a is object[])
                                {
                                    foreach (object x in (object[])a)
                                        if (x != null) deletes.Add(x.ToString());
                                }
                            }
                        }
                        continue;
                    }
                    string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // An entry whose path resolves outside App.new, such as "../x.dll", fails the
                    // whole patch.
                    string target = InsideDir(newDir, rel);
                    if (target == null) throw new Exception("patch: ไฟล์อยู่นอกโฟลเดอร์แอป " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                    replaced++;
                }
            }
            Log("patch: replaced " + replaced + " file(s), delete " + deletes.Count);
            Prog(0.66);
            // Deletions run after all extraction, so a path that is both extracted and listed ends
            // up deleted. Each delete that fails or points outside the folder is logged and
            // skipped.
            foreach (string d in deletes)
            {
                try
                {
                    string p = InsideDir(newDir, d.Replace('/', Path.DirectorySeparatorChar));
                    if (p == null)
                    {
                        Log("del " + d + ": อยู่นอกโฟลเดอร์แอป");
                        continue;
                    }
                    if (File.Exists(p))
                    {
                        File.SetAttributes(p, FileAttributes.Normal);
                        File.Delete(p);
                    }
                }
                catch (Exception ex)
                {
                    Log("del " + d + ": " + ex.Message);
                }
            }
            Say("กำลังตรวจสอบความถูกต้อง…", m.files.Count + " ไฟล์");
            // Verification runs on App.new before the swap, so a mismatch leaves the live App
            // untouched.
            VerifyAppAgainstManifest(newDir, m.files);
            Prog(0.90);
            if (!File.Exists(Path.Combine(newDir, APP_EXE)))
            {
                throw new Exception("patch: ไม่พบ " + APP_EXE + " หลังแพตช์");
            }
            // Swap order: App to App.old, then App.new to App. If the first move fails, App is
            // copied to App.old and deleted so the second move has a free name; a delete stopped
            // by a file in use is undone from that copy. A pending cancel waits for the swap.
            _swapping = true;
            if (Directory.Exists(_appDir))
            {
                try { Directory.Move(_appDir, oldDir); }
                catch (Exception e)
                {
                    Log("move App->App.old: " + e.Message);
                    CopyDir(_appDir, oldDir);
                    try { DeleteDir(_appDir); }
                    catch { RestoreMissing(oldDir, _appDir); throw; }
                }
            }
            try { Directory.Move(newDir, _appDir); }
            catch (Exception e)
            {
                Log("move new->App: " + e.Message + " -> rollback");
                // The backup is moved back only if App is actually gone; the original exception is
                // then rethrown to Work.
                if (Directory.Exists(oldDir) && !Directory.Exists(_appDir))
                {
                    try { Directory.Move(oldDir, _appDir); } catch { }
                }
                throw;
            }
            _swapping = false;
            try
            {
                // The version file goes into the App folder that was just swapped in. If the write
                // fails it is ignored, and the version stays unrecorded.
                File.WriteAllText(_verFile, m.version, new UTF8Encoding(false));
            }
            catch { }
            if (Directory.Exists(oldDir))
            {
                try { DeleteDir(oldDir); } catch { }
            }
            try { File.Delete(patchZip); } catch { }
        }

        /// <summary>
        /// Each listed file must exist, with size and hash checked when the manifest gives them.
        /// Files in the folder that the list does not name are not checked.
        /// </summary>
        void VerifyAppAgainstManifest(string dir, Dictionary<string, FileEntry> files)
        {
            foreach (var kv in files)
            {
                string p = Path.Combine(dir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(p)) throw new Exception("verify: ขาดไฟล์ " + kv.Key);
                if (kv.Value.size > 0 && new FileInfo(p).Length != kv.Value.size)
                    throw new Exception("verify: ขนาดไม่ตรง " + kv.Key);
                if (!string.IsNullOrEmpty(kv.Value.sha256))
                {
                    string h = Sha256File(p);
                    if (!string.Equals(h, kv.Value.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("verify: sha256 ไม่ตรง " + kv.Key);
                }
            }
        }

        /// <summary>
        /// A separator is appended to the root so that a sibling such as "App.new2" does not pass
        /// as being inside "App.new". GetFullPath resolves ".." segments before the prefix test.
        /// The method returns the full path, or null when the path falls outside.
        /// </summary>
        static string InsideDir(string baseDir, string rel)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Each destination path is dst plus the part of the source path after src. The trailing
        /// separator is trimmed so that part starts with a separator. Existing files are
        /// overwritten.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            src = src.TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dst + d.Substring(src.Length));
            }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string t = dst + f.Substring(src.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t, true);
            }
        }

        /// <summary>
        /// Puts back from the copy each file that a failed delete removed; the files still in dir
        /// are the ones in use and stay as they are.
        /// </summary>
        static void RestoreMissing(string copy, string dir)
        {
            // copy must be passed without a trailing separator, so each suffix keeps its leading
            // separator when appended to dir.
            foreach (string f in Directory.GetFiles(copy, "*", SearchOption.AllDirectories))
            {
                string t = dir + f.Substring(copy.Length);
                if (File.Exists(t)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
        }

        /// <summary>
        /// Removes both staging folders left by a failed patch; errors are ignored so the full
        /// download can still go ahead.
        /// </summary>
        void CleanupWork()
        {
            foreach (string d in new[] { Path.Combine(_root, "App.new"), Path.Combine(_root, "App.old") })
            {
                if (Directory.Exists(d))
                {
                    try { DeleteDir(d); } catch { }
                }
            }
        }

        /// <summary>
        /// Extracts the package into App.new, finds the folder that holds the executable, and swaps
        /// it in place of App with App.old as the backup. It then records the version and removes
        /// the backup.
        /// </summary>
        void InstallZip(string zip, string version)
        {
            Say("กำลังติดตั้ง…", "แตกไฟล์ลงเครื่อง");
            Busy();
            string stage = Path.Combine(_root, "App.new");
            string old = Path.Combine(_root, "App.old");
            if (Directory.Exists(stage)) DeleteDir(stage);
            if (Directory.Exists(old)) DeleteDir(old);
            Directory.CreateDirectory(stage);
            Log("extract -> " + stage);
            // The staging folder was just recreated empty, so extraction never meets an existing
            // file.
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, stage);
            Prog(0.90);
            string srcRoot = stage;
            if (!File.Exists(Path.Combine(stage, APP_EXE)))
            {
                // Accepts a package that wraps everything in a single top-level folder. If the zip
                // holds only "Pkg/" with the executable inside, Pkg becomes the new App.
                string[] dirs = Directory.GetDirectories(stage);
                string[] files = Directory.GetFiles(stage);
                if (files.Length == 0 && dirs.Length == 1 && File.Exists(Path.Combine(dirs[0], APP_EXE)))
                {
                    srcRoot = dirs[0];
                }
            }
            if (!File.Exists(Path.Combine(srcRoot, APP_EXE)))
            {
                throw new Exception("ไม่พบ " + APP_EXE + " ในแพ็กเกจ");
            }
            // A pending cancel waits for the swap, so App is not left missing.
            _swapping = true;
            if (Directory.Exists(_appDir))
            {
                try { Directory.Move(_appDir, old); }
                catch (Exception e)
                {
                    Log("move App->App.old fail: " + e.Message + " (ลองลบทีละไฟล์)");
                    // A file in use can stop the delete part way, so App is copied to App.old
                    // first; the copy undoes such a delete and serves the rollback below.
                    CopyDir(_appDir, old);
                    try { DeleteDir(_appDir); }
                    catch { RestoreMissing(old, _appDir); throw; }
                }
            }
            // srcRoot is either the staging folder itself or its single subfolder. In the second
            // case an empty App.new shell remains and is deleted below.
            try { Directory.Move(srcRoot, _appDir); }
            catch (Exception e)
            {
                Log("move new->App fail: " + e.Message + " -> rollback");
                if (Directory.Exists(old) && !Directory.Exists(_appDir))
                {
                    try { Directory.Move(old, _appDir); } catch { }
                }
                throw;
            }
            _swapping = false;
            if (srcRoot != stage && Directory.Exists(stage))
            {
                try { DeleteDir(stage); } catch { }
            }
            try
            {
                File.WriteAllText(_verFile, version, new UTF8Encoding(false));
            }
            catch { }
            if (Directory.Exists(old))
            {
                try { DeleteDir(old); } catch (Exception e) { Log("del App.old: " + e.Message); }
            }
            Log("install ok, version=" + version);
            Prog(0.96);
        }

        /// <summary>
        /// Attributes are cleared first so read-only files do not stop the recursive delete.
        /// Attribute errors are ignored, but a failed delete throws to the caller.
        /// </summary>
        static void DeleteDir(string dir)
        {
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Copies the running launcher to a fixed path under the root, so shortcuts and the
        /// uninstall entry do not depend on where the launcher was started from. If the copy fails,
        /// the current path is used. All errors are logged and never end the run.
        /// </summary>
        void EnsureShortcuts()
        {
            try
            {
                string stableExe = Path.Combine(_root, "COM-JALVOLIN.exe");
                string cur = Application.ExecutablePath;
                if (!string.Equals(cur, stableExe, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Copy(cur, stableExe, true); Log("self-copy -> " + stableExe); }
                    catch (Exception e) { Log("self-copy fail: " + e.Message); stableExe = cur; }
                }
                if (string.IsNullOrEmpty(stableExe) || !File.Exists(stableExe))
                {
                    Log("stableExe invalid, ใช้ cur");
                    stableExe = cur;
                }
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string desc = "torsadex COM-JALVOLIN — เข้าเล่นเครื่องเช่า";
                string lnkDesk = Path.Combine(desktop, LNK_MAIN);
                string lnkMenu = Path.Combine(programs, LNK_MAIN);
                string lnkUn = Path.Combine(programs, LNK_UNINST);
                EnsureShortcut(lnkDesk, stableExe, desc, null);
                EnsureShortcut(lnkMenu, stableExe, desc, null);
                EnsureShortcut(lnkUn, stableExe, "ถอนการติดตั้ง torsadex COM-JALVOLIN", "/uninstall");
                RegisterUninstall(stableExe);
            }
            catch (Exception e)
            {
                Log("shortcuts: " + e.Message);
            }
        }

        void EnsureShortcut(string lnkPath, string target, string desc, string args)
        {
            try
            {
                // An existing shortcut is left as it is, even if it points elsewhere, so this only
                // fills in missing ones.
                if (File.Exists(lnkPath)) return;
                IShellLinkW link = (IShellLinkW)new ShellLink();
                link.SetPath(target);
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                link.SetIconLocation(target, 0);
                if (!string.IsNullOrEmpty(args)) link.SetArguments(args);
                if (!string.IsNullOrEmpty(desc)) link.SetDescription(desc);
                ((IPersistFile)link).Save(lnkPath, true);
                Marshal.ReleaseComObject(link);
                Log("shortcut -> " + lnkPath);
            }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Log("shortcut " + lnkPath + ": " + e.Message);
            }
        }

        void RegisterUninstall(string stableExe)
        {
            try
            {
                // Writing under HKEY_CURRENT_USER lists the app for the current user without
                // needing elevation.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY))
                {
                    if (k == null) return;
                    k.SetValue("DisplayName", "torsadex COM-JALVOLIN");
                    k.SetValue("DisplayIcon", stableExe);
                    // The version is read back from the version file, so it reflects the install
                    // or patch just finished.
                    k.SetValue("DisplayVersion", ReadLocalVersion());
                    k.SetValue("Publisher", "COM-JALVOLIN");
                    k.SetValue("InstallLocation", _root);
                    k.SetValue("UninstallString", "\"" + stableExe + "\" /uninstall");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    try
                    {
                        long sz = 0;
                        if (Directory.Exists(_appDir))
                        {
                            foreach (string f in Directory.GetFiles(_appDir, "*", SearchOption.AllDirectories))
                                sz += new FileInfo(f).Length;
                        }
                        // EstimatedSize is in kilobytes: 150 MB of app files gives 153,600. It is
                        // skipped when nothing was counted.
                        if (sz > 0) k.SetValue("EstimatedSize", (int)(sz / 1024), RegistryValueKind.DWord);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Log("reg uninstall: " + e.Message);
            }
        }

        void StartUninstall()
        {
            // The guard makes a click together with Enter start only one removal thread.
            if (_uninstalling) return;
            _uninstalling = true;
            Ui(() =>
            {
                _cancel.Text = "กำลังถอน…";
                _cancel.Enabled = false;
                _cancel.Invalidate();
            });
            Thread t = new Thread(UninstallWork);
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Closes the running app, deletes shortcuts, the registry entry and the App folder, then
        /// starts a hidden command that removes the whole root. On failure the window stays open
        /// and removal can be tried again.
        /// </summary>
        void UninstallWork()
        {
            try
            {
                Say("กำลังถอนการติดตั้ง…", "ปิดโปรแกรมที่เปิดอยู่");
                Prog(0.15);
                // The app is closed first because files in use would block the deletion. Each kill
                // waits up to 3 seconds, and failures are ignored.
                foreach (Process p in Process.GetProcessesByName("COM-JALVOLIN User"))
                {
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
                Thread.Sleep(500);
                Say("กำลังถอนการติดตั้ง…", "ลบไอคอน");
                DeleteShortcut(LNK_MAIN);
                DeleteShortcut(LNK_UNINST);
                Prog(0.5);
                Say("กำลังถอนการติดตั้ง…", "ลบรายการในระบบ");
                try { Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false); }
                catch (Exception e) { Log("del reg: " + e.Message); }
                Prog(0.7);
                Say("กำลังถอนการติดตั้ง…", "ลบไฟล์โปรแกรม");
                try
                {
                    if (Directory.Exists(_appDir)) DeleteDir(_appDir);
                }
                catch (Exception e) { Log("del app: " + e.Message); }
                // The root holds the stable launcher copy, which may be the running process. A
                // detached cmd waits 2 seconds and then removes the whole root, by which time this
                // window has closed after its 1.4-second pause.
                string cmdArgs = "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + _root + "\"";
                Process.Start(new ProcessStartInfo("cmd.exe", cmdArgs)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                Prog(1.0);
                Say("ถอนการติดตั้งเรียบร้อย", "ลบโปรแกรมและไอคอนทั้งหมดแล้ว");
                Ui(() =>
                {
                    _cancel.Text = "ปิด";
                    _cancel.Enabled = true;
                    _cancel.Accent = false;
                    _cancel.Invalidate();
                });
                Thread.Sleep(1400);
                Ui(() => Close());
            }
            catch (Exception e)
            {
                Log("uninstall FATAL " + e);
                Say("ถอนการติดตั้งไม่สำเร็จ", e.Message);
                Ui(() =>
                {
                    _cancel.Text = "ปิด";
                    _cancel.Enabled = true;
                    _cancel.Invalidate();
                });
                // Clearing the flag after a failure lets the re-enabled button or Enter start
                // another try instead of closing.
                _uninstalling = false;
            }
            FlushLog();
        }

        void DeleteShortcut(string name)
        {
            string[] spots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };
            foreach (string d in spots)
            {
                try
                {
                    string p = Path.Combine(d, name);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch (Exception e) { Log("del lnk " + name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// With UseShellExecute off, the edited environment block applies, so the app does not
        /// inherit ELECTRON_RUN_AS_NODE from the launcher's environment.
        /// </summary>
        void LaunchApp()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = _appExe;
            psi.WorkingDirectory = _appDir;
            psi.UseShellExecute = false;
            try { psi.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE"); } catch { }
            Process.Start(psi);
        }

        static string WorkDir()
        {
            // A fixed folder in the user's temp path holds the full and patch zips; each is
            // deleted after use.
            string d = Path.Combine(Path.GetTempPath(), "comlnw-launcher");
            Directory.CreateDirectory(d);
            return d;
        }

        protected override void Dispose(bool disposing)
        {
            // The title font belongs to the form; the fonts created in OnPaint are disposed by
            // their own using blocks.
            if (disposing && _titleFont != null) _titleFont.Dispose();
            base.Dispose(disposing);
        }

        sealed class FileEntry
        {
            public long size;
            public string sha256;
        }
        sealed class PatchEntry
        {
            public string url;
            public long size;
            public string sha256;
        }
        /// <summary>
        /// Parsed manifest. version defaults to "0.0.0" when the JSON leaves it out.
        /// </summary>
        sealed class Manifest
        {
            public string version = "0.0.0";
            public string url;
            public long size;
            public string sha256;
            public List<string> notes = new List<string>();
            /// <summary>
            /// File keys ignore case to match Windows paths, while patch keys are ordinal because
            /// they must equal the local version text exactly.
            /// </summary>
            public Dictionary<string, FileEntry> files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, PatchEntry> patches = new Dictionary<string, PatchEntry>(StringComparer.Ordinal);
        }
    }
}
