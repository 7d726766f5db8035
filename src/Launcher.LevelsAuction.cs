/*
 * Builds two launcher screens from JSON server replies fetched through Api and unpacked with Obj
 * and the Jsn helpers: the level page with its reward claim, and the player auction dialog with
 * its listings, search and bidding. BuildLevelPage rebuilds its whole panel on each call, and it
 * calls itself again after a claim, directly or through the ShowLevelReward dialog's callback.
 * AuctionDlg holds one reload closure that runs again after each search, category change or bid,
 * and that it hands to the sell and my-listings dialogs. PromptDlg is a small modal text prompt.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

internal partial class Launcher {
    /// <summary>
    /// Fills body with the level page from a "level_get" reply; msg receives server messages after
    /// a claim, and f is the owner of the reward popup.
    /// </summary>
    static void BuildLevelPage(Panel body, Form f, Label msg) {
        while (body.Controls.Count > 0) body.Controls[0].Dispose();
        Label tt = AcLabel("等级 · 称号", 6, 0, 380, 24, 11f, true, Color.FromArgb(224, 238, 250));
        Dictionary<string, object> d = Obj(Api("level_get", ""));
        // If the reply is missing or "ok" is not "true", only the title and an error line are
        // shown and nothing else is built.
        if (d == null || Jsn.S(d, "ok") != "true") { body.Controls.Add(AcLabel("读取等级失败", 6, 40, 300, 24, 9f, false, Color.FromArgb(255, 120, 120))); body.Controls.Add(tt); return; }

        int lv = Jsn.I(d, "lv"); string title = Jsn.S(d, "title");
        // HexCol falls back to the given grey when the server color can't be used; tc then tints
        // the level text, the progress fill and the claim button.
        Color tc = HexCol(Jsn.S(d, "color"), Color.FromArgb(154, 169, 188));
        int exp = Jsn.I(d, "exp"), need = Jsn.I(d, "next_need"), pend = Jsn.I(d, "pending");
        Panel cur = new Panel(); cur.SetBounds(4, 30, 712, 140); cur.BackColor = Color.FromArgb(15, 22, 32);
        Label big = AcLabel("LV " + lv, 14, 10, 120, 32, 19f, true, tc);
        Label nm = AcLabel(title, 148, 12, 150, 32, 15f, true, tc);
        Label hint = AcLabel("称号只在登录器显示，不改游戏名", 14, 46, 280, 16, 7.4f, false, Color.FromArgb(130, 148, 170));
        Label done = AcLabel("累计经验 " + exp + (need > 0 ? " / 下一级 " + need : " · 已到顶级"), 14, 64, 360, 16, 8f, false, Color.FromArgb(180, 198, 218));
        Label gm = AcLabel("消费经验 " + Jsn.I(d, "exp_spend") + " + 游戏经验 " + Jsn.I(d, "exp_game") + "（击杀 " + Jsn.I(d, "g_kills") + " · 爆头 " + Jsn.I(d, "g_hs") + " · 在线 " + Jsn.I(d, "g_mins") + " 分钟）", 14, 82, 360, 15, 7.2f, false, Color.FromArgb(126, 160, 194));

        Panel bar = new Panel(); bar.SetBounds(14, 112, 240, 8); bar.BackColor = Color.FromArgb(26, 36, 48);
        // The fill fraction is capped at 1. For example, exp 300 and need 400 give 0.75, so the
        // fill is 180 of the 240 pixels. A need of 0 or less means top level and gives a full bar.
        double frac = need > 0 ? Math.Min(1, (double)exp / need) : 1;
        Panel fill = new Panel(); fill.SetBounds(0, 0, (int)(240 * frac), 8); fill.BackColor = tc; bar.Controls.Add(fill);
        // The same ratio is shown as a rounded percent capped at 100, so 300/400 shows 75%; the
        // remaining amount is clamped at 0 in case exp already exceeds need.
        int pct = need > 0 ? (int)Math.Min(100, Math.Round(100.0 * exp / need)) : 100;
        Label upHint = AcLabel(need > 0 ? "距 LV" + (lv + 1) + " 还差 " + Math.Max(0, need - exp) + " 经验\n当前进度 " + pct + "%" : "已经是最高等级\n继续攒经验也不会掉级", 300, 58, 336, 46, 8.6f, false, Color.FromArgb(158, 190, 214));
        upHint.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        // The claim button's base color is tc darkened by 40, 30 and 20 on R, G and B, each
        // clamped at 0, and its highlight is tc itself.
        Pill claim = new Pill(Color.FromArgb(Math.Max(0, tc.R - 40), Math.Max(0, tc.G - 30), Math.Max(0, tc.B - 20)), tc, false, cur.BackColor);
        claim.Text = pend > 0 ? ("领取奖励 " + pend + " 份") : "暂无可领奖励";
        claim.SetBounds(580, 100, 118, 30);
        claim.Click += delegate {
            // The claim is sent even when pend is 0; the server's msg is shown either way.
            Dictionary<string, object> r = Obj(Api("level_claim", ""));
            msg.Text = Jsn.S(r, "msg");
            List<object> gr = Jsn.A(r == null ? null : (r.ContainsKey("granted") ? r["granted"] : null));
            // If levels were granted, the page is rebuilt only after the reward dialog is
            // dismissed with its button; otherwise it is rebuilt at once to show the new state.
            if (gr != null && gr.Count > 0) { ShowLevelReward(f, gr, delegate { BuildLevelPage(body, f, msg); }); } else { BuildLevelPage(body, f, msg); }
        };

        Image avImg = AvLoad(Jsn.S(d, "avatar"));
        Panel avp = new Panel(); avp.SetBounds(644, 20, 62, 64); avp.BackColor = cur.BackColor;
        // Draws a round avatar: a filled circle with a ring in tc at partial alpha, then either
        // the image clipped to a slightly smaller circle or the nickname's first character.
        avp.Paint += delegate (object s2, PaintEventArgs ce2) {
            Graphics g = ce2.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Color.FromArgb(22, 32, 44))) g.FillEllipse(bg, 9, 4, 44, 44);
            using (var rp = new Pen(Color.FromArgb(tc.R, tc.G, tc.B, 150), 1.6f)) g.DrawEllipse(rp, 9, 4, 44, 44);
            if (avImg != null) {
                var gp = new GraphicsPath(); gp.AddEllipse(11, 6, 40, 40);
                // The previous clip is saved and restored, so later painting on this Graphics is
                // not limited to the circle.
                Region prev = g.Clip; g.SetClip(gp); g.DrawImage(avImg, new Rectangle(11, 6, 40, 40)); g.Clip = prev; gp.Dispose();
            } else {
                using (var fnt = new Font("Microsoft YaHei", 14f, System.Drawing.FontStyle.Bold)) TextRenderer.DrawText(g, g_nick.Length > 0 ? g_nick.Substring(0, 1) : "?", fnt, new Rectangle(11, 6, 40, 40), Color.FromArgb(150, 200, 230), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        };
        cur.Controls.Add(avp);
        cur.Controls.Add(big); cur.Controls.Add(nm); cur.Controls.Add(hint);
        cur.Controls.Add(done); cur.Controls.Add(gm); cur.Controls.Add(upHint); cur.Controls.Add(bar); cur.Controls.Add(claim);
        // Runs after all children are added, so every label in the summary panel takes the panel's
        // background instead of its own.
        foreach (Control c in cur.Controls) { if (c is Label) c.BackColor = cur.BackColor; }
        body.Controls.Add(tt); body.Controls.Add(cur);
        body.Controls.Add(AcLabel("经验 = 消费（1 币 = 1 点）+ 游戏（击杀 15、爆头 25、每在线 10 分钟 3 点）", 6, 176, 704, 15, 7.2f, false, Color.FromArgb(120, 140, 162)));

        Panel list = new Panel(); list.SetBounds(4, 196, 712, 396); list.BackColor = Color.FromArgb(9, 14, 21);
        list.AutoScroll = true; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        int yy = 2;
        // Each entry in "list" becomes a 62-pixel row, and rows are stacked every 66 pixels.
        List<object> lvs = Jsn.A(d["list"]);
        if (lvs != null) foreach (object o in lvs) {
            Dictionary<string, object> r = Jsn.D(o); if (r == null) continue;
            int rlv = Jsn.I(r, "lv"); Color rc = HexCol(Jsn.S(r, "color"), Color.FromArgb(154, 169, 188));
            bool got = Jsn.S(r, "got") == "1", reach = Jsn.S(r, "reach") == "1";
            // The row for the player's current level gets a lighter background.
            Panel row = new Panel(); row.SetBounds(2, yy, 700, 62); row.BackColor = (rlv == lv) ? Color.FromArgb(22, 32, 44) : Color.FromArgb(14, 21, 30);
            Label l1 = AcLabel("LV" + rlv, 10, 6, 52, 20, 9f, true, rc);
            Label l2 = AcLabel(Jsn.S(r, "title"), 62, 6, 150, 20, 9.4f, true, rc);
            Label l3 = AcLabel("需要 " + Jsn.I(r, "need") + " 经验", 62, 28, 210, 16, 7.2f, false, Color.FromArgb(126, 146, 168));
            // The reward text joins coins and an item with " + ". Known item codes are swapped for
            // display names and unknown codes show as they are. Any item_dur other than "perm" is
            // shown as seven days.
            string rw = ""; if (Jsn.I(r, "coins") > 0) rw = Jsn.I(r, "coins") + " 币"; if (Jsn.S(r, "item_code").Length > 0) { string du = Jsn.S(r, "item_dur") == "perm" ? "永久" : "7 天"; string ic2 = Jsn.S(r, "item_code"); if (ic2 == "gold_m4") ic2 = "黄金 M4A1"; else if (ic2 == "gold_ak") ic2 = "黄金 AK47"; else if (ic2 == "vip_armor") ic2 = "护甲包"; else if (ic2 == "vip_hp") ic2 = "生命强化"; else if (ic2 == "vip_speed") ic2 = "疾风卡"; else if (ic2 == "tag_pro") ic2 = "专属称号"; else if (ic2 == "kz_jump") ic2 = "跳跃强化"; else if (ic2 == "rename_card") ic2 = "改名卡"; else if (ic2 == "region_card") ic2 = "地区卡"; rw += (rw == "" ? "" : " + ") + ic2 + " " + du; }
            Label l4 = AcLabel(rw == "" ? "无奖励" : rw, 10, 44, 560, 14, 7.2f, false, Color.FromArgb(150, 168, 190));
            bool isBase = rlv <= 1;
            // Levels 1 and below are labelled as the starting level whatever their flags say.
            // Otherwise claimed wins over reached, and reached wins over not reached.
            string stat = isBase ? "初始等级" : (got ? "已领取" : (reach ? "可领取" : "未达成"));
            Label l5 = AcLabel(stat, 578, 20, 110, 20, 8.8f, true, isBase ? Color.FromArgb(150, 168, 190) : (got ? Color.FromArgb(120, 140, 160) : (reach ? Color.FromArgb(124, 247, 198) : Color.FromArgb(120, 136, 154))));
            l5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            l1.BackColor = row.BackColor; l2.BackColor = row.BackColor; l3.BackColor = row.BackColor; l4.BackColor = row.BackColor; l5.BackColor = row.BackColor;
            row.Controls.Add(l1); row.Controls.Add(l2); row.Controls.Add(l3); row.Controls.Add(l4); row.Controls.Add(l5);
            list.Controls.Add(row); yy += 66;
        }
        body.Controls.Add(list);
        // Set after the loop so the scroll height covers every row; yy already includes the last
        // row's trailing gap, plus 4 pixels of margin.
        list.AutoScrollMinSize = new Size(0, yy + 4);
    }

    /// <summary>
    /// Modal popup listing the granted level rewards; after is invoked only from the confirm
    /// button, after the form is closed.
    /// </summary>
    static void ShowLevelReward(Form parent, List<object> granted, Action after) {
        Form f = AcForm("升级奖励", 500, 520);
        MakeDraggable(f);
        Panel head = new Panel(); head.SetBounds(0, 0, 500, 96); head.BackColor = Color.FromArgb(9, 14, 21);
        // Paints a vertical gradient from a gold-brown tone down to the page background, with a
        // crown drawn on top.
        head.Paint += delegate (object hs, PaintEventArgs he) {
            Graphics g = he.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle bgr = new Rectangle(0, 0, head.Width, head.Height);
            using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(bgr, Color.FromArgb(96, 70, 20), Color.FromArgb(9, 14, 21), System.Drawing.Drawing2D.LinearGradientMode.Vertical)) g.FillRectangle(lb, bgr);
            PaintCrown(g, new Rectangle(212, 8, 76, 62), 9, Color.FromArgb(255, 210, 74));
        };
        Label tt = AcLabel("恭喜升级！", 0, 66, 500, 26, 15f, true, Color.FromArgb(255, 210, 120));
        // Parenting the label to head with a transparent background lets the gradient show behind
        // the title text.
        tt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; tt.BackColor = Color.Transparent; tt.Parent = head;
        Panel body = new Panel(); body.SetBounds(24, 108, 452, 330); body.BackColor = Color.FromArgb(11, 17, 25);
        body.AutoScroll = true;
        int yy = 8;
        // Entries that Jsn.D can't read as objects are skipped. Each reward row is 84 pixels high
        // and placed every 90 pixels.
        foreach (object o in granted) {
            Dictionary<string, object> r = Jsn.D(o); if (r == null) continue;
            int rlv = Jsn.I(r, "lv"); string rt = Jsn.S(r, "title");
            Color rc = HexCol(Jsn.S(r, "color"), Color.FromArgb(154, 169, 188));
            int coin = Jsn.I(r, "coins"); string it = Jsn.S(r, "item"); string du = Jsn.S(r, "item_dur");
            Panel row = new Panel(); row.SetBounds(8, yy, 428, 84); row.BackColor = Color.FromArgb(16, 24, 34);
            Panel bar = new Panel(); bar.SetBounds(0, 0, 4, 84); bar.BackColor = rc;
            Label a = AcLabel("LV" + rlv + "  " + rt, 16, 8, 300, 26, 12.5f, true, rc);
            Label b = AcLabel("+" + coin + " 游戏币", 16, 38, 200, 20, 9f, true, Color.FromArgb(120, 230, 160));
            // Known durations are "perm", "7" and "30". Any other value is shown as that number of
            // days, so "14" reads "14 天". An empty item name shows as no item.
            string dtxt = du == "perm" ? "永久" : du == "7" ? "7 天" : du == "30" ? "30 天" : du + " 天"; Label c = AcLabel(it.Length == 0 ? "奖励道具：无" : ("奖励道具：" + it + " ×1（" + dtxt + "）"), 16, 60, 400, 18, 8.2f, false, Color.FromArgb(198, 214, 232));
            row.Controls.Add(bar); row.Controls.Add(a); row.Controls.Add(b); row.Controls.Add(c);
            body.Controls.Add(row);
            yy += 90;
        }
        body.AutoScrollMinSize = new Size(0, yy);
        Pill ok = new Pill(Accent2, Accent, false, BgDark); ok.Text = "收下奖励"; ok.SetBounds(140, 452, 220, 40);
        ok.Click += delegate { f.Close(); if (after != null) after(); };
        f.Controls.Add(head); f.Controls.Add(body); f.Controls.Add(ok);
        // Any exception from showing the dialog is swallowed, and the form is disposed afterwards
        // in every case.
        try { f.ShowDialog(parent); } catch { }
        try { f.Dispose(); } catch { }
    }

    /// <summary>
    /// Shows or hides the auction entry button from "auction_cfg". The button changes go through
    /// UI, and any failure leaves the button as it was.
    /// </summary>
    static void SyncAuctionEntry(Pill b) {
        if (b == null) return;
        try { Dictionary<string, object> c = Obj(Api("auction_cfg", "")); bool open = Jsn.S(c, "open") == "true";
            // The closed-state text is set even though the button is hidden in that case.
            UI(delegate { b.Visible = open; if (!open) b.Text = "玩家拍卖所(休市中)"; else b.Text = "玩家拍卖所"; b.Invalidate(); });
        } catch { }
    }
    /// <summary>
    /// Maps a listing to one of the category names in the auction filter box. kind is checked
    /// first, and the code is checked only when no kind matched. For example, kind "" with code
    /// "rename_card" gives the card category, and kind "gun" gives the weapon category. Only code
    /// is searched with IndexOf, so it must not be null.
    /// </summary>
    static string AuctionCat(string code, string kind) {
        if (kind == "tag") return "称号";
        if (kind == "wing" || kind == "trail" || kind == "aura" || kind == "deco" || kind == "skin") return "装饰";
        if (kind == "ak" || kind == "m4" || kind == "gun") return "枪械";
        if (kind == "rename" || kind == "region" || kind == "birth") return "卡券";
        if (code == "rename_card" || code.IndexOf("region") >= 0 || code.IndexOf("birth") >= 0) return "卡券";
        return "其他";
    }

    /// <summary>
    /// Checks "auction_cfg" first; when the auction is closed it shows a toast with the server's
    /// reason or a default, and returns without building the dialog.
    /// </summary>
    static void AuctionDlg(Form parent) {
        Dictionary<string, object> c = Obj(Api("auction_cfg", ""));
        if (Jsn.S(c, "open") != "true") { string why = Jsn.S(c, "msg"); if (why.Length == 0) why = "玩家拍卖所暂未开放"; Toast(parent, why, false); return; }
        var f = AcForm("玩家拍卖所", 600);
        MakeDraggable(f);
        var lTitle = new Label();
        lTitle.Text = "玩家拍卖所";
        lTitle.SetBounds(110, 10, 330, 30);
        lTitle.Font = new Font("Microsoft YaHei", 15f, FontStyle.Bold);
        lTitle.ForeColor = Color.FromArgb(255, 192, 138);
        lTitle.TextAlign = ContentAlignment.MiddleCenter;
        f.Controls.Add(lTitle);

        // 拍卖所状态小胶囊（标题右侧）
        var lSt = new Label();
        lSt.SetBounds(456, 15, 96, 22);
        lSt.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        lSt.ForeColor = Color.FromArgb(95, 211, 138);
        lSt.BackColor = Color.FromArgb(20, 40, 28);
        lSt.TextAlign = ContentAlignment.MiddleCenter;
        lSt.Text = "● 开放中\u3000开放中\u3000";
        f.Controls.Add(lSt);

        // Marquee timer for the status label. Each tick rotates the text left by one more
        // character: with offset k = auOff mod length, the label shows the tail from k+1 followed
        // by the first k+1 characters.
        System.Windows.Forms.Timer auMq = new System.Windows.Forms.Timer(); auMq.Interval = 140; int auOff = 0;
        auMq.Tick += (x, y) => { try { auOff++; string txt = "● …… "; lSt.Text = txt.Substring(auOff % txt.Length + 1) + txt.Substring(0, auOff % txt.Length + 1); } catch { } };
        auMq.Start();
        // The timer is stopped and disposed here and also in the close button's handler; setting
        // it to null keeps the second path from disposing it twice.
        f.FormClosed += delegate { try { if (auMq != null) { auMq.Stop(); auMq.Dispose(); auMq = null; } } catch { } };
        f.Controls.Add(AcLabel("卖家设最低成交价 + 最高一口价（一口价可不设），一口价不超过商城价；\r\n买家点「追加价格」每次 +50，或直接一口价；挂单 1 小时，到点最高价成交，没人加价自动下架", 22, 52, 530, 44, 8.2f, false, Color.FromArgb(226, 168, 120)));
        Pill sell = new Pill(Accent2, Accent, false, BgDark); sell.Text = "我要卖"; sell.SetBounds(22, 104, 250, 38);
        Pill mine = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, BgDark); mine.Text = "我的挂单 / 成交"; mine.SetBounds(294, 104, 258, 38);
        ComboBox cbCat = new ComboBox(); cbCat.DropDownStyle = ComboBoxStyle.DropDownList; cbCat.FlatStyle = FlatStyle.Flat; cbCat.BackColor = Color.FromArgb(16, 24, 34); cbCat.ForeColor = Color.FromArgb(226, 235, 246); cbCat.Font = new Font("Microsoft YaHei", 8.6f); cbCat.SetBounds(22, 148, 116, 26);
        cbCat.Items.Add("全部分类"); cbCat.Items.Add("卡券"); cbCat.Items.Add("装饰"); cbCat.Items.Add("称号"); cbCat.Items.Add("枪械"); cbCat.Items.Add("其他");
        cbCat.SelectedIndex = 0;
        TextBox tS = AcInput(146, 148, 320, 28);
        Pill sb = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, BgDark); sb.Text = "搜索道具"; sb.SetBounds(472, 148, 74, 28); sb.Font = new Font("Microsoft YaHei", 8f);
        Panel list = new Panel(); list.SetBounds(16, 186, 544, 372); list.BackColor = Color.FromArgb(9, 14, 21);
        list.AutoScroll = true; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        // load is declared first and assigned after, so the bid handlers inside it can call it to
        // refresh the list. Each call clears the list and asks again whether the auction is open.
        Action load = null; load = delegate {
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            Dictionary<string, object> cfg = Obj(Api("auction_cfg", ""));
            if (cfg == null || Jsn.S(cfg, "open") != "true") { list.Controls.Add(AcLabel("…… ", 6, 6, 380, 20, 9f, false, Color.FromArgb(224, 184, 130))); return; }
            // The keyword filter is applied by the server, and the trimmed search text is
            // URL-escaped into the query.
            Dictionary<string, object> r = Obj(Api("auction_list", "kw=" + Uri.EscapeDataString(tS.Text.Trim())));
            List<object> its = Jsn.A(r == null ? null : (r.ContainsKey("items") ? r["items"] : null));
            if (its == null || its.Count == 0) { list.Controls.Add(AcLabel("……（ ·）", 6, 6, 380, 20, 9f, false, Color.FromArgb(224, 184, 130))); return; }
            int yy2 = 2;
            foreach (object o in its) {
                Dictionary<string, object> it = Jsn.D(o); if (it == null) continue;
                // The category filter is applied here, after the server reply. Index 0 is the
                // all-categories entry, and the other combo items use the same strings AuctionCat
                // returns, so an exact match decides whether a row stays.
                if (cbCat.SelectedIndex > 0 && AuctionCat(Jsn.S(it,"code"), Jsn.S(it,"kind")) != (string)cbCat.SelectedItem) continue;
                Panel row = new Panel(); row.SetBounds(0, yy2, 540, 64); row.BackColor = Color.FromArgb(11, 17, 25);
                Panel bar = new Panel(); bar.SetBounds(0, 0, 3, 64); bar.BackColor = Color.FromArgb(178, 112, 56); row.Controls.Add(bar);
                Label a = AcLabel(Jsn.S(it, "display") + "（" + (Jsn.S(it, "dur") == "perm" ? "…" : "7…") + "）", 14, 4, 320, 18, 8.6f, true, Color.FromArgb(226, 235, 246));
                Label b = AcLabel("：" + Jsn.I(it, "min_price") + " · …… " + Jsn.I(it, "buy_price") + "（…… " + Jsn.I(it, "price") + "）", 14, 22, 290, 16, 7.8f, false, Color.FromArgb(150, 176, 204));
                Label d = AcLabel("…… " + Jsn.I(it, "nbid") + " ·… " + Jsn.I(it, "leftmin") + "…… " + Jsn.S(it, "seller"), 14, 38, 320, 14, 7.2f, false, Color.FromArgb(126, 146, 168));
                Pill go = new Pill(Accent2, Accent, false, BgDark); go.Text = "……（ ）/ ……"; go.Font = new Font("Microsoft YaHei", 6); go.SetBounds(340, 10, 196, 32);
                // lot and nm are captured per row, so each button bids on its own listing.
                long lot = Jsn.L(it, "lot"); string nm = Jsn.S(it, "display");
                go.Click += delegate {
                    Dictionary<string, object> bd = Obj(Api("auction_bid", "lot=" + lot));
                    // A failed bid shows the server message in a message box and leaves the list
                    // unchanged; a successful bid shows a toast naming the item and reloads.
                    if (Jsn.S(bd, "ok") != "true") { MessageBox.Show(Jsn.S(bd, "msg"), "……"); return; }
                    string msg = Jsn.S(bd, "msg") + ("（" + nm + "）");
                    Toast(f, msg, false);
                    load();
                };
                row.Controls.Add(a); row.Controls.Add(b); row.Controls.Add(d); row.Controls.Add(go);
                a.BackColor = row.BackColor; b.BackColor = row.BackColor; d.BackColor = row.BackColor;
                list.Controls.Add(row);
                yy2 += 68;
            }
            // Rows are placed every 68 pixels and are 64 high; as on the level page, the scroll
            // height is set after the loop.
            list.AutoScrollMinSize = new Size(0, yy2 + 4);
        };
        sb.Click += delegate { load(); };
        // SuppressKeyPress stops Enter from reaching the text box, and the search runs in its
        // place.
        tS.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; load(); } };
        cbCat.SelectedIndexChanged += delegate { load(); };
        load();
        // The sell and my-listings dialogs get load so they can refresh this list.
        sell.Click += delegate { AuctionSellDlg(f, load); };
        mine.Click += delegate { AuctionMyDlg(f, load); };
        Pill close = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); close.Text = "关闭"; close.SetBounds(22, 570, 530, 42);
        close.Click += delegate {
            try { if (auMq != null) { auMq.Stop(); auMq.Dispose(); auMq = null; } } catch { }
            f.Close();
        };
        f.Controls.AddRange(new Control[] { sell, mine, cbCat, tS, sb, list, close });
        try { f.ShowDialog(parent); } catch { }
        try { f.Dispose(); } catch { }
    }

    /// <summary>
    /// Shows a modal text prompt and returns the entered text, or null when cancelled or closed in
    /// any other way; def pre-fills the box, and a null def becomes empty.
    /// </summary>
    static string PromptDlg(Form parent, string title, string hint, string def) {
        Form f = AcForm(title, 300);
        MakeDraggable(f);
        Label l = AcLabel(hint, 22, 54, 530, 44, 8.8f, false, Color.FromArgb(160, 180, 204));
        TextBox tb = AcInput(22, 104, 530, 34); tb.Text = def ?? "";
        string res = null;
        Pill ok = new Pill(Accent2, Accent, false, BgDark); ok.Text = "确定"; ok.SetBounds(22, 156, 250, 40);
        Pill cancel = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); cancel.Text = "取消"; cancel.SetBounds(294, 156, 258, 40);
        // res is set before Close, so the value is ready when ShowDialog returns; any text, even
        // empty, counts as confirmed.
        ok.Click += delegate { res = tb.Text; f.Close(); };
        cancel.Click += delegate { res = null; f.Close(); };
        f.Controls.Add(l); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
        try { f.ShowDialog(parent); } catch { } try { f.Dispose(); } catch { }
        return res;
    }
}
