/*
 * Supplies a shared dark palette, a font family chosen once from the installed fonts, and a
 * rounded-rectangle path builder, all used by two self-painted WinForms controls. GradientBar runs
 * a 16 ms timer that eases its drawn fill toward the clamped Value, or slides a fixed-width
 * segment across when Marquee is on. FlatBtn records hover and press state from mouse events and
 * repaints as either a gradient accent button or a flat filled and bordered one. Both controls
 * paint with double buffering and shape everything with Theme.RoundRect paths, which they dispose
 * after use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ComJalvolin
{
    internal static class Theme
    {
        // purple/red brand palette
        public static readonly Color Bg = ColorTranslator.FromHtml("#0a0916");
        public static readonly Color Track = ColorTranslator.FromHtml("#1b1830");
        public static readonly Color Line = ColorTranslator.FromHtml("#241f3d");
        public static readonly Color Text = ColorTranslator.FromHtml("#ece9f7");
        public static readonly Color Muted = ColorTranslator.FromHtml("#8b86a8");
        public static readonly Color Red = ColorTranslator.FromHtml("#ff334e");
        public static readonly Color Purple = ColorTranslator.FromHtml("#952cff");

        /// <summary>
        /// Null means the font lookup has not run yet; the first read of Family scans the installed
        /// fonts once and caches the result.
        /// </summary>
        private static string _family;
        public static string Family
        {
            get
            {
                if (_family == null)
                {
                    // The first name found, in this order, wins, and matching ignores case.
                    string[] pref = { "Leelawadee UI", "Leelawadee", "Segoe UI", "Tahoma", "Microsoft Sans Serif" };
                    HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (InstalledFontCollection c = new InstalledFontCollection())
                    {
                        foreach (FontFamily f in c.Families) have.Add(f.Name);
                    }
                    // Fallback used when none of the preferred names are installed.
                    _family = "Microsoft Sans Serif";
                    for (int i = 0; i < pref.Length; i++)
                    {
                        if (have.Contains(pref[i])) { _family = pref[i]; break; }
                    }
                }
                return _family;
            }
        }

        /// <summary>
        /// If the chosen family cannot be constructed, the generic sans serif family is used at the
        /// same size and style.
        /// </summary>
        public static Font F(float size, FontStyle style)
        {
            try { return new Font(Family, size, style, GraphicsUnit.Point); }
            catch { return new Font(FontFamily.GenericSansSerif, size, style); }
        }

        /// <summary>
        /// The caller owns the returned path and must dispose it.
        /// </summary>
        public static GraphicsPath RoundRect(RectangleF r, float rad)
        {
            GraphicsPath p = new GraphicsPath();
            // A zero or negative size still yields a 1x1 square, so callers always receive a
            // non-empty path.
            if (r.Width <= 0f || r.Height <= 0f)
            {
                p.AddRectangle(new RectangleF(r.X, r.Y, 1f, 1f));
                return p;
            }
            // The corner diameter is capped at the shorter side so opposite arcs never overlap.
            // For the default 12 px bar, the area is 11 high and rad is 5.5, so d is 11 and the
            // ends become full semicircles; for a 120x38 FlatBtn, rad 9 gives d of 18.
            float d = Math.Min(rad, Math.Min(r.Width, r.Height) / 2f) * 2f;
            if (d <= 0.5f) { p.AddRectangle(r); return p; }
            // The arcs run clockwise from the top-left corner, and GDI+ joins them with the
            // straight edges.
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }
    }

    // smooth progress bar: eased fill + gradient + marquee mode
    internal sealed class GradientBar : Control
    {
        /// <summary>
        /// _value is the clamped target in [0,1]; _shown is the eased value that is actually
        /// painted.
        /// </summary>
        private double _value;
        private double _shown;
        private bool _marquee;
        /// <summary>
        /// Frame counter that drives the marquee position; it advances on every tick even outside
        /// marquee mode.
        /// </summary>
        private int _tick;
        private readonly Timer _timer;

        public GradientBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 12;
            _timer = new Timer();
            _timer.Interval = 16;
            _timer.Tick += OnTick;
            // The timer runs and repaints every tick until the control is disposed, so a Value
            // change needs no Invalidate of its own.
            _timer.Start();
        }

        public bool Marquee
        {
            get { return _marquee; }
            set { _marquee = value; Invalidate(); }
        }

        public double Value
        {
            get { return _value; }
            set { _value = value < 0 ? 0 : (value > 1 ? 1 : value); }
        }

        private void OnTick(object s, EventArgs e)
        {
            _tick++;
            double diff = _value - _shown;
            // Each tick closes 18% of the remaining gap; from 0 toward 1 that gives 0.18, then
            // about 0.328. The value snaps once it is within 0.0005 so the animation settles.
            if (Math.Abs(diff) > 0.0005) _shown += diff * 0.18; else _shown = _value;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The one-pixel reduction keeps the border stroke inside the client area.
            RectangleF area = new RectangleF(0, 0, Width - 1, Height - 1);
            float rad = area.Height / 2f;

            using (GraphicsPath track = Theme.RoundRect(area, rad))
            using (SolidBrush tb = new SolidBrush(Theme.Track))
            {
                g.FillPath(tb, track);
                using (Pen bp = new Pen(Theme.Line)) g.DrawPath(bp, track);
            }

            float fillW; float x = 0f;
            if (_marquee)
            {
                fillW = area.Width * 0.3f;
                float range = area.Width + fillW;
                // The segment slides from fully off the left edge to fully off the right. With
                // width 100, fillW is 30 and range is 130, so x moves from -30 to 100 in about 41
                // ticks and then wraps.
                x = (_tick * 3.2f) % range - fillW;
            }
            else
            {
                fillW = (float)(area.Width * _shown);
            }
            if (fillW < 2f) return;
            RectangleF fill = new RectangleF(x, 0, fillW, area.Height);
            // Trims a marquee segment that lies partly outside the track to its visible part.
            RectangleF clip = RectangleF.Intersect(fill, area);
            if (clip.Width < 1f) return;

            using (GraphicsPath clipPath = Theme.RoundRect(area, rad))
            {
                // The current clip is saved and restored afterwards so that later painting is not
                // clipped to the track.
                Region old = g.Clip;
                g.SetClip(clipPath, CombineMode.Intersect);

                // The gradient spans the whole unclipped segment, so the colour ramp travels with
                // the marquee rather than squeezing into its visible part. The width floor avoids
                // an empty brush rectangle.
                RectangleF grad = new RectangleF(fill.X, fill.Y, Math.Max(fill.Width, 1f), fill.Height);
                using (LinearGradientBrush lb = new LinearGradientBrush(grad, Theme.Red, Theme.Purple, LinearGradientMode.Horizontal))
                using (GraphicsPath fp = Theme.RoundRect(clip, rad))
                {
                    g.FillPath(lb, fp);
                    // A translucent white band over the top half of the fill gives the gloss
                    // highlight.
                    RectangleF gloss = new RectangleF(clip.X, clip.Y, clip.Width, clip.Height * 0.5f);
                    if (gloss.Height >= 1f)
                    using (GraphicsPath gp = Theme.RoundRect(gloss, gloss.Height / 2f))
                    using (SolidBrush gb = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
                    {
                        g.FillPath(gb, gp);
                    }
                }
                g.Clip = old;
                old.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping the timer prevents ticks from invalidating the control after it is
            // disposed.
            if (disposing && _timer != null) { _timer.Stop(); _timer.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // flat rounded button with hover + gradient accent
    internal sealed class FlatBtn : Control
    {
        private bool _hot;
        private bool _down;
        /// <summary>
        /// Assigning this field does not repaint the button; the change shows at the next paint.
        /// </summary>
        public bool Accent;

        public FlatBtn()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Size = new Size(120, 38);
        }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed look, so releasing outside the button does not leave it
        /// drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hot = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset places the one-pixel border on pixel centres so it draws
            // crisply.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Theme.RoundRect(r, 9))
            {
                if (Accent)
                {
                    using (LinearGradientBrush lb = new LinearGradientBrush(r, Theme.Red, Theme.Purple, LinearGradientMode.Horizontal))
                        g.FillPath(lb, p);
                    // Hovering darkens the gradient, and pressing darkens it further.
                    if (_hot)
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(_down ? 60 : 30, 0, 0, 0)))
                        g.FillPath(sb, p);
                }
                else
                {
                    Color bg = _down ? Color.FromArgb(38, 33, 62) : (_hot ? Color.FromArgb(30, 26, 50) : Color.FromArgb(22, 19, 40));
                    using (SolidBrush sb = new SolidBrush(bg))
                        g.FillPath(sb, p);
                    using (Pen bp = new Pen(_hot ? Color.FromArgb(90, Theme.Purple) : Theme.Line))
                        g.DrawPath(bp, p);
                }
            }
            Color fg = Accent ? Color.White : (_hot ? Theme.Text : Theme.Muted);
            // NoPrefix draws an ampersand literally instead of treating it as a mnemonic marker.
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}
