/*
 * Forum moderation dialogs plus small display helpers for the launcher. ForumBanDlg and
 * ForumModDlg build modal forms that call server endpoints through Api, parse the reply with Obj
 * and the Jsn accessors, and count a reply as successful only when its "ok" field reads "true".
 * The moderation dialog rebuilds both its report list and its ban list after every action.
 * PaintCrown draws a crown scaled by level with GDI+. ShortRegion, CoinShort, ItemCnName and
 * HexCol turn server strings into display text or colours, and the role and level methods supply
 * hover-tip text and an explanation card for a role combo box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class Launcher {


    /// <summary>
    /// Modal mute dialog for user uid. On success it toasts the server message on parent, closes,
    /// and only then runs after. On failure the dialog stays open and shows the message in the red
    /// info label.
    /// </summary>
    private static void ForumBanDlg(Form parent, int uid, Action after) {
        Form f = AcForm("禁言", 560, 420);
        MakeDraggable(f);
        Label l1 = AcLabel("禁言时长", 16, 54, 200, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        ComboBox cb = new ComboBox();
        cb.DropDownStyle = ComboBoxStyle.DropDownList;
        cb.BackColor = Color.FromArgb(16, 24, 34); cb.ForeColor = Color.FromArgb(226, 235, 246);
        cb.Font = new Font("Microsoft YaHei", 9.5f);
        cb.SetBounds(16, 74, 250, 26);
        // The item order must match the hrs array in the OK handler, because the selected index
        // maps straight to hours.
        cb.Items.Add("1 小时"); cb.Items.Add("1 天"); cb.Items.Add("3 天"); cb.Items.Add("7 天"); cb.Items.Add("30 天");
        // Index 2 is "3 天", which sends 72 hours.
        cb.SelectedIndex = 2;
        Label l2 = AcLabel("原因（玩家会看到）", 16, 114, 300, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        TextBox reason = AcInput(16, 134, 528, 32); reason.Text = "违反论坛分区规则";
        Label info = AcLabel("", 16, 176, 528, 40, 8.4f, false, Color.FromArgb(255, 120, 120));
        Pill ok = new Pill(Color.FromArgb(60, 26, 30), Color.FromArgb(90, 32, 38), false, BgDark);
        ok.Text = "确认禁言"; ok.SetBounds(16, 232, 250, 44);
        Pill no = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        no.Text = "取消"; no.SetBounds(294, 232, 250, 44);
        ok.Click += delegate {
            // For example, "7 天" at index 3 maps to 168. With no selection (-1), index 2 is used,
            // so hours is never taken from an invalid slot.
            int[] hrs = {1, 24, 72, 168, 720}; int hrsVal = hrs[cb.SelectedIndex < 0 ? 2 : cb.SelectedIndex];
            // The trimmed reason is passed through EscapeDataString so that an & or = typed by the
            // moderator cannot split the query string. uid and hours are plain integers.
            var res = Obj(Api("forum_ban", "uid=" + uid + "&hours=" + hrsVal + "&reason=" + Uri.EscapeDataString(reason.Text.Trim())));
            if (Jsn.S(res, "ok") == "true") { Toast(parent, Jsn.S(res, "msg"), true); f.Close(); if (after != null) after(); } else info.Text = Jsn.S(res, "msg");
        };
        no.Click += delegate { f.Close(); };
        f.Controls.Add(l1); f.Controls.Add(cb); f.Controls.Add(l2); f.Controls.Add(reason); f.Controls.Add(info);
        f.Controls.Add(ok); f.Controls.Add(no);
        // ShowDialog blocks until the form closes. Exceptions from showing or disposing are
        // swallowed, and the form is disposed in either case.
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }
    /// <summary>
    /// Modal panel of pending reports and current bans. load runs once before the form is shown,
    /// again on refresh, and again after every card button. after runs from Shown, so it fires
    /// after that first load.
    /// </summary>
    private static void ForumModDlg(Form parent, Action after) {
        Form f = AcForm("论坛管理 · 举报与禁言", 900, 780);
        MakeDraggable(f);
        Label l1 = AcLabel("待处理举报", 16, 54, 400, 20, 9f, true, Color.FromArgb(255, 180, 120));
        // Cards are 840 wide inside this 864-wide panel, and horizontal scrolling is switched off,
        // so only the vertical bar appears.
        Panel list = new Panel(); list.SetBounds(16, 78, 864, 420); list.BackColor = Color.FromArgb(9, 14, 21); list.AutoScroll = true;
        list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        Label l2 = AcLabel("禁言名单", 16, 500, 400, 20, 9f, true, Color.FromArgb(139, 168, 196));
        Panel bans = new Panel(); bans.SetBounds(16, 524, 864, 210); bans.BackColor = Color.FromArgb(9, 14, 21); bans.AutoScroll = true;
        bans.HorizontalScroll.Enabled = false; bans.HorizontalScroll.Visible = false;
        Label l3 = AcLabel("删帖只有服主能做；管理员可置顶 / 加精 / 锁帖", 16, 742, 700, 20, 8f, false, Color.FromArgb(120, 140, 162));
        Pill rf = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        rf.Text = "刷新"; rf.SetBounds(800, 736, 84, 40);
        // The delegate is declared as null first so the button handlers created inside it can call
        // load to rebuild both lists after each action. An action the server refuses also shows its msg.
        Action load = null; load = delegate {
            while (list.Controls.Count > 0) list.Controls[0].Dispose(); while (bans.Controls.Count > 0) bans.Controls[0].Dispose();
            // The reply is checked for null and for the reports key before indexing. A failed or
            // empty reply therefore reaches Jsn.A as null instead of throwing
            // KeyNotFoundException.
            var ret = Obj(Api("forum_reports", ""));
            var reps = Jsn.A(ret != null && ret.ContainsKey("reports") ? ret["reports"] : null);
            // ry is the top of the next card. Each card is 88 high with a 6 px gap, so cards sit
            // at 4, 98, 192 and so on. cnt drives the striping and the empty-list message.
            int ry = 4; int cnt = 0;
            if (reps != null) foreach (object o in reps) {
                var r = Jsn.D(o); if (r == null) continue;
                // Even-numbered cards get the lighter fill and odd ones the darker, which gives
                // alternating stripes.
                Panel card = new Panel(); card.SetBounds(4, ry, 840, 88); card.BackColor = (cnt % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                // Shows game_nick when it is present, and otherwise falls back to nick.
                string nm = Jsn.S(r, "game_nick"); if (nm.Length == 0) nm = Jsn.S(r, "nick");
                // A positive pid marks a report against a reply, so the reply body is shown.
                // Otherwise the report concerns the thread, and its title is shown.
                string what = Jsn.I(r, "pid") > 0 ? ("回复：" + Jsn.S(r, "pbody")) : ("帖子：" + Jsn.S(r, "title"));
                Label lWho = AcLabel("#" + Jsn.I(r, "id") + " " + nm + " 举报 · " + Jsn.S(r, "ts"), 10, 4, 600, 18, 7.6f, false, Color.FromArgb(150, 170, 190));
                Label lWhat = AcLabel(what + "\n理由：" + Jsn.S(r, "reason"), 10, 22, 620, 56, 8.2f, false, Color.FromArgb(210, 224, 240));
                // The labels copy the card's stripe colour so that they blend into it.
                lWho.BackColor = card.BackColor; lWhat.BackColor = card.BackColor;
                // rid is a fresh local on each iteration, so each card's three handlers act on
                // their own report id.
                int rid = Jsn.I(r, "id");
                Pill bDel = new Pill(Color.FromArgb(58, 26, 30), Color.FromArgb(88, 34, 40), false, card.BackColor);
                bDel.Text = "删内容"; bDel.SetBounds(640, 6, 86, 32);
                // load runs before the result is checked, so the list is rebuilt even when the
                // server refuses the action; the refusal message is then toasted on f. The ban and
                // ignore buttons follow the same pattern with a different act value.
                bDel.Click += delegate { var rr = Obj(Api("forum_handle_report", "id=" + rid + "&act=del")); load(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); };
                Pill bBan = new Pill(Color.FromArgb(58, 26, 30), Color.FromArgb(88, 34, 40), false, card.BackColor);
                bBan.Text = "禁言3天"; bBan.SetBounds(734, 6, 96, 32);
                bBan.Click += delegate {
                    var rr = Obj(Api("forum_handle_report", "id=" + rid + "&act=ban")); load(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); };
                Pill bIgnore = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, card.BackColor);
                bIgnore.Text = "忽略"; bIgnore.SetBounds(640, 46, 190, 32);
                bIgnore.Click += delegate { var rr = Obj(Api("forum_handle_report", "id=" + rid + "&act=ignore")); load(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); };
                card.Controls.Add(lWho); card.Controls.Add(lWhat); card.Controls.Add(bDel); card.Controls.Add(bBan); card.Controls.Add(bIgnore);
                list.Controls.Add(card); ry += 94; cnt++;
            }
            // cnt counts only entries that became cards, so a list of entries that are all
            // non-dictionaries still shows the empty message.
            if (cnt == 0) { Label e0 = AcLabel("没有待处理举报，页面干净", 14, 60, 600, 24, 9f, false, Color.FromArgb(126, 146, 172)); list.Controls.Add(e0); }
            // Setting the scroll height to ry + 6 lets the panel scroll to the last card's bottom
            // edge. A width of 0 adds no horizontal extent.
            list.AutoScrollMinSize = new Size(0, ry + 6);

            var br = Obj(Api("forum_banlist", ""));
            var bans0 = Jsn.A(br != null && br.ContainsKey("bans") ? br["bans"] : null);
            // Ban rows are 44 high and advance by 48.
            int by = 4; int bc = 0;
            if (bans0 != null) foreach (object o in bans0) {
                var b = Jsn.D(o); if (b == null) continue;
                Panel bk = new Panel(); bk.SetBounds(4, by, 840, 44); bk.BackColor = Color.FromArgb(15, 23, 33);
                string nm2 = Jsn.S(b, "game_nick"); if (nm2.Length == 0) nm2 = Jsn.S(b, "nick");
                Label bl = AcLabel(nm2 + " · 到 " + Jsn.S(b, "until") + " · " + Jsn.S(b, "reason"), 10, 12, 620, 20, 8.2f, false, Color.FromArgb(220, 200, 200));
                bl.BackColor = bk.BackColor;
                // uid0 is captured per row, so each Unban button lifts the ban on its own user.
                int uid0 = Jsn.I(b, "uid");
                Pill bUnban = new Pill(Color.FromArgb(22, 40, 32), Color.FromArgb(30, 60, 48), true, bk.BackColor);
                bUnban.Text = "解除"; bUnban.SetBounds(742, 6, 88, 32);
                bUnban.Click += delegate { var rr = Obj(Api("forum_unban", "uid=" + uid0)); load(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); };
                bk.Controls.Add(bl); bk.Controls.Add(bUnban); bans.Controls.Add(bk); by += 48; bc++;
            }
            if (bc == 0) { Label be = AcLabel("当前没有人被禁言", 14, 16, 600, 22, 8.6f, false, Color.FromArgb(126, 146, 172)); bans.Controls.Add(be); }
            bans.AutoScrollMinSize = new Size(0, by + 6);
        };
        rf.Click += delegate { load(); };
        f.Controls.Add(l1); f.Controls.Add(list); f.Controls.Add(l2); f.Controls.Add(bans); f.Controls.Add(l3); f.Controls.Add(rf);
        // This first load runs synchronously before ShowDialog, so both lists are already filled
        // when the form appears.
        load();
        f.Shown += delegate { if (after != null) after(); };
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    /// <summary>按等级用 GDI 在头像上方绘制皇冠；等级越高尖数、宝珠越多，7 级以上带外晕。</summary>
    private static void PaintCrown(Graphics g, Rectangle bdr, int lv, Color c) {
        // Levels of 0 or below draw nothing. The crown base sits 30% down bdr and rises H pixels.
        // For a 100×100 bdr at the origin: cx = 50, top = 30, W = 94, H = 46 (54 at level 9+), and
        // l = 3.
        if (lv <= 0) return;
        int cx = bdr.X + bdr.Width / 2;
        int top = bdr.Y + (int)(bdr.Height * 0.30);       // 头像顶
        int W = (int)(bdr.Width * 0.94);
        int H = (int)(bdr.Height * 0.46);
        if (lv >= 9) H = (int)(bdr.Height * 0.54);
        int l = cx - W / 2;
        // Each channel is clamped to 0–255 so that FromArgb never receives an out-of-range value
        // for bright or dark base colours.
        Color hi = Color.FromArgb(Math.Min(255, c.R + 55), Math.Min(255, c.G + 55), Math.Min(255, c.B + 55));
        Color lo = Color.FromArgb(Math.Max(0, c.R - 60), Math.Max(0, c.G - 60), Math.Max(0, c.B - 60));

        // 外晕（7 级以上；9 级更亮）
        if (lv >= 7) {
            // Three ellipses, for i = 3 down to 1, each shrink by 2 px per side. Their translucent
            // alpha (16, or 26 at level 9+) stacks into a glow that is denser near the crown.
            for (int i = 3; i >= 1; i--) {
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(lv >= 9 ? 26 : 16, c)))
                    g.FillEllipse(sb, l - i * 2, top - H - i * 2, W + i * 4, H + i * 4 + 4);
            }
        }

        // 锯齿尖数：2 级以下 3 尖，3-8 级 5 尖，9 级 7 尖
        int points = lv <= 2 ? 3 : (lv <= 4 ? 5 : (lv <= 8 ? 5 : 7));

        // 主体多边形
        Point[] pts = new Point[points * 2 + 2];
        // The polygon runs from the left base corner, through a tip and a valley for each spike,
        // to the right base corner. Five spikes therefore give 12 vertices.
        pts[0] = new Point(l, top);
        for (int i = 0; i < points; i++) {
            // Spikes are spread evenly across W. With W = 94 and 5 spikes, they sit at l + 0, 23,
            // 47, 70 and 94.
            int px = l + (int)(W * 1.0 * i / (points - 1));
            // Even-numbered spikes reach the full H and odd ones 62% of it. Each valley sits at
            // 40% of H, half a spike spacing to the right of its tip.
            int ph = (i % 2 == 0) ? H : (int)(H * 0.62);
            pts[1 + i * 2] = new Point(px, top - ph);
            pts[2 + i * 2] = new Point(px + (int)(W * 0.5 / (points - 1)), top - (int)(H * 0.40));
        }
        pts[pts.Length - 1] = new Point(l + W, top);

        // At 90° the gradient runs from hi at the top of the crown's box down to lo at the base.
        using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(l, top - H, W, H), hi, lo, 90f))
            g.FillPolygon(br, pts);
        // The outline is lo at alpha 210, drawn thicker (2 px) from level 9.
        using (Pen po = new Pen(Color.FromArgb(210, lo), lv >= 9 ? 2f : 1.4f))
            g.DrawPolygon(po, pts);

        // 底边条
        using (SolidBrush sb = new SolidBrush(lv >= 7 ? hi : c))
            g.FillRectangle(sb, l, top - 3, W, 4);

        // 顶端宝珠（1-3 颗）
        int gems = lv <= 2 ? 1 : (lv <= 6 ? 2 : 3);
        // (gems - 1) / 2 is integer division. For 3 gems the offsets are -1, 0 and 1 times W/4.
        // For 2 gems it is 0, so the gems sit at cx and cx + W/4.
        for (int i = 0; i < gems; i++) {
            int gx = cx + (i - (gems - 1) / 2) * (W / 4);
            // Each gem is a 5 px circle whose centre lies 2 px above the tallest spike's height.
            int gy = top - H - 2;
            using (SolidBrush sb = new SolidBrush(lv >= 9 ? Color.FromArgb(255, 255, 255) : hi))
                g.FillEllipse(sb, gx - 2, gy - 2, 5, 5);
        }
        // 角上小钩（8 级以上）
        if (lv >= 8) {
            using (Pen po = new Pen(Color.FromArgb(200, hi), 1.5f)) {
                // Each hook is a 120° arc starting at 210° on a 16 px-wide ellipse centred on the
                // crown's left or right base corner.
                g.DrawArc(po, l - 8, top - H / 2, 16, (int)(H * 0.9), 210, 120);
                g.DrawArc(po, l + W - 8, top - H / 2, 16, (int)(H * 0.9), 210, 120);
            }
        }
    }

    /// <summary>只留 省·市 两段，去掉"中国"和省/市/区/县等字。</summary>
    private static string ShortRegion(string r) {
        // Null becomes empty. The replacements then strip those characters wherever they occur.
        // For example, "中国 湖南省 长沙市" becomes " 湖南 长沙", which splits into "湖南·长沙".
        r = (r ?? "").Trim();
        if (r.Length == 0) return "";
        r = r.Replace("中国", "").Replace("湖南省", "湖南").Replace("省", "").Replace("市", "").Replace("区", "")
             .Replace("县", "");
        var parts = r.Split(new char[] { '·', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2) return parts[0] + "·" + parts[1];
        // A single remaining segment is cut to its first 10 characters.
        if (r.Length > 10) return r.Substring(0, 10);
        return r;
    }

    /// <summary>游戏币 数字缩写：12345 → 1.2 万；亿级 2.3 亿。满 1 万才缩写，否则保留全数。</summary>
    private static string CoinShort(string s) {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "0";
        // A string that does not parse with the current culture is returned unchanged.
        double v = 0; if (!double.TryParse(s, out v)) return s;
        if (v >= 100000000) return (v / 100000000).ToString("0.##") + " 亿";
        // For example, 12345 gives "1.2 万" and 250000000 gives "2.5 亿". Rounding can show 99999 as
        // "10 万". Below 10000 the value keeps all its digits, with group separators.
        if (v >= 10000) return (v / 10000).ToString("0.#") + " 万";
        return v.ToString("#,0");
    }

    /// <summary>物品英文码 → 中文显示。</summary>
    private static string ItemCnName(string code) {
        // Unknown codes, including null, are returned unchanged.
        return code == "gold_m4" ? "黄金 M4A1" :
               code == "gold_ak" ? "黄金 AK47" :
               code == "vip_armor" ? "护甲包" :
               code == "vip_hp" ? "生命强化" :
               code == "vip_speed" ? "疾风卡" :
               code == "tag_pro" ? "专属称号" :
               code == "kz_jump" ? "跳跃强化" :
               code == "rename_card" ? "改名卡" :
               code == "region_card" ? "地区卡" :
               code == "halo_gold" ? "黄金光晕" :
               code == "aura_ice" ? "冰霜气场" :
               code == "wing_angel" ? "天使之翼" :
               code == "wing_flame" ? "烈焰之翼" :
               code == "trail_fire" ? "烈焰拖尾" :
               code == "wing_dark" ? "暗影之翼" : code;
    }

    /// <summary>给控件挂悬停显示、移开或按下时收起的气泡文字。</summary>
    private static void TipHover(ToolTip tip, Control c, string text, int ms) {
        // The tip is positioned relative to the owning form. The control's bottom-left corner is
        // converted to screen coordinates and then to form client coordinates, and the tip shows 4
        // px below it for ms milliseconds. Controls not yet on a form show nothing.
        c.MouseEnter += delegate {
            try {
                Form fm = c.FindForm(); if (fm == null) return;
                Point sc = c.PointToScreen(new Point(0, c.Height));
                Point cp = fm.PointToClient(sc);
                tip.Show(text, fm, cp.X, cp.Y + 4, ms);
            } catch { }
        };
        // Leaving or pressing the control hides the tip. Errors from either are swallowed.
        c.MouseLeave += delegate { try { tip.Hide(c.FindForm()); } catch { } };
        c.MouseDown += delegate { try { tip.Hide(c.FindForm()); } catch { } };
    }

    /// <summary>权限说明文字（hover + 单击共用，保持一致）。</summary>
    private static string RoleTipText(string role) {
        // Any role other than owner, super or vip, including null, gets the ordinary-player text.
        if (role == "owner") return "超级管理员（服主）\r\nAMXX 权限位 abcdefghijklmnopqrstu，全权限 + 免疫。\r\n· 踢人 / 封禁 / 换图 / 改 cvar / 复活 / 传送 / 发道具\r\n· 独占：授予或取消「超级管理员」、例外授权、后台网页管理、热重载 users.ini\r\n· 登录器里点这里的「身份」标签可直接打开玩家列表";
        if (role == "super") return "管理员\r\nAMXX 权限位 bcdefghijklmnopqrstu（除免疫 a 以外全部）。\r\n· 可以踢人 / 封禁 / 换图 / 改 cvar / 复活 / 传送 / 发道具\r\n· 不能授予超级管理员，也不是后台网页管理员\r\n· 进服即 OP，改完在登录器点「立即同步」就热重载生效";
        if (role == "vip") return "VIP\r\nAMXX 权限位 ab = 预留通道 + 免疫。\r\n· 服务器满人时也能挤进去（预留位）\r\n· 免疫：不会被管理员踢、封、处死\r\n· 没有任何管理命令，不含踢人/换图权限\r\n· 进服用 setinfo _pw 密码验证，改名冒充无效";
        return "普通玩家\r\n没有任何管理员权限，只能正常游戏。\r\n· 不能用踢人 / 封禁 / 换图 / 改 cvar 等命令\r\n· 没有预留通道，服务器满人时进不去\r\n· 想给权限：在右边身份里改成 VIP 或管理员，再点「立即同步」";
    }

    /// <summary>身份下拉（普通玩家 / VIP / 管理员 / 超级管理员）选完后弹出对应的权限说明卡。</summary>
    private static void RoleTip(ComboBox role, Form f) {
        // This order must match the combo box items, from index 0 (user) to index 3 (owner). Index
        // -1 or an out-of-range index shows no card.
        string[] roles = { "user", "vip", "super", "owner" };
        if (role.SelectedIndex >= 0 && role.SelectedIndex < roles.Length) ShowRoleCard(f, roles[role.SelectedIndex]);
    }

    /// <summary>把权限说明渲染成卡片显示在窗体上，单击「知道了」隐藏。</summary>
    private static void ShowRoleCard(Form f, string role) {
        // An unrecognised role gets the ordinary-player title and grey accent.
        string title = role == "owner" ? "超级管理员" : role == "super" ? "管理员" : role == "vip" ? "VIP" : "普通玩家";
        Color accent = role == "owner" ? Color.FromArgb(236, 196, 120) : role == "super" ? Color.FromArgb(150, 200, 246) : role == "vip" ? Color.FromArgb(124, 232, 198) : Color.FromArgb(150, 168, 190);
        // 若之前已有卡片、先移除
        try { foreach (Control c in f.Controls) if (c.Name == "roleCard") { f.Controls.Remove(c); c.Dispose(); } } catch { }
        // The fixed Name lets the next call find this card and remove it before adding a new one.
        Panel card = new Panel();
        card.Name = "roleCard";
        card.SetBounds(22, 232, 532, 372);
        card.BackColor = Color.FromArgb(13, 20, 29);
        Label t = AcLabel("身份说明 · " + title, 18, 12, 460, 24, 11f, true, accent);
        Label body = AcLabel(RoleTipText(role), 18, 44, 496, 258, 8.8f, false, Color.FromArgb(206, 222, 240));
        // The button fill is 22% of the accent plus a small dark base. For the owner accent
        // (236,196,120), that gives (61,55,42).
        Pill ok = new Pill(Color.FromArgb(10 + accent.R * 22 / 100, 12 + accent.G * 22 / 100, 16 + accent.B * 22 / 100),
                           accent, false, card.BackColor);
        ok.UseTextCol = true;
        // The text colour moves the accent 75% of the way toward white. For the owner accent, that
        // gives (251,241,222).
        ok.TextCol = Color.FromArgb(255 - (255 - accent.R) * 25 / 100, 255 - (255 - accent.G) * 25 / 100, 255 - (255 - accent.B) * 25 / 100);
        ok.Text = "知道了";
        ok.SetBounds(356, 318, 158, 38);
        ok.Click += delegate {
            try { f.Controls.Remove(card); card.Dispose(); } catch { }
        };
        card.Controls.Add(t); card.Controls.Add(body); card.Controls.Add(ok);
        f.Controls.Add(card);
        // BringToFront makes the card draw over any controls already placed in that area.
        card.BringToFront();
    }

    /// <summary>等级特权说明（hover 气泡内容）：等级 + 头衔 + 门槛 + 升级奖励。</summary>
    private static string LevelTipText(int lv, string title, List<object> cfg) {
        // The first cfg entry whose lv matches supplies the threshold and reward, and the loop
        // stops there. With no match, the reward falls back to "无奖励".
        if (lv <= 0) return "这个账号还没有等级数据";
        string need = "", coins = "0", code = "", dur = "";
        if (cfg != null) foreach (object o in cfg) { var d = Jsn.D(o); if (d == null) continue;
            if (Jsn.I(d, "lv") == lv) { need = Jsn.S(d, "need"); coins = Jsn.S(d, "coins"); code = Jsn.S(d, "item_code"); dur = Jsn.S(d, "item_dur"); break; } }
        string rw = "";
        // An empty coin value or "0" adds no coin part.
        if (coins.Length > 0 && coins != "0") rw = coins + " 游戏币";
        // Any duration other than perm or d30 is shown as 7 days. For example, coins 500, vip_hp
        // and d30 give "500 游戏币 + 生命强化 30 天".
        if (code.Length > 0) rw += (rw.Length > 0 ? " + " : "") + ItemCnName(code) + " " + (dur == "perm" ? "永久" : dur == "d30" ? "30 天" : "7 天");
        if (rw.Length == 0) rw = "无奖励";
        return "LV" + lv + "  " + title +
               "\r\n累计经验门槛：" + (need.Length > 0 ? need : "-") +
               "\r\n升级奖励（可领取一次）：" + rw +
               "\r\n特权：登录器显示「" + title + "」称号，主界面、论坛、好友列表都同步；\r\n不满足门槛时可用后台「账号等级」直接指定。";
    }

    /// <summary>#RRGGBB → Color；非法返回 def。</summary>
    private static Color HexCol(string h, Color def) {
        if (h == null) return def;
        // Only "#RRGGBB" is accepted: exactly 7 characters after trimming, starting with '#'.
        // Alpha is always 255.
        h = h.Trim(); if (h.Length != 7 || h[0] != '#') return def;
        try {
            // Non-hex digits make Convert throw, and the catch then returns def. For example,
            // "#1E90FF" gives (30,144,255).
            int r = Convert.ToInt32(h.Substring(1, 2), 16);
            int g = Convert.ToInt32(h.Substring(3, 2), 16);
            int b = Convert.ToInt32(h.Substring(5, 2), 16);
            return Color.FromArgb(r, g, b);
        } catch { return def; }
    }
}
