/*
 * Custom-painted WinForms controls nested in Launcher: a pill button that can serve as a form's
 * accept or cancel button, the main window banner with four hit-tested corner buttons, a thin
 * progress track, rounded panels, leaderboard rows, light toolbar buttons, item tiles, and the
 * state and painting half of the live-status and inventory cards. Most controls turn on user
 * painting with double buffering and call Invalidate when hover, press, text or value changes.
 * Most also clear to the parent's back colour first so rounded corners blend in, then draw through
 * the Draw helpers and Shade using Launcher colours such as Accent and BgDark.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// ========== 自绘控件：按钮 / 横幅 / 进度条 / 卡片 ==========
partial class Launcher
{
    // 颜色整体提亮（d>0）或压暗（d<0）
    static Color Shade(Color c, int d)
    {
        // Adds d to each of R, G and B, clamps each to 0–255 and keeps alpha; for example (250,
        // 10, 100) with d = 16 gives (255, 26, 116).
        return Color.FromArgb(c.A, Math.Max(0, Math.Min(255, c.R + d)), Math.Max(0, Math.Min(255, c.G + d)), Math.Max(0, Math.Min(255, c.B + d)));
    }

    // ---------- 圆角渐变药丸按钮 ----------
    // 实心：C1→C2 渐变；Ghost：C1 平涂 + C2 描边。无参构造时用 BackColor 填充、父控件底色补角。
    class Pill : Control, IButtonControl
    {
        /// <summary>
        /// Gradient start and end colours. An empty C1 switches painting to plain mode, where
        /// BackColor fills the body. TextCol is used only when UseTextCol is set.
        /// </summary>
        public Color C1, C2, TextCol;
        /// <summary>
        /// Ghost paints a C1 fill with a C2 outline. Style3D paints a vertical gradient with a
        /// gloss and a bottom shadow line, and it wins over Ghost. Light makes hover darken instead
        /// of brighten.
        /// </summary>
        public bool Ghost, Light, Style3D, UseTextCol;
        public int Radius = -1;   // -1 = 半高，整颗药丸
        bool Hover, Down;
        /// <summary>
        /// Explicit text colour; Color.Empty lets the getter pick dark or light text from the
        /// fill's brightness.
        /// </summary>
        Color fore = Color.Empty;
        DialogResult dr = DialogResult.None;
        /// <summary>
        /// Plain-mode button: it has no gradient colours and is filled with the fixed dark
        /// BackColor.
        /// </summary>
        public Pill() : this(Color.Empty, Color.Empty, false, Color.FromArgb(9, 14, 21)) { }
        public Pill(Color c1, Color c2, bool ghost, Color bg)
        {
            C1 = c1; C2 = c2; Ghost = ghost;
            // ResizeRedraw repaints the whole pill on every size change, which is needed because
            // the default radius depends on the height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = bg;
            Cursor = Cursors.Hand;
            Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        }
        // 没指定文字颜色时按底色深浅自动取黑/白
        public override Color ForeColor
        {
            get
            {
                if (!fore.IsEmpty) return fore;
                Color c = C1.IsEmpty ? BackColor : C1;
                // Weighted brightness 0.299 R + 0.587 G + 0.114 B of C1, or of BackColor in plain
                // mode: (255, 200, 0) gives 193, which is above 170, so text is dark; (30, 60, 90)
                // gives 54, so text is light.
                return (c.R * 299 + c.G * 587 + c.B * 114) / 1000 > 170 ? Color.FromArgb(28, 32, 38) : Color.FromArgb(232, 240, 249);
            }
            set { fore = value; Invalidate(); }
        }
        public DialogResult DialogResult { get { return dr; } set { dr = value; } }
        /// <summary>
        /// No default-button highlight is drawn, so this method is left empty.
        /// </summary>
        public void NotifyDefault(bool value) { }
        /// <summary>
        /// Does nothing while the button is disabled or hidden, the same as a click the user could
        /// not make.
        /// </summary>
        public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }
        protected override void OnClick(EventArgs e)
        {
            Form f = FindForm();
            // Sets the form's DialogResult before Click handlers run, so a button with a
            // DialogResult closes a modal dialog with that result.
            if (f != null && dr != DialogResult.None) f.DialogResult = dr;
            base.OnClick(e);
        }
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears Down, so dragging out while pressed does not leave the button drawn
        /// as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { Down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Draw.HiQ(g);
            bool plain = C1.IsEmpty;
            // In plain mode the area outside the rounded shape takes the parent's colour.
            // Otherwise it takes BackColor, which the four-argument constructor sets to the
            // caller's backdrop.
            Color outside = plain && Parent != null ? Parent.BackColor : BackColor;
            g.Clear(outside);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // A negative Radius means half the height: a button 36 px tall gets radius 18, which
            // gives fully round ends.
            int rad = Radius >= 0 ? Radius : Height / 2;
            Color a = plain ? BackColor : C1, b = plain ? BackColor : C2;
            // 悬停提亮、按下压暗；浅色主题（Light）反过来用压暗表示悬停
            int d = !Enabled ? 0 : (Down ? -22 : (Hover ? 16 : 0));
            // In a light theme hover darkens by 10 instead of brightening by 16; pressing still
            // darkens by 22.
            if (Light && d > 0) d = -10;
            a = Shade(a, d); b = Shade(b, d);
            // A disabled button shows its fill and its text half-way toward the surrounding
            // colour.
            if (!Enabled) { a = Blend(a, outside); b = Blend(b, outside); }
            if (Style3D)
            {
                // Angle 90 runs the gradient from top to bottom. The gloss covers the upper half
                // in white at alpha 46 when hovered and 30 otherwise.
                Draw.FillGrad(g, r, rad, a, b, 90f);
                Draw.Fill(g, new Rectangle(2, 1, Width - 5, Height / 2), rad, Color.FromArgb(Hover ? 46 : 30, 255, 255, 255));
                using (Pen p = new Pen(Color.FromArgb(110, 0, 0, 0), 1f)) g.DrawLine(p, rad, Height - 2, Width - rad, Height - 2);
            }
            else if (Ghost) { Draw.Fill(g, r, rad, a); Draw.Stroke(g, r, rad, b, 1f); }
            else Draw.FillGrad(g, r, rad, a, b, 0f);
            // UseTextCol overrides both an explicit ForeColor and the automatic dark/light choice.
            Color tc = UseTextCol ? TextCol : ForeColor;
            if (!Enabled) tc = Blend(tc, outside);
            TextRenderer.DrawText(g, Text, Font, r, tc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
        /// <summary>
        /// Averages each channel with the backdrop; the result is always opaque.
        /// </summary>
        static Color Blend(Color c, Color bg) { return Color.FromArgb((c.R + bg.R) / 2, (c.G + bg.G) / 2, (c.B + bg.B) / 2); }
    }

    // ---------- 主窗口顶部横幅（760×96）：当前分区图 + 主题 / 齿轮 / 最小化 / 关闭 ----------
    class Header : Control
    {
        public Image Img;
        int hot = -1;
        /// <summary>
        /// Four 28 px squares, 14 px from the top and spaced 32 px apart from the right edge, so
        /// they follow the width on resize.
        /// </summary>
        public Rectangle ThemeRect { get { return new Rectangle(Width - 140, 14, 28, 28); } }
        public Rectangle GearRect { get { return new Rectangle(Width - 108, 14, 28, 28); } }
        public Rectangle MinRect { get { return new Rectangle(Width - 76, 14, 28, 28); } }
        public Rectangle CloseRect { get { return new Rectangle(Width - 44, 14, 28, 28); } }
        /// <summary>
        /// The order matters: HitIndex returns these indices, OnPaint uses them for hover, and
        /// index 3 is the close button, which turns red when hot.
        /// </summary>
        Rectangle[] Buttons { get { return new[] { ThemeRect, GearRect, MinRect, CloseRect }; } }
        public Header()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = BgDark;
        }
        /// <summary>
        /// Returns the index of the first button rectangle containing the point, or -1 when the
        /// point is over none of them.
        /// </summary>
        int HitIndex(Point p)
        {
            Rectangle[] rs = Buttons;
            for (int i = 0; i < rs.Length; i++) if (rs[i].Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitIndex(e.Location);
            // Repaints only when the hovered button changes rather than on every mouse move, and
            // shows the hand cursor over any button.
            if (h != hot) { hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Clears hover so no button stays lit after the mouse leaves the banner.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Draw.HiQ(g);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            // With no image, a dark left-to-right gradient is painted instead.
            if (Img != null) Draw.Cover(g, Img, r);
            else using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(22, 32, 46), Color.FromArgb(12, 18, 26), 0f)) { g.FillRectangle(b, r); }
            // 上淡下浓的暗层，让横幅底边融进窗体底色
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(70, 8, 12, 18), Color.FromArgb(235, BgDark), 90f)) { g.FillRectangle(b, r); }
            // A 2 px accent line along the bottom edge, inset 14 px, fading from transparent on
            // the left to alpha 200 on the right.
            Rectangle sl = new Rectangle(14, Height - 2, Width - 28, 2);
            using (LinearGradientBrush b = new LinearGradientBrush(sl, Color.FromArgb(0, Accent), Color.FromArgb(200, Accent), 0f)) { g.FillRectangle(b, sl); }
            // The zone name in the accent colour, in a fixed 300 px box at the lower left.
            using (Font f = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold)) TextRenderer.DrawText(g, ZoneName, f, new Rectangle(24, 64, 300, 24), Accent, TextFormatFlags.VerticalCenter);
            Rectangle[] rs = Buttons;
            // Each square gets a faint dark backing. The hot one is darker, or red if it is the
            // close button.
            for (int i = 0; i < rs.Length; i++)
                Draw.Fill(g, rs[i], 8, i == hot ? (i == 3 ? Color.FromArgb(210, 198, 50, 56) : Color.FromArgb(120, 0, 0, 0)) : Color.FromArgb(60, 0, 0, 0));
            Color ic = Color.FromArgb(226, 236, 246);
            // 主题：主色 / 辅色各半的圆
            Rectangle t = ThemeRect; t.Inflate(-8, -8);
            // GDI+ angles run clockwise from the right, so 90 to 270 fills the left half and 270
            // to 90 fills the right half.
            using (SolidBrush b = new SolidBrush(Accent)) g.FillPie(b, t, 90, 180);
            using (SolidBrush b = new SolidBrush(Accent2)) g.FillPie(b, t, 270, 180);
            // 齿轮：圆环 + 8 个齿
            float cx = GearRect.X + GearRect.Width / 2f, cy = GearRect.Y + GearRect.Height / 2f;
            using (Pen p = new Pen(ic, 2.2f))
            {
                for (int k = 0; k < 8; k++)
                {
                    // Eight spokes every 45°, from radius 5 to 8.5 around the centre, drawn around
                    // a 10 px ring.
                    double an = k * Math.PI / 4;
                    g.DrawLine(p, cx + (float)Math.Cos(an) * 5f, cy + (float)Math.Sin(an) * 5f, cx + (float)Math.Cos(an) * 8.5f, cy + (float)Math.Sin(an) * 8.5f);
                }
                g.DrawEllipse(p, cx - 5, cy - 5, 10, 10);
            }
            // Minimise glyph: a 2 px horizontal bar 18 px down the square, inset 9 px on each
            // side.
            using (Pen p = new Pen(ic, 2f)) g.DrawLine(p, MinRect.X + 9, MinRect.Y + 18, MinRect.Right - 9, MinRect.Y + 18);
            using (Font f = new Font("Segoe UI", 9.5f, FontStyle.Bold)) TextRenderer.DrawText(g, "X", f, CloseRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    // ---------- 细进度条，Value 0~100 ----------
    class Track : Control
    {
        int val;
        /// <summary>
        /// Clamped to 0–100, so 150 stores 100 and -5 stores 0; every set repaints.
        /// </summary>
        public int Value { get { return val; } set { val = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        public Track()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = BgDark;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            Draw.Fill(g, new Rectangle(0, 0, Width, Height), Height / 2, Color.FromArgb(24, 34, 46));
            // Integer fill width: a Width of 300 at Value 37 gives 111 px.
            int w = Width * val / 100;
            // The fill is skipped until it is wider than 2 px, so 0 and very small values show
            // only the groove.
            if (w > 2) Draw.FillGrad(g, new Rectangle(0, 0, w, Height), Height / 2, Accent2, Accent, 0f);
        }
    }

    // ---------- 圆角容器（输入框 / 日志底板）----------
    class Card : Panel
    {
        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            // 外层描边色、内层与子控件同底色，无缝衔接
            Draw.Fill(g, new Rectangle(0, 0, Width, Height), 10, Color.FromArgb(31, 45, 60));
            // The inner shape is inset 1 px with radius 9, leaving a 1 px border, and uses the
            // same colour as BackColor so child controls blend with it.
            Draw.Fill(g, new Rectangle(1, 1, Width - 2, Height - 2), 9, Color.FromArgb(9, 14, 21));
        }
    }

    // ---------- KDA 排行行 ----------
    class RankCard : Control
    {
        /// <summary>
        /// Kills, Deaths and Kda are shown exactly as passed; no number formatting happens here.
        /// </summary>
        public int Rank; public string Nick, Kills, Deaths, Kda;
        public RankCard(int rank, string nick, string kills, string deaths, string kda)
        {
            Rank = rank; Nick = nick; Kills = kills; Deaths = deaths; Kda = kda;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 21);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            // Leaves a 2 px gap on the right and bottom between stacked rows.
            Rectangle r = new Rectangle(0, 0, Width - 2, Height - 2);
            Color gold = Color.FromArgb(255, 208, 110);
            // Only rank 1 gets the gold fill, outline, badge and name colour.
            bool top = Rank == 1;
            Draw.Fill(g, r, 12, top ? Color.FromArgb(30, 27, 18) : Color.FromArgb(14, 21, 30));
            Draw.Stroke(g, r, 12, top ? gold : Color.FromArgb(27, 38, 51), top ? 1.5f : 1f);
            // A 32 px badge, centred vertically; radius 16 makes it a circle.
            Rectangle bd = new Rectangle(12, (Height - 32) / 2, 32, 32);
            Draw.Fill(g, bd, 16, top ? gold : Color.FromArgb(28, 40, 54));
            using (Font f = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold)) TextRenderer.DrawText(g, Rank.ToString(), f, bd, top ? Color.FromArgb(40, 28, 6) : Color.FromArgb(190, 206, 224), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Fixed columns: the name starts at x 58 (260 px wide, with an ellipsis), kills and
            // deaths start at x 330, and the KDA is right-aligned within the last 180 px.
            using (Font f = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold)) TextRenderer.DrawText(g, Nick, f, new Rectangle(58, 0, 260, Height - 2), top ? gold : Color.FromArgb(232, 240, 249), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            using (Font f = new Font("Microsoft YaHei", 9f)) TextRenderer.DrawText(g, "杀 " + Kills + "   /   死 " + Deaths, f, new Rectangle(330, 0, 200, Height - 2), Color.FromArgb(150, 168, 190), TextFormatFlags.VerticalCenter);
            using (Font f = new Font("Consolas", 11f, FontStyle.Bold)) TextRenderer.DrawText(g, "KDA " + Kda, f, new Rectangle(Width - 180, 0, 164, Height - 2), Color.FromArgb(124, 247, 198), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // ---------- 白底区的浅色双色按钮（后台道具栏）----------
    class LightButton : Control
    {
        /// <summary>
        /// Top and bottom gradient colours; the 1 px border is LineTop darkened by 40.
        /// </summary>
        public Color LineTop = Color.FromArgb(170, 210, 240), LineBottom = Color.FromArgb(232, 244, 252);
        public bool Round;
        bool Hover;
        public LightButton() : this(true) { }
        public LightButton(bool round)
        {
            Round = round;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(26, 44, 64);
            Font = new Font("Microsoft YaHei", 8.5f);
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            int rad = Round ? 6 : 0;
            Draw.Fill(g, r, rad, Shade(LineTop, -40));
            // Inset 1 px over the border fill. Hover lightens the top colour by 14 and the bottom
            // colour by 8.
            Draw.FillGrad(g, new Rectangle(1, 1, Width - 2, Height - 2), rad, Shade(LineTop, Hover ? 14 : 0), Shade(LineBottom, Hover ? 8 : 0), 90f);
            TextRenderer.DrawText(g, Text, Font, r, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    // ---------- 图 + 名称小格（后台道具浏览）----------
    class ItemTile : Control
    {
        public string Cap, Sub; public Image Img;
        bool Hover;
        public ItemTile(string name, string icon, string sub, Image img)
        {
            // A null caption or subtitle becomes empty, so painting never meets null.
            Cap = name ?? ""; Sub = sub ?? "";
            // 图标值是网址/路径时按头像下载，否则当道具代码取图标
            Img = img != null ? img : (string.IsNullOrEmpty(icon) ? null : (icon.StartsWith("http") || icon.StartsWith("/") ? AvLoad(icon) : LoadIcon(icon)));
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            Margin = new Padding(3);
        }
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            // A light blue 1 px border under an inset fill that turns bluer on hover.
            Draw.Fill(g, r, 8, Color.FromArgb(170, 210, 240));
            Draw.Fill(g, new Rectangle(1, 1, Width - 2, Height - 2), 7, Hover ? Color.FromArgb(226, 240, 250) : Color.FromArgb(245, 249, 252));
            // A 36 px icon box, centred vertically, 6 px from the left.
            Rectangle ir = new Rectangle(6, (Height - 36) / 2, 36, 36);
            if (Img != null) g.DrawImage(Img, ir);
            else
            {
                Draw.Fill(g, ir, 8, Color.FromArgb(205, 225, 238));
                // Without an image, the first character of the caption is drawn, or ? when the
                // caption is empty.
                using (Font f = new Font("Microsoft YaHei", 12f, FontStyle.Bold)) TextRenderer.DrawText(g, Cap.Length > 0 ? Cap.Substring(0, 1) : "?", f, ir, Color.FromArgb(40, 110, 160), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            int tx = ir.Right + 6;
            // Text starts 6 px after the icon, at x 48. With a subtitle, the caption is a 22 px
            // line at the top; without one, it is centred in the full height.
            using (Font f = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold)) TextRenderer.DrawText(g, Cap, f, new Rectangle(tx, 4, Width - tx - 4, Sub.Length > 0 ? 22 : Height - 8), Color.FromArgb(26, 44, 64), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (Sub.Length > 0) using (Font f = new Font("Microsoft YaHei", 7.4f)) TextRenderer.DrawText(g, Sub, f, new Rectangle(tx, 26, Width - tx - 4, 16), Color.FromArgb(110, 130, 150), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    // ---------- 白底分类条 ----------
    class CatScroll : Panel
    {
        /// <summary>
        /// A white panel at the given bounds that scrolls when its children overflow.
        /// </summary>
        public CatScroll(int x, int y, int w, int h)
        {
            SetBounds(x, y, w, h);
            BackColor = Color.White;
            AutoScroll = true;
        }
    }

    // ---------- 在线状态卡：状态字段（绘制在 Launcher.Widgets.cs）----------
    partial class LiveCard
    {
        public bool Online;
        /// <summary>
        /// Holds -1 until a ping value is set.
        /// </summary>
        public int Ping = -1;
        public string Map = "", Host = "";
        /// <summary>
        /// Phase advanced by Bump. Each call adds 0.09 × 60 / 70 ≈ 0.077, about 1.29 per second at
        /// one call every 60 ms.
        /// </summary>
        float pulse;
        public LiveCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// A null host or map becomes empty so painting never meets null; each call repaints.
        /// </summary>
        public void Set(bool online, int ping, string host, string map) { Online = online; Ping = ping; Host = host == null ? "" : host; Map = map == null ? "" : map; Invalidate(); }
        // 60 ms 一帧，与 BreathDot 的 0.09/70ms 同速
        public void Bump() { pulse += 0.09f * 60 / 70; Invalidate(); }
    }

    // ---------- 仓库卡片：列表 / 小图 / 大图三种视图 + 启用停用按钮 ----------
    partial class InvCard
    {
        /// <summary>
        /// Toggle is the public name for the onAction handler list, which is raised when the
        /// enable/disable button is clicked.
        /// </summary>
        public event EventHandler Toggle { add { onAction += value; } remove { onAction -= value; } }
        Rectangle ToggleRect
        {
            get
            {
                // Mode 0 (list) uses a 50×22 button in the bottom-right corner. Mode 1 uses 56×26,
                // centred vertically on the right. Any other mode uses a bar across the bottom.
                if (Mode == 0) return new Rectangle(Width - 60, Height - 30, 50, 22);
                if (Mode == 1) return new Rectangle(Width - 68, (Height - 28) / 2, 56, 26);
                return new Rectangle(12, Height - 38, Width - 26, 26);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Fires only on a left-button release inside the button rectangle, after base
            // handling; where the press started is not checked.
            if (e.Button == MouseButtons.Left && ToggleRect.Contains(e.Location) && onAction != null) onAction(this, EventArgs.Empty);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            Rectangle r = new Rectangle(0, 0, Width - 2, Height - 2);
            // Selection wins over hover for the fill. For the outline, selection wins, then an
            // enabled item (green), then hover.
            Color bg = Sel ? Color.FromArgb(18, 35, 46) : (Hover ? Color.FromArgb(18, 28, 39) : Color.FromArgb(14, 21, 30));
            Draw.Fill(g, r, 12, bg);
            Draw.Stroke(g, r, 12, Sel ? Color.FromArgb(34, 211, 238) : (ON > 0 ? Color.FromArgb(52, 160, 120) : (Hover ? Color.FromArgb(46, 68, 88) : Color.FromArgb(27, 38, 51))), Sel ? 2f : 1f);
            Rectangle ir = Rectangle.Empty;
            // Mode 1 puts a 58 px image at the left, Mode 2 puts a centred 96 px image near the
            // top, and Mode 0 shows no image.
            if (Mode == 1) ir = new Rectangle(10, (Height - 58) / 2, 58, 58);
            else if (Mode == 2) ir = new Rectangle((Width - 96) / 2, 14, 96, 96);
            if (Mode != 0)
            {
                if (Img != null) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(Img, ir); }
                else
                {
                    Draw.Fill(g, ir, 10, Color.FromArgb(24, 36, 48));
                    using (Font f = new Font("Microsoft YaHei", Mode == 2 ? 22f : 14f, FontStyle.Bold))
                        TextRenderer.DrawText(g, NM.Length > 0 ? NM.Substring(0, 1) : "?", f, ir, Color.FromArgb(120, 210, 240), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            Rectangle tr = ToggleRect;
            Rectangle nr, sr;
            TextFormatFlags al = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            // The text boxes follow the layout. In Mode 1 they fill the space between the image
            // and the button: a width of 400 gives 332 - 68 - 16 = 248 px.
            if (Mode == 0) { nr = new Rectangle(12, 8, Width - 24, 22); sr = new Rectangle(12, 32, Width - 80, 34); al |= TextFormatFlags.WordBreak; }
            else if (Mode == 1) { nr = new Rectangle(ir.Right + 10, 12, tr.X - ir.Right - 16, 24); sr = new Rectangle(ir.Right + 10, 40, tr.X - ir.Right - 16, 36); al |= TextFormatFlags.WordBreak; }
            else { nr = new Rectangle(10, 118, Width - 22, 24); sr = new Rectangle(10, 144, Width - 22, 34); al |= TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak; }
            // Enabled items get a suffix and the green colour. The name is a single line with an
            // ellipsis, centred only in Mode 2.
            using (Font f = new Font("Microsoft YaHei", Mode == 2 ? 10.5f : 9.4f, FontStyle.Bold))
                TextRenderer.DrawText(g, NM + (ON > 0 ? "  · 已启用" : ""), f, nr, ON > 0 ? Color.FromArgb(124, 247, 198) : Color.FromArgb(232, 240, 249), Mode == 2 ? TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis : TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            using (Font f = new Font("Microsoft YaHei", 8.2f))
                TextRenderer.DrawText(g, SUB, f, sr, Color.FromArgb(150, 168, 190), al);
            // The button reads 停用 (disable) on red when the item is on, and 启用 (enable) on green
            // when it is off.
            Draw.Fill(g, tr, 11, ON > 0 ? Color.FromArgb(60, 26, 30) : Color.FromArgb(8, 120, 96));
            using (Font f = new Font("Microsoft YaHei", 8.4f, FontStyle.Bold))
                TextRenderer.DrawText(g, ON > 0 ? "停用" : "启用", f, tr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
