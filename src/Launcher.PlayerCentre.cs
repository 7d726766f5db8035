/*
 * Holds the shared launcher state, the skin theme and the drawing helpers, and builds the modal
 * player-centre window. Skin keeps a theme index in a text file under the roaming application-data
 * folder. Draw is the one place for antialiased rounded fills, gradients, strokes and
 * cover-cropped images, and the custom controls StatChip, Glow and ItemCard paint through it.
 * ShowWallet checks the account reply, records the identity and starts a one-minute background
 * heartbeat. It then creates seven nav pills that share one body panel and hands page building to
 * a CenterScope through the go action. Its lambdas capture actions that start as null and are
 * assigned later, so they must all be set before the final refreshHead, refreshAll, refreshBadge
 * and go(0) calls.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

partial class Launcher
{
    static bool zm = false;
    static bool dis = true;
    static readonly string[] RETIRED_FILES = new[] {
        "cstrike/sprites/xxrd_wing.spr",
        "cstrike/sprites/xxrd_gift.spr"
    };
    static readonly string[] CUSTOM_DIRS = new string[] { };
    static readonly Color BgDark = Color.FromArgb(10, 14, 20), Line = Color.FromArgb(30, 43, 58), TextDim = Color.FromArgb(138, 156, 178);
    static readonly string[] KzMaps = new[] { "kz_longjumps2" };
    /// <summary>
    /// Resolution choices stored as "WIDTHxHEIGHT" strings, ordered from smallest to largest.
    /// </summary>
    static readonly string[] ResList = new[] { "640x480", "800x600", "1024x768", "1280x720", "1280x960", "1366x768", "1440x900", "1600x900", "1920x1080" };
    static string g_csdir = null;
    static System.Action<int, Control> ToggleItem = null;
    static string g_nick = "", g_avatar = "", g_mode = "auth";
    static bool g_skipSplash = false;
    static string g_role = "";
    static Dictionary<string, object> me;
    static int g_level = 0;
    static object _logLock = new object();
    static string g_rejected = null;
    /// <summary>
    /// Rebuilt on every read, so a change to Base is picked up by the next API call without other
    /// updates.
    /// </summary>
    static string ApiBase { get { return Base + "/api/v1.php"; } }
    static string token = "";
    // ---------- 图标位图缓存（进程内） ----------
    static System.Collections.Generic.Dictionary<string, Bitmap> _iconCache = new System.Collections.Generic.Dictionary<string, Bitmap>();
    // ---------- 分类标签（商城 / 仓库） ----------
    static string g_catShop = "", g_catBag = "";
    static int g_bagView = 1;
    /// <summary>
    /// Both palettes hold eight colours, and each AvC2 entry is a darker shade of the AvC1 entry at
    /// the same index.
    /// </summary>
    static readonly Color[] AvC1 = new[] { Color.FromArgb(34, 211, 238), Color.FromArgb(244, 63, 94), Color.FromArgb(168, 85, 247), Color.FromArgb(34, 197, 94), Color.FromArgb(249, 115, 22), Color.FromArgb(59, 130, 246), Color.FromArgb(234, 179, 8), Color.FromArgb(20, 184, 166) };
    static readonly Color[] AvC2 = new[] { Color.FromArgb(14, 116, 144), Color.FromArgb(136, 19, 55), Color.FromArgb(76, 29, 149), Color.FromArgb(6, 95, 70), Color.FromArgb(124, 45, 18), Color.FromArgb(30, 58, 138), Color.FromArgb(113, 63, 18), Color.FromArgb(17, 94, 89) };
    static List<object> g_region = null; // null 未加载
    static bool g_regionBusy = false;    // 并发闸：防止重入

    // ---------- 皮肤注册表 ----------
    // 6 套皮肤：A1 = 主色，A2 = 辅色。
    // 追加新皮肤只需同时扩充 Names/A/B 三个长度相等的数组。
    static class Skin
    {
        public static readonly string[] Names = new[] { "冰蓝（默认）", "霓虹紫", "翡翠绿", "落日橙", "玫瑰红", "赛博青" };
        public static readonly Color[] A = new[] {
            Color.FromArgb(34, 211, 238), Color.FromArgb(167, 139, 250), Color.FromArgb(52, 211, 153),
            Color.FromArgb(251, 146, 60), Color.FromArgb(244, 114, 182), Color.FromArgb(45, 212, 191)
        };
        public static readonly Color[] B = new[] {
            Color.FromArgb(14, 165, 233), Color.FromArgb(124, 58, 237), Color.FromArgb(16, 185, 129),
            Color.FromArgb(234, 88, 12), Color.FromArgb(219, 39, 119), Color.FromArgb(13, 148, 136)
        };
        /// <summary>
        /// Index shared by Names, A and B, so it must stay within 0..5. The properties below do no
        /// bounds check, and Load is what brings a bad stored value back into range.
        /// </summary>
        public static int Idx = 0;
        public static Color A1 { get { return A[Idx]; } }
        public static Color A2 { get { return B[Idx]; } }
        public static string Name { get { return Names[Idx]; } }
        static string FilePath()
        {
            // CreateDirectory does nothing if the folder exists. Its failures are swallowed, so a
            // later read or write fails instead and is caught there.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
            try { Directory.CreateDirectory(dir); } catch {}
            return Path.Combine(dir, "skin.txt");
        }
        public static void Load()
        {
            // Any failure, such as a missing file or non-numeric text, selects skin 0. A file
            // holding "3\n" trims to "3" and selects skin 3.
            try { Idx = Convert.ToInt32(File.ReadAllText(FilePath()).Trim()); } catch { Idx = 0; }
            // A parsed value outside the table, such as 9 or -1, also falls back to the default
            // skin.
            if (Idx < 0 || Idx >= Names.Length) Idx = 0;
        }
        /// <summary>
        /// Only the bare index is written, and write errors are ignored, so the theme simply is not
        /// remembered.
        /// </summary>
        public static void Save() { try { File.WriteAllText(FilePath(), Idx.ToString(), Encoding.UTF8); } catch {} }
    }

    // ---------- 圆角绘制器 ----------
    // 统一启用 HighQuality 抗锯齿 + 半像素偏移（消除锯齿），并统一收口所有圆角图形，
    // 方便后续改一处全局生效。
    static class Draw
    {
        /// <summary>
        /// These settings stay on the Graphics object, so everything drawn after a Fill or Stroke
        /// call on it also uses them.
        /// </summary>
        public static void HiQ(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }
        public static GraphicsPath Round(Rectangle r, int rad) { return RoundF(r, rad); }
        /// <summary>
        /// The radius is clamped to half the shorter side so the corner arcs never overlap. For a
        /// 40x20 rectangle with radius 16 it becomes 10, and the ends turn into full semicircles.
        /// </summary>
        public static GraphicsPath RoundF(Rectangle r, float rad)
        {
            GraphicsPath p = new GraphicsPath();
            float w = r.Width, h = r.Height, maxRad = Math.Min(w, h) / 2f;
            if (rad > maxRad) rad = maxRad;
            if (rad < 0) rad = 0;
            float d = rad * 2;
            // A zero radius, after clamping, gives a plain rectangle instead of degenerate arcs.
            if (d <= 0.01f) { p.AddRectangle(r); return p; }
            // Corners are added clockwise, starting at the top-left arc at 180 degrees, and
            // CloseFigure joins the straight edges between them.
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.X + w - d, r.Y, d, d, 270, 90);
            p.AddArc(r.X + w - d, r.Y + h - d, d, d, 0, 90);
            p.AddArc(r.X, r.Y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }
        public static void Fill(Graphics g, Rectangle r, int rad, Color c)
        {
            // The rectangle is offset by half a pixel and shrunk by one before Rectangle.Round.
            // Because Math.Round rounds halves to even, (0,0,100,40) becomes (0,0,99,39), so the
            // right and bottom edges stay inside the control.
            HiQ(g); RectangleF rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            using (GraphicsPath p = RoundF(Rectangle.Round(rf), rad)) using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
        }
        public static void FillGrad(Graphics g, Rectangle r, int rad, Color c1, Color c2, float angle)
        {
            HiQ(g); RectangleF rf = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            // The gradient brush spans the unrounded float rectangle while the path uses the
            // rounded one, so the colour ramp runs the full width of the shape.
            using (GraphicsPath p = RoundF(Rectangle.Round(rf), rad))
            using (LinearGradientBrush b = new LinearGradientBrush(rf, c1, c2, angle))
                g.FillPath(b, p);
        }
        public static void Cover(Graphics g, Image img, Rectangle r)
        {
            if (img == null || r.Width <= 0 || r.Height <= 0) return;
            // The larger of the two scale ratios makes the image fill r entirely and crop the
            // overflow. A 200x100 image in a 100x100 box keeps scale 1 and is drawn at X-50, so 50
            // pixels are hidden on each side.
            float s = Math.Max((float)r.Width / img.Width, (float)r.Height / img.Height);
            int w = (int)Math.Ceiling(img.Width * s), h = (int)Math.Ceiling(img.Height * s);
            int x = r.X + (r.Width - w) / 2, y = r.Y + (r.Height - h) / 2;
            // The old clip is cloned and put back so the crop does not limit later drawing on the
            // same Graphics.
            Region old = g.Clip.Clone(); g.SetClip(r, CombineMode.Intersect);
            g.DrawImage(img, new Rectangle(x, y, w, h)); g.Clip = old;
        }
        public static void Stroke(Graphics g, Rectangle r, int rad, Color c, float w)
        {
            HiQ(g);
            // Channel spread acts as a cheap saturation test. StatChip's (31,45,60) has a spread
            // of 29 and ItemCard's idle (27,38,51) a spread of 24, so neither draws a border,
            // while the hover colour (46,68,88) at 42 does.
            int mx = Math.Max(c.R, Math.Max(c.G, c.B)), mn = Math.Min(c.R, Math.Min(c.G, c.B));
            if (mx - mn <= 40) return; // 饱和度不足的颜色不描边
            // The rectangle is inset by half the pen width so the whole stroke lands inside r
            // rather than being clipped at the control edge.
            RectangleF rf = new RectangleF(r.X + w / 2 + 0.5f, r.Y + w / 2 + 0.5f, r.Width - w - 1, r.Height - w - 1);
            if (rf.Width <= 0 || rf.Height <= 0) return;
            using (GraphicsPath p = RoundF(Rectangle.Round(rf), rad)) using (Pen pen = new Pen(c, w)) { pen.LineJoin=LineJoin.Round; g.DrawPath(pen, p); }
        }
    }

    // ---------- 只读指标 tile ----------
    class StatChip : Control
    {
        public string Cap, Val;
        public Color ValCol;
        public StatChip(string cap, string val, Color col)
        {
            Cap = cap; Val = val; ValCol = col;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
            using (Font cf = new Font("Microsoft YaHei", 7.2f), vf = new Font("Microsoft YaHei", 9.6f, FontStyle.Bold))
            {
                // Uses the same two fonts as OnPaint, so the chip is wide enough for the longer of
                // caption and value. A value measuring 80 pixels gives a width of 104, clamped to
                // 54..200, with the height fixed at 40.
                int cw = TextRenderer.MeasureText(cap, cf).Width, vw = TextRenderer.MeasureText(val, vf).Width;
                int w = Math.Max(cw, vw) + 24; if (w < 54) w = 54; if (w > 200) w = 200;
                this.Size = new Size(w, 40);
            }
            Margin = new Padding(0, 0, 6, 0);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 2, Height - 2);
            Draw.Fill(g, r, 10, Color.FromArgb(15, 23, 33));
            Draw.Stroke(g, r, 10, Color.FromArgb(31, 45, 60), 1f);
            using (Font cf = new Font("Microsoft YaHei", 7.2f)) TextRenderer.DrawText(g, Cap, cf, new Rectangle(11, 3, Width - 19, 13), Color.FromArgb(124, 143, 167), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (Font vf = new Font("Microsoft YaHei", 9.6f, FontStyle.Bold)) TextRenderer.DrawText(g, Val, vf, new Rectangle(11, 16, Width - 18, 21), ValCol, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // 专用 WinForms Control：逐字七彩虹光发光字
    class Glow : Control
    {
        public string Txt;
        // 逐字累计宽度缓存：文字变化时重建一次，OnPaint 不再重复测量。
        int[] cw;
        public Glow(string txt)
        {
            Txt = txt;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
            Rebuild();
        }
        /// <summary>
        /// cw[i] holds the pixel width of the first i characters, so cw[Txt.Length] is the total
        /// width and each letter's x offset is a single lookup.
        /// </summary>
        void Rebuild()
        {
            cw = new int[Txt.Length + 1];
            using (Font f = new Font("Microsoft YaHei", 11f, FontStyle.Bold))
                for (int i = 0; i <= Txt.Length; i++) cw[i] = TextRenderer.MeasureText(Txt.Substring(0, i), f).Width;
        }
        /// <summary>
        /// Converts hue to RGB in HSL with saturation 1 and lightness 0.62. Hue 0 gives C=0.76 and
        /// M=0.24, so the result is (255,61,61). The modulo step first maps negative hues such as
        /// -40 onto 320.
        /// </summary>
        static Color Hue(double h)
        {
            h = ((h % 360) + 360) % 360;
            double S = 1.0, L = 0.62;
            double Cc = (1 - Math.Abs(2 * L - 1)) * S, X = Cc * (1 - Math.Abs((h / 60) % 2 - 1)), M = L - Cc / 2;
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = Cc; g = X; } else if (h < 120) { r = X; g = Cc; }
            else if (h < 180) { g = Cc; b = X; } else if (h < 240) { g = X; b = Cc; }
            else if (h < 300) { r = X; b = Cc; } else { r = Cc; b = X; }
            return Color.FromArgb((int)((r + M) * 255), (int)((g + M) * 255), (int)((b + M) * 255));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Rebuilds the width cache when its length no longer matches Txt, for example after
            // Txt is reassigned.
            if (cw == null || cw.Length != Txt.Length + 1) Rebuild();
            int T = cw[Txt.Length]; int startX = (Width - T) / 2;
            using (Font f = new Font("Microsoft YaHei", 11f, FontStyle.Bold))
                for (int i = 0; i < Txt.Length; i++)
                {
                    if (Txt[i] == ' ') continue;
                    // Hue is spread from 0 to 300 across the letter positions and then passed as
                    // 320-h, so the first letter has hue 320 and the last hue 20. Spaces are
                    // skipped but still take up a position in the spread.
                    double h = Txt.Length > 1 ? 300.0 * i / (Txt.Length - 1) : 0;
                    using (SolidBrush br = new SolidBrush(Hue(320 - h)))
                        g.DrawString(Txt[i].ToString(), f, br, startX + cw[i] - 1, (Height - f.Height) / 2 - 1);
                }
        }
    }

    // 商品/图标卡片 —— 圆角卡 + 拥有/选中态 + hover
    class ItemCard : Control
    {
        public Image Img; public string NM, PR, PART; public int OWN, IDX; public bool Sel, Hover;
        public ItemCard(Image img, string name, string price, int own, int idx) { init(img, name, price, own, idx, ""); }
        // 部位可为 "头顶"/"身后"/"背部"/"脚下" 等；右上圆角药丸标注 PART
        public ItemCard(Image img, string name, string price, int own, int idx, string part) { init(img, name, price, own, idx, part); }
        void init(Image img, string name, string price, int own, int idx, string part)
        {
            Img = img; NM = name; PR = price; OWN = own; IDX = idx; PART = part;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
            Cursor = System.Windows.Forms.Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 2, Height - 2);
            // The selected state takes priority over hover for both the background and the border
            // colour below.
            Color bg = Sel ? Color.FromArgb(18, 35, 46) : (Hover ? Color.FromArgb(18, 28, 39) : Color.FromArgb(14, 21, 30));
            Draw.Fill(g, r, 12, bg);
            Draw.Stroke(g, r, 12, Sel ? Color.FromArgb(34, 211, 238) : (Hover ? Color.FromArgb(46, 68, 88) : Color.FromArgb(27, 38, 51)), Sel ? 2f : 1f);
            // Icon side is Height-30, limited to 30..58. A card 80 high gets a 50-pixel icon, and
            // one 120 high gets 58.
            int isz = Math.Min(Height - 30, 58); if (isz < 30) isz = 30;
            Rectangle ir = new Rectangle(9, (Height - isz) / 2, isz, isz);
            if (Img != null) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(Img, ir); }
            else
            {
                Draw.Fill(g, ir, 10, Color.FromArgb(24, 36, 48));
                // With no image, the first character of the name is drawn in a rounded tile, or
                // "?" when the name is empty.
                string init = NM.Length > 0 ? NM.Substring(0, 1) : "?";
                using (Font f = new Font("Microsoft YaHei", 14f, FontStyle.Bold))
                    TextRenderer.DrawText(g, init, f, ir, Color.FromArgb(120, 210, 240), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // 部位药丸（右上角，与名称同行）
            {
                // Cards at least 100 pixels high switch to the larger set of fonts for all three
                // text rows.
                int textX = ir.Right + 9; int textW = Width - textX - 8; bool tall = Height >= 100;
                if (PART.Length > 0)
                {
                    // Each known body-part label has its own text colour, and any other non-empty
                    // label falls back to orange.
                    Color pcol = (PART == "背部") ? Color.FromArgb(120, 200, 245) : (PART == "身后" ? Color.FromArgb(130, 160, 255) : (PART == "头顶" ? Color.FromArgb(246, 205, 120) : (PART == "脚下" ? Color.FromArgb(130, 220, 230) : Color.FromArgb(250, 160, 110))));
                    int BW = 30, BH = 15;
                    Rectangle pr = new Rectangle(Width - BW - 8, 6, BW, BH);
                    Draw.Fill(g, pr, 7, Color.FromArgb(28, 40, 54));
                    using (Font f = new Font("Microsoft YaHei", 6.8f, FontStyle.Bold))
                        TextRenderer.DrawText(g, PART, f, pr, pcol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // The text column is narrowed by the pill width plus a gap so the name cannot
                    // run under the pill.
                    textW -= BW + 4;
                }
                // 3 个文本行（名称/价格/拥有）
                int lh = (Height - 8) / 3;
                // Each of the three rows gets (Height-8)/3 pixels. An 80-high card gives 24-pixel
                // rows starting at y 4, 28 and 52.
                using (Font nf = new Font("Microsoft YaHei", tall ? 10.5f : 8.8f, FontStyle.Bold))
                    TextRenderer.DrawText(g, NM, nf, new Rectangle(textX, 4, textW, lh + 2), Color.FromArgb(232, 240, 249), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using (Font pf2 = new Font("Microsoft YaHei", tall ? 9.0f : 8.2f))
                    TextRenderer.DrawText(g, PR, pf2, new Rectangle(textX, 4 + lh, textW, lh), Color.FromArgb(124, 247, 198), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // A positive OWN shows the count in a brighter grey, while zero or less shows the
                // "not owned" text dimmed.
                using (Font of = new Font("Microsoft YaHei", tall ? 8.2f : 7.4f))
                    TextRenderer.DrawText(g, (OWN > 0 ? ("已拥有 " + OWN + " 件") : "未拥有"), of, new Rectangle(textX, 4 + lh * 2, textW, lh), OWN > 0 ? Color.FromArgb(150, 168, 190) : Color.FromArgb(96, 112, 133), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // 库存/一览里的卡片
    partial class InvCard : Control
    {
        public Image Img; public string NM, SUB; public int ON, IDX, CNT, Mode; public bool Sel, Hover;
        EventHandler onAction;
        public InvCard(Image img, string name, string sub, int on, int cnt, int idx)
        {
            Img = img; NM = name; SUB = sub; ON = on; CNT = cnt; IDX = idx;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
            Cursor = System.Windows.Forms.Cursors.Hand;
        }
        /// <summary>
        /// Hover is only a flag; Invalidate queues a repaint so the drawn state follows the mouse.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
    }

    /// <summary>
    /// Receives the account reply as JSON text. A reply whose "ok" field is not the string "true"
    /// clears the saved token and returns to the login screen instead of opening the window.
    /// </summary>
    static void ShowWallet(string meJson)
    {
        if (Js(meJson, "ok") != "true")
        {
            MessageBox.Show("登录状态已失效，请重新登录。");
            token = "";
            SaveToken("");
            ShowLogin();
            return;
        }
        me = Obj(meJson);
        // The display name prefers the "game" field and falls back to "nick" when that field is
        // empty.
        string disp = Jsn.S(me, "game");
        if (disp.Length == 0) disp = Jsn.S(me, "nick");
        g_nick = disp;
        ApplyIdentity(me);

        Form f = AcForm("玩家中心  ·  " + disp, 900, 720);
        // The ID banner is wrapped in try so a failure there does not stop the window from
        // opening.
        try { Glow glow = new Glow("玩家 ID " + Jsn.S(me, "id")); glow.SetBounds(586, 16, 116, 28); f.Controls.Add(glow); glow.BringToFront(); } catch {}

        Panel chipHost = new Panel();
        chipHost.SetBounds(22, 46, 856, 54);
        chipHost.BackColor = Color.FromArgb(9, 14, 21);
        // A WinForms timer ticks on the UI thread, so each tick pushes the process lookup and
        // network call onto the thread pool to avoid freezing the window.
        System.Windows.Forms.Timer chipTimer = new System.Windows.Forms.Timer();
        chipTimer.Interval = 60000;
        chipTimer.Tick += (s2, e2) =>
        {
            ThreadPool.QueueUserWorkItem(delegate(object _a)
            {
                try
                {
                    bool inGame = false;
                    // The game counts as running if any process named hl or cstrike exists. A
                    // failed lookup counts as not running.
                    try { inGame = Process.GetProcessesByName("hl").Length > 0 || Process.GetProcessesByName("cstrike").Length > 0; } catch { }
                    string curMap = ""; try { if (inGame && live != null) curMap = live.Map; } catch { }
                    // The map name is URL-escaped, so "a b" is sent as "a%20b". With no game
                    // running, the ping carries an empty parameter string.
                    string heart = inGame ? ("status=game&map=" + Uri.EscapeDataString(curMap == null ? "" : curMap)) : "";
                    // 仅在游戏进程存活时附带 status=game 与当前地图
                    Api("ping", heart);
                }
                catch { }
            });
        };
        chipTimer.Start();
        // The timer is stopped and disposed on close so ticks do not keep firing after the window
        // is gone.
        f.FormClosed += delegate { chipTimer.Stop(); chipTimer.Dispose(); };
        // 立即补发一次心跳
        ThreadPool.QueueUserWorkItem(delegate(object _) { try { Api("ping", ""); } catch { } });
        Label lblFootMsg = AcLabel("", 168, 668, 710, 44, 9.5f, false, Color.FromArgb(124, 247, 198));
        Panel body = new Panel(); body.SetBounds(162, 118, 716, 592); body.BackColor = Color.FromArgb(9, 14, 21);
        List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
        List<Dictionary<string, object>> mine  = new List<Dictionary<string, object>>();
        // These start as null so the lambdas below can refer to each other. Closures read them at
        // call time, and all are assigned before the calls at the end of the method.
        Action refreshHead = null;
        Action refreshAll = null;
        Action refreshBadge = null;
        Action<int> go = null;
        // Maps a duration index to a code: 0 gives trial, 1 gives d7, 2 gives d30, and anything
        // else gives perm.
        Func<int, string> DurOf = i0 => i0 == 0 ? "trial" : (i0 == 1 ? "d7" : (i0 == 2 ? "d30" : "perm"));
        // Any code not listed, including d7, is labelled as 7 days.
        Func<string, string> DurCn = code => code == "trial" ? "体验 2 小时" : (code == "perm" ? "永久" : (code == "d30" ? "30 天" : "7 天"));
        // With a base price of 100, trial costs 0, d7 costs 100, d30 costs 300 and perm costs
        // 1000. Unknown codes pay the base price.
        Func<string, int, int> BuyCost = (code, basePrice) => code == "trial" ? 0 : (code == "d30" ? basePrice * 3 : (code == "perm" ? basePrice * 10 : basePrice));
        // 到期剩余时间文本（一次性计算）
        Func<string, string> LeftText = exp =>
        {
            DateTime et;
            // An expiry string that does not parse yields an empty label rather than an error.
            if (!DateTime.TryParse(exp, out et)) return "";
            double ms = (et - DateTime.Now).TotalMilliseconds;
            if (ms <= 0) return "已到期";
            // Hours are rounded up, so 90 minutes left shows 2 hours. From 24 hours on, whole days
            // are shown by integer division, so 47 hours shows 1 day.
            int hh = (int)Math.Ceiling(ms / (3600.0 * 1000));
            if (hh < 24) return "剩 " + hh + " 小时";
            return "剩 " + (hh / 24) + " 天";
        };
        // 左侧导航药丸（共用同一 body 内容区）
        Pill[] navs = new Pill[7];
        // The scope receives the shared window parts now; go, refreshHead and refreshBadge are
        // attached once they exist.
        var sc = new CenterScope { f = f, body = body, msg = lblFootMsg, items = items, mine = mine, navs = navs, DurCn = DurCn, BuyCost = BuyCost, LeftText = LeftText };

        // ---------- 表头 ----------
        refreshHead = new Action(() =>
        {
            // refreshHead passes itself, go and refreshBadge so the header code can trigger them
            // again, and then reloads the item list.
            RefreshHead(f, chipHost, lblFootMsg, body, items, mine, refreshHead, go, DurCn, BuyCost, LeftText, navs, refreshBadge);
            LoadItems(items);
        });

        // ---------- 一览 ----------
        refreshAll = new Action(() => { });

        // Disposing the first child removes it from the collection, which is why the loop keeps
        // taking index 0 until the body is empty.
        go = new Action<int>(idx =>
        {
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            // Tag must be set on every pill before the foreach below casts it to bool, so all
            // seven navs must already exist when go runs.
            for (int k = 0; k < navs.Length; k++) navs[k].Tag = (k == idx);
            // 选中页的导航药丸用主题色实心，其余暗色
            foreach (Pill nv in navs) { bool on = (bool)nv.Tag; nv.C1 = on ? Accent2 : Color.FromArgb(20, 28, 38); nv.C2 = on ? Accent : Color.FromArgb(20, 28, 38); nv.Ghost = !on; nv.Invalidate(); }
            if (lblFootMsg != null) lblFootMsg.Text = "";
            sc.BuildPage(idx);
        });
        // Seven names, matching the length of navs; the array index is the page number given to
        // BuildPage.
        string[] navNames = new[] { "道具商城", "我的仓库", "好友 · 消息", "等级 · 称号", "KDA排行", "安全设置", "服务器状态" };
        refreshBadge = new Action(sc.UpdateBadge);
        sc.go = go; sc.refreshHead = refreshHead; sc.refreshBadge = refreshBadge;
        for (int i = 0; i < navNames.Length; i++)
        {
            // The loop variable is copied so each click handler keeps its own page number.
            int page = i;
            Pill nav = new Pill(Color.FromArgb(20, 28, 38), Color.FromArgb(20, 28, 38), true, BgDark);
            nav.Text = navNames[i];
            nav.Radius = 16;
            // Pills are spaced 50 pixels apart from y 132, so the seventh sits at y 432.
            nav.SetBounds(22, 132 + i * 50, 130, 40);
            nav.Click += new PageLink { center = sc, page = page }.OnClick;
            navs[i] = nav;
            f.Controls.Add(nav);
        }
        Pill exitBtn = new Pill(Color.FromArgb(76, 96, 122), Color.FromArgb(30, 41, 55), true, BgDark);
        exitBtn.Style3D = true;
        exitBtn.Text = "退出登录";
        exitBtn.SetBounds(22, 664, 124, 42);
        exitBtn.Click += sc.OnLogout;
        f.Controls.Add(chipHost);

        f.Controls.Add(body);
        f.Controls.Add(lblFootMsg);
        f.Controls.Add(exitBtn);
        MakeDraggable(f);
        // Order matters: the header and badge are filled before go(0) builds the first page, which
        // is the shop. refreshAll currently does nothing.
        refreshHead.Invoke(); refreshAll.Invoke(); refreshBadge.Invoke(); go.Invoke(0);
        // The window is modal and owned by the main form. Errors while it is shown are swallowed,
        // and the finally block always disposes it.
        try { try { f.ShowDialog(form); } catch { } }
        finally { try { f.Dispose(); } catch { } }
    }
}
