/*
 * Refreshes the launcher header from the server's "me" record. It stores the record in shared
 * state, rebuilds the strip of avatar and stat chips, fits them into the host's width, and refills
 * the caller's list of active items. A failed fetch returns early and leaves the header and that
 * list as they were. Chip handlers call refreshHead again after their dialogs, so edits redraw the
 * header. LoadItems separately refills a catalogue list from the items endpoint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

partial class Launcher
{
    static void RefreshHead(Form f, Panel chipHost, Label msg, Panel body, List<Dictionary<string, object>> items, List<Dictionary<string, object>> mine, Action refreshHead, Action<int> go, Func<string, string> DurCn, Func<string, int, int> BuyCost, Func<string, string> LeftText, Pill[] navs, Action refreshBadge)
    {
        string raw = Api("me", "");
        Dictionary<string, object> d = Obj(raw);
        if (Jsn.S(d, "ok") != "true")
        {
            return;
        }
        // me and g_avatar are only overwritten after a successful fetch.
        me = d;
        ApplyIdentity(d);
        string role = Jsn.S(d, "role");
        string rName = role == "owner" ? "超级管理员" : (role == "super" ? "管理员" : (role == "vip" ? "VIP" : "普通玩家"));
        Color rCol = role == "owner" ? Color.FromArgb(233, 162, 59) : (role == "super" ? Color.FromArgb(255, 122, 122) : (role == "vip" ? Color.FromArgb(85, 214, 255) : Color.FromArgb(154, 169, 188)));

        while (chipHost.Controls.Count > 0) chipHost.Controls[0].Dispose();
        string headImg = Jsn.S(d, "avatar");
        g_avatar = headImg;
        string gname = Jsn.S(d, "game").Length > 0 ? Jsn.S(d, "game") : Jsn.S(d, "nick");
        AvatarChip ch = new AvatarChip("点头像改资料", gname, headImg, AvLoad(headImg), Jsn.I(d, "level"), HexCol(Jsn.S(d, "level_color"), Color.Gold));
        ch.Cursor = Cursors.Hand;
        ch.Click += delegate { OpenProfile(f, delegate { refreshHead(); }); };
        chipHost.Controls.Add(ch);

        /* ===== 卡片条：点哪个能快速干什么 ===== */
        {
        int myLv = Jsn.I(d, "level");
        Color lvCol = HexCol(Jsn.S(d, "level_color"), Color.FromArgb(154, 169, 188));
        StatChip c1 = new StatChip("等级", "LV" + myLv + " " + Jsn.S(d, "level_title"), lvCol);
        c1.Cursor = Cursors.Hand;
        c1.Click += delegate { go(3); };
        chipHost.Controls.Add(c1);
        string reg = ShortRegion(Jsn.S(d, "region"));
        StatChip c2 = new StatChip("地区", reg.Length == 0 ? "未登记地区" : reg, Color.FromArgb(146, 190, 235));
        c2.Cursor = Cursors.Hand;
        c2.Click += delegate { RegionDlg(f, delegate { refreshHead(); }); };
        chipHost.Controls.Add(c2);
        StatChip c3 = new StatChip("游戏币", CoinShort(Jsn.S(d, "coins")), Color.FromArgb(124, 247, 198));
        // Chips are disposed on every refresh, so the tooltip is disposed with its chip.
        ToolTip tip = new ToolTip(); tip.SetToolTip(c3, "游戏币 " + Jsn.S(d, "coins")); c3.Disposed += delegate { tip.Dispose(); };
        c3.Cursor = Cursors.Hand;
        c3.Click += delegate { if (CoinDlg(f, gname)) refreshHead(); };
        chipHost.Controls.Add(c3);
        StatChip c4 = new StatChip("身份", rName, rCol);
        // Only owner and super get a clickable identity chip; the admin dialog runs modally and is
        // disposed once closed.
        if (role == "owner" || role == "super") { c4.Cursor = Cursors.Hand; c4.Click += delegate { Form adm = BuildAdmin(f); adm.ShowDialog(f); adm.Dispose(); }; }
        chipHost.Controls.Add(c4);
        string created = Jsn.S(d, "created");
        string regDate = created.Length >= 10 ? created.Substring(0, 10) : (created.Length > 0 ? created : "—");
        StatChip c5 = new StatChip("注册", regDate, Color.FromArgb(154, 169, 188));
        chipHost.Controls.Add(c5);
        }
        {
        // When the chips overflow, each is cut to its preferred width and the leftover space is
        // shared by how much each was cut. Six chips 90 px wide with limitW 550 total 570: the
        // preferred widths sum to 472, fixSum is 502, the budget is 48 and the cuts total 68. The
        // first chip gets 82 + floor(48·8/68) = 87, and the third gets 70 + floor(48·20/68) = 84.
        // The six pref entries line up with the avatar chip and the five stat chips.
        int pad = 6; int limitW = chipHost.Width - 2; int n = chipHost.Controls.Count;
        int[] pref = new int[] { 82, 78, 70, 78, 82, 82 };
        int tot = 0;
        for (int ii = 0; ii < n; ii++) { tot += chipHost.Controls[ii].Width + (ii > 0 ? pad : 0); }
        if (tot > limitW)
        {
            /* 先把每张卡压到偏好宽，剩余宽度按各自多出的比例分配 */
            int fixSum = pad * (n - 1); int extraTotal = 0;
            for (int ii = 0; ii < n; ii++) { Control cc0 = chipHost.Controls[ii]; int pw = Math.Min(pref[ii], cc0.Width); fixSum += pw; extraTotal += (cc0.Width - pw); }
            int budget = Math.Max(0, limitW - fixSum);
            for (int ii = 0; ii < n; ii++)
            {
                Control cc0 = chipHost.Controls[ii];
                int pw = Math.Min(pref[ii], cc0.Width); int extra = cc0.Width - pw;
                if (extra <= 0) { cc0.Width = pw; continue; }
                cc0.Width = pw + (extraTotal > 0 ? (int)Math.Floor((double)budget * extra / (double)extraTotal) : 0);
            }
        }
        int cx = 0;
        for (int ii = 0; ii < n; ii++)
        {
            Control cc0 = chipHost.Controls[ii];
            // Chips are laid left to right and centred vertically in the 54 px strip that chipHost
            // is then sized to.
            cc0.Location = new Point(cx, (54 - cc0.Height) / 2);
            cx += cc0.Width + pad;
        }
        }
        chipHost.Height = 54;

        // mine is rebuilt from active_items, skipping entries that are not objects.
        mine.Clear();
        List<object> active = Jsn.A(d.ContainsKey("active_items") ? d["active_items"] : null);
        if (active != null)
        {
            foreach (object o in active)
            {
                Dictionary<string, object> ad = Jsn.D(o);
                if (ad != null)
                {
                    mine.Add(ad);
                }
            }
        }
        HookDrag(f, chipHost);
    }
    static void LoadItems(List<Dictionary<string, object>> items)
    {
        string raw = Api("items", "");
        Dictionary<string, object> d = Obj(raw);
        // The list is cleared before parsing, so a failed or empty reply leaves it empty, and only
        // entries with a code are kept.
        items.Clear();
        List<object> grid = Jsn.A(d != null && d.ContainsKey("items") ? d["items"] : null);
        if (grid != null)
        {
            foreach (object o in grid)
            {
                Dictionary<string, object> it = Jsn.D(o);
                if (it != null && Jsn.S(it, "code").Length > 0)
                {
                    items.Add(it);
                }
            }
        }
    }
}
