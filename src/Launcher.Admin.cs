/*
 * Builds the modal admin dialog. It loads every user from the server, filters them locally through
 * the search box, and edits the selected player's role, coins, kills, deaths, level lock and
 * items. Server work goes through Api: reload fetches the user list and the level table, render
 * rebuilds the row cards from that cached list, and select fills the editor and calls loadItems
 * for the player's items. The selection lives in one-slot arrays that every handler shares. Render
 * clears it, so anything that calls reload must put it back afterwards. The form is returned
 * unshown, and the first reload runs only when it is displayed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

partial class Launcher
{
    static Form BuildAdmin(Form owner)
    {
        var dlg = new Form();
        dlg.Text = "管理中心";
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MinimizeBox = false;
        dlg.MaximizeBox = false;
        dlg.Size = new Size(860, 700);
        dlg.BackColor = Color.FromArgb(7, 13, 21);
        dlg.ForeColor = Color.White;
        dlg.Owner = owner;
        // The icon is copied from the owner only when an owner is given, so a null owner leaves
        // the dialog with no icon.
        dlg.Icon = owner != null ? owner.Icon : null;

        var body = new Panel();
        body.Location = new Point(16, 16);
        body.Size = new Size(820, 636);
        body.BackColor = Color.FromArgb(12, 19, 27);
        dlg.Controls.Add(body);

        var title = new Label();
        title.Text = "管理中心";
        title.Location = new Point(16, 14);
        title.Size = new Size(140, 26);
        title.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
        title.ForeColor = Color.White;
        body.Controls.Add(title);

        var hint = new Label();
        hint.Text = "这是管理员的独立界面。点列表里的人 → 在右侧改权限、改游戏币、看 TA 的道具并自己删；列表可滚动，还能送道具。";
        hint.Location = new Point(126, 18);
        hint.Size = new Size(674, 20);
        hint.Font = new Font("Microsoft YaHei", 8.4f);
        hint.ForeColor = Color.FromArgb(150, 170, 195);
        body.Controls.Add(hint);

        /* 搜索条 */
        var tQ = AcInput(16, 52, 372, 26);
        body.Controls.Add(tQ);

        var bSr = new Pill();
        bSr.Text = "搜索";
        bSr.Location = new Point(396, 52);
        bSr.Size = new Size(64, 26);
        bSr.BackColor = Color.FromArgb(66, 174, 255);
        bSr.ForeColor = Color.White;
        bSr.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        bSr.Cursor = Cursors.Hand;
        body.Controls.Add(bSr);

        var bRef = new Label();
        bRef.Text = "刷新";
        bRef.TextAlign = ContentAlignment.MiddleCenter;
        bRef.Location = new Point(468, 52);
        bRef.Size = new Size(64, 26);
        bRef.BackColor = Color.FromArgb(35, 50, 64);
        bRef.ForeColor = Color.FromArgb(220, 232, 246);
        bRef.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        bRef.Cursor = Cursors.Hand;
        body.Controls.Add(bRef);

        var cnt = new Label();
        cnt.Text = "";
        cnt.TextAlign = ContentAlignment.MiddleRight;
        cnt.Location = new Point(560, 52);
        cnt.Size = new Size(242, 26);
        cnt.Font = new Font("Microsoft YaHei", 8.4f);
        cnt.ForeColor = Color.FromArgb(150, 170, 195);
        body.Controls.Add(cnt);

        // Enter in the search box acts as a click on the search pill, and SuppressKeyPress keeps
        // the key from reaching the text box itself.
        tQ.KeyDown += new KeyEventHandler(delegate(object s2, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { bSr.PerformClick(); e.Handled = true; e.SuppressKeyPress = true; }
        });

        /* 用户卡片列表 */
        var lbl = new Label();
        lbl.Text = "用户（点一个选中）";
        lbl.Location = new Point(16, 86);
        lbl.Size = new Size(220, 20);
        lbl.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        lbl.ForeColor = Color.White;
        body.Controls.Add(lbl);

        // Rows are placed at fixed y offsets inside this panel, so AutoScroll gives a vertical
        // scrollbar once they pass its 250 px height.
        var host = new Panel();
        host.Location = new Point(16, 110);
        host.Size = new Size(796, 250);
        host.AutoScroll = true;
        host.BackColor = Color.FromArgb(10, 16, 24);
        host.BorderStyle = BorderStyle.FixedSingle;
        body.Controls.Add(host);

        var who = new Label();
        who.Text = "未选中玩家";
        who.Location = new Point(16, 372);
        who.Size = new Size(560, 18);
        who.Font = new Font("Microsoft YaHei", 8.4f, FontStyle.Bold);
        who.ForeColor = Color.FromArgb(144, 220, 255);
        body.Controls.Add(who);

        var lR = new Label();
        lR.Text = "权限";
        lR.Location = new Point(16, 398);
        lR.Size = new Size(50, 22);
        lR.ForeColor = Color.FromArgb(154, 169, 188);
        body.Controls.Add(lR);

        var cRole = AcCombo(66, 396, 138);
        // This index order is the one that select and the save handler map roles to: 0 user, 1
        // vip, 2 super, 3 owner.
        cRole.Items.AddRange(new object[] { "普通玩家", "VIP", "管理员", "超级管理员" });
        cRole.SelectedIndex = 0;
        body.Controls.Add(cRole);

        /* 等级：下拉选「跟随经验」或某一等级（手动锁定） */
        var lLvl = new Label();
        lLvl.Text = "等级";
        lLvl.Location = new Point(232, 398);
        lLvl.Size = new Size(46, 22);
        lLvl.ForeColor = Color.FromArgb(154, 169, 188);
        body.Controls.Add(lLvl);

        // Reload fills this combo: index 0 means follow experience, and index k is the k-th level
        // entry sent by the server.
        var cLv = AcCombo(282, 396, 166);
        body.Controls.Add(cLv);
        // lvPick[0] holds the level that select, or the save handler after a reload, last preset
        // cLv from. Save compares the combo against it to decide whether a level change is sent.
        var lvPick = new int[] { 0 };

        var lCoins = new Label();
        lCoins.Text = "游戏币";
        lCoins.Location = new Point(464, 398);
        lCoins.Size = new Size(56, 22);
        lCoins.ForeColor = Color.FromArgb(154, 169, 188);
        body.Controls.Add(lCoins);

        var tCoins = AcInput(524, 396, 126, 24);
        body.Controls.Add(tCoins);

        var lKill = new Label();
        lKill.Text = "击杀";
        lKill.Location = new Point(662, 398);
        lKill.Size = new Size(38, 22);
        lKill.ForeColor = Color.FromArgb(154, 169, 188);
        body.Controls.Add(lKill);

        var tKill = AcInput(702, 396, 90, 24);
        body.Controls.Add(tKill);

        var lDeath = new Label();
        lDeath.Text = "死亡";
        lDeath.Location = new Point(16, 430);
        lDeath.Size = new Size(50, 22);
        lDeath.ForeColor = Color.FromArgb(154, 169, 188);
        body.Controls.Add(lDeath);

        var tDeath = AcInput(66, 428, 138, 24);
        body.Controls.Add(tDeath);

        var bSave = new Label();
        bSave.Text = "保存";
        bSave.TextAlign = ContentAlignment.MiddleCenter;
        bSave.Location = new Point(220, 428);
        bSave.Size = new Size(86, 24);
        bSave.BackColor = Color.FromArgb(124, 247, 198);
        bSave.ForeColor = Color.FromArgb(6, 33, 25);
        bSave.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        bSave.Cursor = Cursors.Hand;
        body.Controls.Add(bSave);

        var bDel = new Label();
        bDel.Text = "删除此玩家";
        bDel.TextAlign = ContentAlignment.MiddleCenter;
        bDel.Location = new Point(320, 428);
        bDel.Size = new Size(112, 24);
        bDel.BackColor = Color.FromArgb(255, 122, 122);
        bDel.ForeColor = Color.White;
        bDel.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        bDel.Cursor = Cursors.Hand;
        body.Controls.Add(bDel);

        /* 他的道具（分类 + 图片卡片 + 操作按钮） */
        var lIt = new Label();
        lIt.Text = "他的道具（点一张选中）";
        lIt.Location = new Point(16, 450);
        lIt.Size = new Size(280, 18);
        lIt.Font = new Font("Microsoft YaHei", 8.4f, FontStyle.Bold);
        lIt.ForeColor = Color.FromArgb(144, 220, 255);
        body.Controls.Add(lIt);

        /* 白底分类条 */
        var scIt = new CatScroll(16, 470, 790, 30);
        body.Controls.Add(scIt);

        /* 白底道具浏览框：内部滚动 */
        var itHost = new Panel();
        itHost.SetBounds(16, 502, 790, 58);
        itHost.BackColor = Color.FromArgb(205, 225, 238);
        body.Controls.Add(itHost);

        // With wrapping off, tiles run in a single row, so a long item list scrolls sideways
        // inside the 790 px frame.
        var itList = new FlowLayoutPanel();
        itList.SetBounds(1, 1, 788, 56);
        itList.AutoScroll = true;
        itList.WrapContents = false;
        itList.BackColor = Color.White;
        itHost.Controls.Add(itList);

        var bPrev = new LightButton(true); bPrev.SetBounds(16, 568, 100, 28);
        bPrev.Text = "< 更多"; bPrev.Font = new Font("Microsoft YaHei", 8.5f);
        bPrev.Cursor = Cursors.Hand;
        bPrev.LineTop = Color.FromArgb(170, 210, 240); bPrev.LineBottom = Color.FromArgb(232, 244, 252);
        body.Controls.Add(bPrev);
        var bDelItem = new LightButton(true); bDelItem.SetBounds(122, 568, 104, 28);
        bDelItem.Text = "删除所选"; bDelItem.Font = new Font("Microsoft YaHei", 8.5f);
        bDelItem.Cursor = Cursors.Hand;
        bDelItem.LineTop = Color.FromArgb(238, 150, 160); bDelItem.LineBottom = Color.FromArgb(255, 214, 220);
        body.Controls.Add(bDelItem);
        var bEditItem = new LightButton(true); bEditItem.SetBounds(232, 568, 120, 28);
        bEditItem.Text = "编辑道具"; bEditItem.Font = new Font("Microsoft YaHei", 8.5f);
        bEditItem.Cursor = Cursors.Hand;
        bEditItem.LineTop = Color.FromArgb(170, 210, 240); bEditItem.LineBottom = Color.FromArgb(232, 244, 252);
        body.Controls.Add(bEditItem);
        var bNext = new LightButton(true); bNext.SetBounds(358, 568, 96, 28);
        bNext.Text = "更多 >"; bNext.Font = new Font("Microsoft YaHei", 8.5f);
        bNext.Cursor = Cursors.Hand;
        bNext.LineTop = Color.FromArgb(170, 210, 240); bNext.LineBottom = Color.FromArgb(232, 244, 252);
        body.Controls.Add(bNext);

        var bGift = new LightButton();
        bGift.SetBounds(690, 568, 116, 28);
        bGift.Text = "送道具";
        bGift.Cursor = Cursors.Hand;
        body.Controls.Add(bGift);

        var bCode = new LightButton();
        bCode.SetBounds(568, 568, 116, 28);
        bCode.Text = "卡密管理";
        bCode.Cursor = Cursors.Hand;
        // The card-code dialog does not depend on the selected player and opens over this dialog.
        bCode.Click += delegate { CodeDlg(dlg); };
        body.Controls.Add(bCode);

        var m = new Label();
        m.Text = "";
        m.Location = new Point(16, 608);
        m.Size = new Size(560, 20);
        m.TextAlign = ContentAlignment.MiddleLeft;
        m.Font = new Font("Microsoft YaHei", 8.8f);
        m.ForeColor = Color.FromArgb(150, 170, 195);
        body.Controls.Add(m);

        var tipTip = new ToolTip();
        var rows = new List<Panel>();
        // Disposing a child removes it from its parent's Controls, so the loop always takes index
        // 0 and ends when none are left; the heading is reset to a zero count.
        Action clearItems = delegate
        {
            while (itList.Controls.Count > 0) itList.Controls[0].Dispose();
            lIt.Text = "他的道具（点一张选中）（0 / 0）";
        };
        // selId[0] of 0 means no player is selected, and every action handler below checks for it
        // before doing anything.
        var selId = new int[] { 0 };
        var selNick = new string[] { "" };
        var selGame = new string[] { "" };
        var selCode = new string[] { "" };   /* 他选中的那条道具 */
        var selDur = new string[] { "" };
        // Fetches one player's items with admin_get and replaces the tile strip and the item
        // selection. On failure the strip stays empty and the server's msg, or a fallback, is
        // shown. Entries without a code are skipped, so five entries with one missing code report
        // 4 items.
        Action<int, string, string> loadItems = delegate(int uid, string nk, string gm)
        {
            clearItems();
            selCode[0] = "";
            selDur[0] = "";
            m.ForeColor = Color.FromArgb(150, 170, 195);
            m.Text = "读取中…";
            string rr = Api("admin_get", "id=" + uid);
            Dictionary<string, object> oo = Obj(rr);
            if (Jsn.S(oo, "ok") != "true")
            {
                m.ForeColor = Color.FromArgb(255, 120, 120);
                m.Text = Jsn.S(oo, "msg").Length > 0 ? Jsn.S(oo, "msg") : "读取道具失败";
                return;
            }
            List<object> ai = Jsn.A(oo.ContainsKey("items") ? oo["items"] : null);
            int shownCnt = 0;
            if (ai != null)
            {
                foreach (object cc in ai)
                {
                    Dictionary<string, object> dd = Jsn.D(cc);
                    if (dd == null || Jsn.S(dd, "code").Length == 0) continue;
                    // The tile image prefers mg_img and falls back to icon when mg_img is empty.
                    string icon = Jsn.S(dd, "mg_img"); if (icon.Length == 0) icon = Jsn.S(dd, "icon");
                    ItemTile card = new ItemTile(Jsn.S(dd, "name"), icon, "", null);
                    card.Size = new Size(150, 48);
                    card.Tag = dd;
                    // Clicking a tile records its code and durable value; bDelItem sends the code,
                    // and sends dur only when the durable value is non-empty.
                    card.Click += delegate
                    {
                        selCode[0] = Jsn.S(dd, "code");
                        selDur[0] = Jsn.S(dd, "durable");
                        lIt.Text = "他的道具（选中：" + Jsn.S(dd, "name") + "）";
                    };
                    itList.Controls.Add(card);
                    shownCnt++;
                }
            }
            m.ForeColor = Color.FromArgb(140, 200, 240);
            m.Text = gm + " 道具共 " + shownCnt + " 件";
        };
        // A cache of the last successful admin_list result; render filters it in memory and never
        // calls the server itself.
        var allUsers = new List<Dictionary<string, object>>();
        var lvCfg = new List<object>();   /* 服务器定义的 等级 → 经验 对照表 */

        // Rebuilds the row cards for the users matching q. It always drops the current selection
        // and item strip, because the old rows and the handlers bound to them are disposed.
        Action<string> render = delegate(string q)
        {
            while (host.Controls.Count > 0) host.Controls[0].Dispose();
            rows.Clear();
            selId[0] = 0;
            selNick[0] = "";
            selGame[0] = "";
            who.Text = "未选中玩家";
            clearItems();

            // Matching is case-insensitive on nick and game_nick and by substring on the id, so
            // "7" shows ids 7, 17 and 70 alike; an empty query shows everyone.
            string kw = q.Trim().ToLower();
            var shown = new List<Dictionary<string, object>>();
            foreach (var u in allUsers)
            {
                string nk = Jsn.S(u, "nick").ToLower();
                string gm = Jsn.S(u, "game_nick").ToLower();
                string uid = Jsn.S(u, "id");
                if (kw.Length == 0 || nk.Contains(kw) || gm.Contains(kw) || uid == kw || uid.Contains(kw))
                {
                    shown.Add(u);
                }
            }
            // The counter shows the total cached users and how many passed the filter.
            cnt.Text = "共 " + allUsers.Count + " 人 · 显示 " + shown.Count + " 人";

            // Rows are 58 px tall and placed every 62 px starting at 2, so y / 62 equals the row
            // index. The third row sits at y=126, and 126/62 = 2 is even, so it gets the
            // (15,23,33) shade, the same parity select uses with its counter i.
            int y = 2;
            foreach (var u in shown)
            {
                int uid = Jsn.I(u, "id");
                string nk = Jsn.S(u, "nick");
                string gm = Jsn.S(u, "game_nick");
                if (gm.Length == 0) gm = nk;
                string rl = Jsn.S(u, "role");
                // Unknown role codes fall through to the plain-player name and grey colour, the
                // same mapping RefreshHead uses for the header chip.
                string rName = rl == "owner" ? "超级管理员" : (rl == "super" ? "管理员" : (rl == "vip" ? "VIP" : "普通玩家"));
                Color rCol = rl == "owner" ? Color.FromArgb(233, 162, 59) : (rl == "super" ? Color.FromArgb(255, 122, 122) : (rl == "vip" ? Color.FromArgb(85, 214, 255) : Color.FromArgb(154, 169, 188)));

                Panel row = new Panel();
                row.SetBounds(2, y, 794, 58);
                row.BackColor = ((y / 62) % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                var rowS = new object[] { row.BackColor, false };   /* [原底色, 是否选中] */
                row.Tag = rowS;
                var bar = new Panel();              /* 左侧青色选中条 */
                bar.SetBounds(0, 0, 4, 58);
                bar.BackColor = Color.FromArgb(96, 214, 255);
                bar.Visible = false;
                row.Controls.Add(bar);

                // The name text is kept without the check mark, so select can put "✓  " in front
                // of it exactly once.
                string nmBase = "#" + uid + "   " + gm;
                /* 选中时整行描一圈青色描边，让人一眼看出现在选中的是谁 */
                row.Paint += delegate(object s4, PaintEventArgs e4)
                {
                    object[] rs = row.Tag as object[];
                    if (rs == null || !(bool)rs[1]) return;
                    using (Pen edge = new Pen(Color.FromArgb(96, 214, 255), 2))
                    {
                        e4.Graphics.DrawRectangle(edge, 1, 1, row.Width - 3, row.Height - 3);
                    }
                };
                Label nm = new Label();
                nm.Text = "#" + uid + "   " + gm;
                nm.SetBounds(10, 5, 210, 18);
                nm.ForeColor = Color.FromArgb(232, 240, 249);
                nm.Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold);
                // Every label copies the row colour, because select later repaints rows and labels
                // together.
                nm.BackColor = row.BackColor;

                Label sub = new Label();
                sub.Text = "账号 " + nk + "  ·  " + rName;
                sub.SetBounds(10, 25, 210, 16);
                sub.ForeColor = rCol;
                sub.Font = new Font("Microsoft YaHei", 8.2f);
                sub.BackColor = row.BackColor;
                sub.Cursor = Cursors.Hand;
                TipHover(tipTip, sub, RoleTipText(rl), 4000);

                int lv = Jsn.I(u, "lv");
                string lvTitle = Jsn.S(u, "lv_title");
                Color lvCol = HexCol(Jsn.S(u, "lv_color"), Color.FromArgb(255, 210, 74));
                Label lvl = new Label();
                lvl.Text = "LV" + lv + " " + lvTitle;
                lvl.SetBounds(222, 5, 78, 18);
                lvl.ForeColor = lvCol;
                lvl.Font = new Font("Microsoft YaHei", 8.4f, FontStyle.Bold);
                lvl.BackColor = row.BackColor;
                lvl.Cursor = Cursors.Hand;
                TipHover(tipTip, lvl, LevelTipText(lv, lvTitle, lvCfg), 4000);
                // Each label's normal ForeColor is stored in its Tag, so select can restore it
                // after a previously selected row's name was turned white.
                nm.Tag = nm.ForeColor;
                sub.Tag = sub.ForeColor;
                lvl.Tag = lvl.ForeColor;

                Label coinLbl = new Label();
                coinLbl.Text = Jsn.S(u, "coins") + " 币";
                coinLbl.SetBounds(596, 5, 194, 16);
                coinLbl.TextAlign = ContentAlignment.TopRight;
                coinLbl.ForeColor = Color.FromArgb(124, 247, 198);
                coinLbl.Font = new Font("Microsoft YaHei", 8.4f);
                coinLbl.BackColor = row.BackColor;

                Label stat = new Label();
                stat.Text = "杀 " + Jsn.S(u, "kills") + " / 死 " + Jsn.S(u, "deaths") + " · 道具 " + Jsn.S(u, "items_cnt");
                stat.SetBounds(512, 25, 278, 16);
                stat.TextAlign = ContentAlignment.TopRight;
                stat.ForeColor = Color.FromArgb(154, 169, 188);
                stat.Font = new Font("Microsoft YaHei", 8.2f);
                stat.BackColor = row.BackColor;
                coinLbl.Tag = coinLbl.ForeColor;
                stat.Tag = stat.ForeColor;

                string cr = Jsn.S(u, "created");
                Label ctime = new Label();
                // Only the first ten characters of created are shown; shorter values show whole,
                // and an empty value shows as a dash.
                ctime.Text = "注册 " + (cr.Length >= 10 ? cr.Substring(0, 10) : (cr.Length > 0 ? cr : "—"));
                ctime.SetBounds(10, 40, 320, 16);
                ctime.ForeColor = Color.FromArgb(124, 143, 167);
                ctime.Font = new Font("Microsoft YaHei", 8.0f);
                ctime.BackColor = row.BackColor;

                // Runs when any part of a row is clicked. It copies this user's cached values into
                // the editor fields, highlights only this row, and loads the user's items from the
                // server. The values come from the cached dictionary u, not from a fresh fetch.
                EventHandler select = delegate
                {
                    selId[0] = uid;
                    selNick[0] = nk;
                    selGame[0] = gm;
                    string crSel = Jsn.S(u, "created");
                    who.Text = "已选中  ·  ID #" + uid + "   " + gm + "   （账号 " + nk + "）  注册 " + (crSel.Length >= 10 ? crSel.Substring(0, 10) : (crSel.Length > 0 ? crSel : "—"));
                    tCoins.Text = Jsn.S(u, "coins");
                    tKill.Text = Jsn.S(u, "kills");
                    tDeath.Text = Jsn.S(u, "deaths");
                    // This is the reverse of the role mapping at the save handler, so an unchanged
                    // role saves back the same code.
                    cRole.SelectedIndex = rl == "owner" ? 3 : (rl == "super" ? 2 : (rl == "vip" ? 1 : 0));
                    lvPick[0] = Jsn.I(u, "lv");
                    // Clamped so a level past the configured table still picks the last entry: lv
                    // 5 with three levels (four items) selects index 3. Before the first reload
                    // the combo is empty, and the -1 clears its selection.
                    cLv.SelectedIndex = Math.Min(cLv.Items.Count - 1, lvPick[0]);
                    /* 选中高亮：整行换青色底 + 左侧青条 + 加粗 */
                    int i = 0;
                    // The first pass restores the stripe colours by position and un-bolds any
                    // account sub-line left bold by an earlier selection, disposing the bold font
                    // it replaces.
                    foreach (Panel pp in rows)
                    {
                        pp.BackColor = (i % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                        foreach (Control cc in pp.Controls)
                        {
                            cc.BackColor = pp.BackColor;
                            if (cc is Label && ((Label)cc).Text.StartsWith("账号") && cc.Font.Bold)
                            {
                                Font bold = cc.Font;
                                cc.Font = new Font("Microsoft YaHei", 8.2f, FontStyle.Regular);
                                bold.Dispose();
                            }
                        }
                        i++;
                    }
                    // The second pass marks only this row selected in its Tag array, so its Paint
                    // handler draws the outline after Invalidate. The side bar is the row's only
                    // Panel child and is shown just here. Labels get their stored colours back,
                    // and Substring(3) removes the three-character "✓  " prefix.
                    foreach (Panel pp in rows)
                    {
                        object[] ss = pp.Tag as object[];
                        if (ss == null) continue;
                        bool on = ReferenceEquals(pp, row);
                        ss[1] = on;
                        pp.BackColor = on ? Color.FromArgb(13, 58, 78) : (Color)ss[0];
                        foreach (Control zz in pp.Controls)
                        {
                            if (zz is Panel) { zz.Visible = on; continue; }
                            zz.BackColor = pp.BackColor;
                            if (zz is Label && zz.Tag is Color) zz.ForeColor = (Color)zz.Tag;
                            if (zz is Label && zz.Text.StartsWith("✓  ")) zz.Text = zz.Text.Substring(3);
                        }
                        pp.Invalidate();
                    }
                    // This row's name gains the check mark and white text, and its sub-line
                    // becomes bold; the regular font is disposed once replaced.
                    nm.Text = "✓  " + nmBase;
                    nm.ForeColor = Color.White;
                    Font plain = sub.Font;
                    sub.Font = new Font("Microsoft YaHei", 8.2f, FontStyle.Bold);
                    plain.Dispose();
                    loadItems(uid, nk, gm);
                };
                // The child labels cover most of the row, so each is wired to select as well as
                // the row itself.
                row.Click += select;
                nm.Click += select;
                sub.Click += select;
                lvl.Click += select;
                coinLbl.Click += select;
                stat.Click += select;
                ctime.Click += select;

                row.Controls.Add(nm);
                row.Controls.Add(lvl);
                row.Controls.Add(sub);
                row.Controls.Add(coinLbl);
                row.Controls.Add(stat);
                row.Controls.Add(ctime);
                rows.Add(row);
                host.Controls.Add(row);
                y += 62;
            }
            // The wording depends on whether the cache is empty or only the filter matched
            // nothing.
            if (shown.Count == 0)
            {
                Label none = AcLabel(allUsers.Count == 0 ? "还没有玩家注册" : "没搜到这个玩家，换个 ID / 账号 / 昵称试试", 10, 8, 460, 20, 9f, false, Color.FromArgb(126, 146, 172));
                host.Controls.Add(none);
            }
        };

        // On failure the old user list, level combo and rows stay as they were, and only the
        // message changes. It returns whether the list loaded.
        Func<bool> reload = delegate
        {
            string raw = Api("admin_list", "");
            Dictionary<string, object> d = Obj(raw);
            if (Jsn.S(d, "ok") != "true")
            {
                m.ForeColor = Color.FromArgb(255, 120, 120);
                m.Text = Jsn.S(d, "msg").Length > 0 ? Jsn.S(d, "msg") : "读取用户失败";
                return false;
            }
            List<object> us = Jsn.A(d.ContainsKey("users") ? d["users"] : null);
            // lvCfg is replaced rather than cleared. Render's level tooltips read it as rows are
            // built, so the table is updated before render runs at the end.
            lvCfg = Jsn.A(d.ContainsKey("levels") ? d["levels"] : null) ?? new List<object>();
            /* 等级下拉框：第一项「跟随经验」，后面是服务器上定义的每一级 */
            cLv.Items.Clear();
            cLv.Items.Add("跟随经验（自动）");
            foreach (object lo in lvCfg)
            {
                Dictionary<string, object> lvd = Jsn.D(lo);
                if (lvd != null)
                {
                    cLv.Items.Add("LV" + Jsn.I(lvd, "lv") + "  " + Jsn.S(lvd, "title"));
                }
            }
            // After Items.Clear the selection is -1; the follow-experience item was just added, so
            // index 0 gets selected here.
            if (cLv.Items.Count > 0 && cLv.SelectedIndex < 0)
            {
                cLv.SelectedIndex = 0;
            }
            allUsers.Clear();
            if (us != null)
            {
                foreach (object u in us)
                {
                    Dictionary<string, object> eu = Jsn.D(u);
                    if (eu != null)
                    {
                        allUsers.Add(eu);
                    }
                }
            }
            // Rendering with the current search text keeps the filter across a reload, but it also
            // drops the selection.
            render(tQ.Text);
            return true;
        };

        // The search button reloads from the server and then filters. The message reuses the
        // counter text: from "共 12 人 · 显示 3 人", removing "共 12 人 · 显示 " leaves "3 人".
        bSr.Click += delegate
        {
            if (!reload()) return;
            m.ForeColor = Color.FromArgb(140, 200, 240);
            m.Text = "搜索「" + tQ.Text.Trim() + "」：显示 " + cnt.Text.Replace("共 " + allUsers.Count + " 人 · 显示 ", "");
        };
        bRef.Click += delegate
        {
            // Clearing the query before reload makes the render show every user.
            tQ.Text = "";
            if (!reload()) return;
            m.ForeColor = Color.FromArgb(124, 247, 198);
            m.Text = "已刷新全部玩家";
        };

        bSave.Click += delegate
        {
            // Role is always sent. Coins, kills and deaths are added only when their boxes are
            // non-empty, trimmed and URL-escaped, so a blank box is left out of the request.
            if (selId[0] <= 0) { m.ForeColor = Color.FromArgb(255, 199, 110); m.Text = "先在列表里点一个玩家"; return; }
            string role = cRole.SelectedIndex == 3 ? "owner" : (cRole.SelectedIndex == 2 ? "super" : (cRole.SelectedIndex == 1 ? "vip" : "user"));
            string pp = "id=" + selId[0] + "&role=" + role;
            if (tCoins.Text.Trim().Length > 0) pp += "&coins=" + Uri.EscapeDataString(tCoins.Text.Trim());
            if (tKill.Text.Trim().Length > 0) pp += "&kills=" + Uri.EscapeDataString(tKill.Text.Trim());
            if (tDeath.Text.Trim().Length > 0) pp += "&deaths=" + Uri.EscapeDataString(tDeath.Text.Trim());
            string raw = Api("admin_set", pp);
            Dictionary<string, object> d = Obj(raw);
            bool ok = Jsn.S(d, "ok") == "true";
            string msgT = Jsn.S(d, "msg");
            if (msgT.Length == 0) msgT = ok ? "已保存" : "保存失败";

            /* 等级单独提交一条：selected==0 跟随经验，>0 手动锁到那一级 */
            // Sent only when the combo was changed from what it showed for this player (lvPick), so a
            // save that leaves it alone neither locks a levelling player nor unlocks a locked one.
            bool lvOk = true;
            if (ok && cLv.SelectedIndex >= 0 && cLv.SelectedIndex != Math.Min(cLv.Items.Count - 1, lvPick[0]))
            {
                // The combo index is sent as the level: 0 returns to following experience, and k
                // locks the player to the k-th entry of the table.
                string lraw = Api("admin_lvset", "id=" + selId[0] + "&lv=" + cLv.SelectedIndex);
                Dictionary<string, object> ld = Obj(lraw);
                if (Jsn.S(ld, "ok") == "true") msgT += " · " + Jsn.S(ld, "msg");
                else { lvOk = false; msgT += " · " + (Jsn.S(ld, "msg").Length > 0 ? Jsn.S(ld, "msg") : "等级保存失败"); }
            }

            if (ok)
            {
                // reload runs render, which zeroes the selection and clears the items, so id, nick
                // and game name are copied out first and restored afterwards. The who line written
                // here has no registration date, unlike the one select writes.
                int keep = selId[0];
                string keepNick = selNick[0];
                string keepGame = selGame[0];
                reload();
                selId[0] = keep;
                selNick[0] = keepNick;
                selGame[0] = keepGame;
                // The level combo is preset again from the reloaded row, as select does.
                Dictionary<string, object> su = allUsers.Find(x => Jsn.I(x, "id") == keep);
                lvPick[0] = su != null ? Jsn.I(su, "lv") : 0;
                cLv.SelectedIndex = Math.Min(cLv.Items.Count - 1, lvPick[0]);
                loadItems(keep, keepNick, keepGame);
                who.Text = "已选中  ·  ID #" + keep + "   " + keepGame + "   （账号 " + keepNick + "）";
            }
            // Set after loadItems, whose item count would otherwise replace it.
            m.ForeColor = ok && lvOk ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
            m.Text = msgT;
        };

        bDel.Click += delegate
        {
            if (selId[0] <= 0) { m.ForeColor = Color.FromArgb(255, 199, 110); m.Text = "先在列表里点一个玩家"; return; }
            // Button2 makes Cancel the default, so pressing Enter on the warning does not delete.
            DialogResult yes = MessageBox.Show(dlg, "确定删除此玩家？将删除：\n" +
                "账号「" + selNick[0] + "」\n昵称「" + selGame[0] + "」（ID #" + selId[0] + "）\n" +
                "连同他的游戏币、经验、击杀、道具。\n\n此操作不可撤销。",
                "删除玩家", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (yes != DialogResult.OK) return;

            string raw = Api("admin_set", "id=" + selId[0] + "&delete=1");
            Dictionary<string, object> d = Obj(raw);
            bool ok = Jsn.S(d, "ok") == "true";
            m.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
            m.Text = Jsn.S(d, "msg").Length > 0 ? Jsn.S(d, "msg") : (ok ? "已删除" : "删除失败");
            if (ok)
            {
                // The editor is emptied before reload so no field still shows the deleted player.
                selId[0] = 0;
                selNick[0] = "";
                selGame[0] = "";
                who.Text = "未选中玩家";
                tCoins.Text = "";
                tKill.Text = "";
                tDeath.Text = "";
                cRole.SelectedIndex = 0;
                cLv.SelectedIndex = 0;
                lvPick[0] = 0;
                clearItems();
                reload();
            }
        };

        bDelItem.Click += delegate
        {
            if (selId[0] <= 0) { m.ForeColor = Color.FromArgb(255, 199, 110); m.Text = "先在列表里点一个玩家"; return; }
            if (selCode[0].Length == 0) { m.ForeColor = Color.FromArgb(255, 199, 110); m.Text = "先在「他的道具」里点一条要删的道具"; return; }
            // cnt=all asks for the whole stack of that code to be removed; after a success
            // loadItems clears the item selection along with the strip.
            string pp = "id=" + selId[0] + "&delitem=" + Uri.EscapeDataString(selCode[0]) + "&cnt=all";
            if (selDur[0].Length > 0) pp += "&dur=" + Uri.EscapeDataString(selDur[0]);
            string raw = Api("admin_set", pp);
            Dictionary<string, object> d = Obj(raw);
            bool ok = Jsn.S(d, "ok") == "true";
            string msgT = Jsn.S(d, "msg");
            if (msgT.Length == 0) msgT = ok ? "道具已删除" : "删除失败";
            m.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
            m.Text = msgT;
            if (ok)
            {
                loadItems(selId[0], selNick[0], selGame[0]);
            }
        };

        bGift.Click += delegate
        {
            if (selId[0] <= 0) { m.ForeColor = Color.FromArgb(255, 199, 110); m.Text = "先在列表里点一个玩家"; return; }
            // A null or empty result ends the handler with no message. Otherwise the first two
            // characters are a status prefix, with "1|" counting as success, and Substring(2)
            // keeps the message after it.
            string got = GiftItem(owner, selId[0], selNick[0]);
            if (got == null || got.Length == 0) return;
            bool ok = got.StartsWith("1|");
            string note = got.Substring(2);
            m.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
            m.Text = note;
            if (ok)
            {
                loadItems(selId[0], selNick[0], selGame[0]);
            }
        };

        dlg.Shown += delegate
        {
            // The item strip's scroll is reset and the first server fetch runs only once the
            // dialog is on screen, so building it makes no server call.
            itList.PerformLayout(); itList.AutoScrollPosition = new Point(0, 0);
            reload();
        };
        // The caller shows the form and disposes it, as the identity chip in RefreshHead does.
        return dlg;
    }
}
