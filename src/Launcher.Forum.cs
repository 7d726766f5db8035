/*
 * Builds the forum browser dialog and the new-post dialog on top of the shared Api, Obj and Jsn
 * helpers. ForumDlg keeps the current board code, filter and search keyword in locals captured by
 * one load delegate. Every board card and button changes those locals and calls load, which
 * queries "forum_list" and rebuilds the board rail, title, rules, featured panel and ordinary
 * list. The same delegate is handed to FrmThreadRow, ForumModDlg and ForumComposeDlg so they can
 * refresh the view after a change; ForumComposeDlg posts through "forum_new" and calls it on
 * success.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal partial class Launcher
{
    private static void ForumDlg(Form parent)
    {
        // The height is the working area minus 80, capped at 780 and floored at 640, and stays 780
        // if the screen lookup throws; for example a 760 area gives 680, and a 600 area gives 520,
        // which is raised to 640.
        int fh = 780; try { fh = Math.Min(780, Screen.FromControl(parent).WorkingArea.Height - 80); } catch { } if (fh < 640) fh = 640;
        var f = AcForm("玩家论坛", 900, fh); MakeDraggable(f);
        // filter only ever takes "all", "digest" or "mine" in this method, and board starts at
        // "kz".
        string board = "kz", filter = "all", kw = "";
        // Both horizontal scroll flags are turned off so the rail scrolls only vertically, and the
        // list below is set up the same way.
        var rail = new Panel { Location = new Point(16, 96), Size = new Size(210, 620), BackColor = Color.FromArgb(11, 17, 25), AutoScroll = true }; rail.HorizontalScroll.Enabled = false; rail.HorizontalScroll.Visible = false;
        var rulesBg = new Panel { Location = new Point(242, 128), Size = new Size(640, 100), BackColor = Color.FromArgb(14, 20, 29) };
        var bTitle = AcLabel("", 242, 94, 640, 28, 13f, true, Color.FromArgb(224, 238, 250));
        var bRules = AcLabel("", 252, 134, 620, 88, 8.4f, false, Color.FromArgb(158, 176, 196));
        var dgHead = AcLabel("精品贴 · 置顶与加精（3 个位置）", 242, 236, 640, 20, 9f, true, Color.FromArgb(255, 208, 110));
        var dgPanel = new Panel { Location = new Point(242, 258), Size = new Size(640, 218), BackColor = Color.FromArgb(9, 14, 21) };
        var listHead = AcLabel("普通贴 · 最新回复", 242, 482, 640, 20, 9f, true, Color.FromArgb(139, 168, 196));
        var list = new Panel { Location = new Point(242, 504), Size = new Size(640, 214), BackColor = Color.FromArgb(9, 14, 21), AutoScroll = true }; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        var tip = AcLabel("", 212, 716, 560, 20, 8.2f, false, Color.FromArgb(120, 140, 162));
        var tQ = AcInput(16, 58, 250, 30); tQ.ForeColor = Color.FromArgb(226, 235, 246);
        // load is declared as null first so that its own body can use it, both in the board card
        // handlers and as the refresh callback given to FrmThreadRow.
        Action load = null;
        load = delegate
        {
            // board and kw are URL-escaped, but filter is not, since it only ever holds the fixed
            // words set in this method.
            string o = Api("forum_list", "board=" + Uri.EscapeDataString(board) + "&filter=" + filter + "&q=" + Uri.EscapeDataString(kw));
            // On a null reply or one where ok is not "true", only the tip text changes, and the
            // previous rail and lists stay on screen.
            var x = Obj(o); if (x == null || Jsn.S(x, "ok") != "true") { tip.Text = Jsn.S(x, "msg"); return; }
            var bs = Jsn.A(x["boards"]); var ps = Jsn.A(x["threads"]); string role = Jsn.S(x, "me_role");
            while (rail.Controls.Count > 0) rail.Controls[0].Dispose(); int ry = 4;
            // Each board becomes a 52-pixel card at a 58-pixel step. The card for the current code
            // is highlighted and marked with an arrow.
            if (bs != null) foreach (var it in bs) { var bb = Jsn.D(it); if (bb == null) continue; bool cur = Jsn.S(bb, "code") == board;
                var cardb = new Panel(); cardb.SetBounds(4, ry, 186, 52); cardb.BackColor = cur ? Color.FromArgb(24, 60, 78) : Color.FromArgb(15, 22, 31); cardb.Cursor = Cursors.Hand;
                var lab1 = AcLabel((cur ? "▸ " : "") + Jsn.S(bb, "name"), 10, 6, 168, 22, 9.2f, true, cur ? Color.FromArgb(124, 247, 198) : Color.FromArgb(210, 226, 242));
                var lab2 = AcLabel(Jsn.I(bb, "cnt") + " 个帖子", 10, 28, 168, 16, 7.4f, false, Color.FromArgb(120, 140, 162));
                lab1.BackColor = cardb.BackColor; lab2.BackColor = cardb.BackColor;
                string code = Jsn.S(bb, "code");
                // code is copied per iteration so each card's handler switches to its own board.
                // Switching resets the filter to "all" but keeps the search keyword.
                EventHandler go = delegate { board = code; filter = "all"; load(); };
                cardb.Click += go; lab1.Click += go; lab2.Click += go;
                cardb.Controls.Add(lab1); cardb.Controls.Add(lab2); rail.Controls.Add(cardb); ry += 58; }
            // This sets the scroll height from the last card; for example five boards end at ry =
            // 4 + 5×58 = 294, so the minimum height is 300.
            rail.AutoScrollMinSize = new Size(0, ry + 6);
            // This is a second pass over the boards for the current board's name and rules, and
            // the last match wins. If no code matches, the title falls back to an empty name and
            // the rules fall back to the default text.
            string bName = "", bRuleT = ""; if (bs != null) foreach (var it in bs) { var bb = Jsn.D(it); if (bb != null && Jsn.S(bb, "code") == board) { bName = Jsn.S(bb, "name"); bRuleT = Jsn.S(bb, "rules"); } }
            bTitle.Text = bName + (filter == "digest" ? " · 精品" : (filter == "mine" ? " · 我的帖子" : ""));
            bRules.Text = bRuleT == "" ? "这个分区还没写规则，暂按服务器总规处理。" : bRuleT;
            while (dgPanel.Controls.Count > 0) dgPanel.Controls[0].Dispose(); while (list.Controls.Count > 0) list.Controls[0].Dispose();
            // dy and uy are the next row offsets in the two panels, and dn and un count the rows
            // placed in each.
            int dy = 0, uy = 0, dn = 0, un = 0;
            // A thread counts as featured when either pinned or digest is "1".
            if (ps != null) foreach (var p in ps) { var pt = Jsn.D(p); if (pt == null) continue; bool ins = Jsn.S(pt, "pinned") == "1" || Jsn.S(pt, "digest") == "1";
                // At most three featured rows are placed, 68 high at a 72 step, so they end at 212
                // inside the 218-pixel panel. Featured threads beyond three appear in neither
                // panel.
                if (ins && dn < 3) { var row = FrmThreadRow(f, pt, 620, true, load); row.SetBounds(2, dy, 620, 68); dgPanel.Controls.Add(row); dy += 72; dn++; }
                else if (!ins) { var row = FrmThreadRow(f, pt, 620, false, load); row.SetBounds(2, uy, 620, 62); list.Controls.Add(row); uy += 66; un++; } }
            // Placeholders are added only when a panel got no rows.
            if (dn == 0) { var empty1 = AcLabel("还没有精品贴，服主可以把好帖置顶或加精到这里", 14, 90, 560, 24, 9f, false, Color.FromArgb(126, 146, 172)); dgPanel.Controls.Add(empty1); }
            if (un == 0) { var empty2 = AcLabel("这个分区还没有帖子，点左下角「发新帖」来第一贴", 14, 70, 560, 24, 9.2f, false, Color.FromArgb(126, 146, 172)); list.Controls.Add(empty2); }
            // The count shows only ordinary threads (un). The role hint is chosen from me_role as
            // "owner", "super" or nothing.
            tip.Text = "当前分区 " + un + " 帖 · " + (role == "owner" ? "你是服主，点帖子右上「管理」可置顶/加精/锁帖/删帖" : (role == "super" ? "你是管理员，可置顶/加精/锁帖" : ""));
        };
        // A search takes the trimmed input and resets the filter to "all".
        var bSearch = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, BgDark); bSearch.Text = "搜索"; bSearch.SetBounds(272, 58, 64, 30); bSearch.Click += delegate { kw = tQ.Text.Trim(); filter = "all"; load(); };
        // Both filter buttons toggle between their own filter and "all", so clicking one while the
        // other is active switches straight over.
        var bMine = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, BgDark); bMine.Text = "我的帖子"; bMine.SetBounds(342, 58, 96, 30); bMine.Click += delegate { filter = filter == "mine" ? "all" : "mine"; load(); };
        var bDig = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, BgDark); bDig.Text = "只看精品"; bDig.SetBounds(444, 58, 96, 30); bDig.Click += delegate { filter = filter == "digest" ? "all" : "digest"; load(); };
        var bAdm = new Pill(Color.FromArgb(48, 36, 18), Color.FromArgb(70, 52, 22), true, BgDark); bAdm.Text = "举报 · 禁言"; bAdm.SetBounds(546, 58, 110, 30);
        bAdm.Click += delegate { ForumModDlg(f, load); };
        // The compose dialog opens on the board currently shown.
        var bOpen = new Pill(Accent2, Accent, false, BgDark); bOpen.Text = "＋ 发新帖"; bOpen.SetBounds(16, 706, 180, 44); bOpen.Click += delegate { ForumComposeDlg(f, board, load); };
        var bRef = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); bRef.Text = "刷新"; bRef.SetBounds(804, 706, 84, 44);
        // Refresh clears the keyword and filter but keeps the selected board.
        bRef.Click += delegate { kw = ""; filter = "all"; load(); };
        // Only heights other than 780 re-lay the panels. At fh=700: rail is 540 high, dgPanel 138,
        // listHead sits at y 402, and the list is at y 424 with height 214-40=174.
        if (fh != 780) { rail.SetBounds(16, 96, 210, Math.Max(360, fh - 160)); dgPanel.SetBounds(242, 258, 640, Math.Max(120, fh - 562)); listHead.SetBounds(242, Math.Max(400, fh - 298), 640, 20); list.SetBounds(242, Math.Max(420, fh - 276), 640, Math.Max(140, 214 - (780 - fh) / 2)); }
        // The tip and the bottom buttons are always placed from fh, so they follow the clamped
        // height.
        tip.SetBounds(212, fh - 64, 560, 20); bOpen.SetBounds(16, fh - 78, 180, 46); bRef.SetBounds(802, fh - 78, 82, 46);
        // rulesBg is added after bTitle and bRules; earlier-added controls sit in front, so the
        // labels draw over the background panel.
        f.Controls.Add(rail); f.Controls.Add(bTitle); f.Controls.Add(bRules); f.Controls.Add(rulesBg); f.Controls.Add(dgHead); f.Controls.Add(dgPanel); f.Controls.Add(listHead); f.Controls.Add(list); f.Controls.Add(tip); f.Controls.Add(tQ); f.Controls.Add(bSearch); f.Controls.Add(bMine); f.Controls.Add(bDig); f.Controls.Add(bAdm); f.Controls.Add(bOpen); f.Controls.Add(bRef);
        // The admin button's visibility comes from the "me" role when the form is shown, and any
        // failure there is swallowed.
        f.Shown += delegate { try { var o = Obj(Api("me", "")); bAdm.Visible = Jsn.S(o, "role") == "owner" || Jsn.S(o, "role") == "super"; } catch { } };
        // The first load runs before ShowDialog, so data is already in place when the form
        // appears.
        load();
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    /// <summary>
    /// Shows the new-post form; after runs only when the post succeeds.
    /// </summary>
    private static void ForumComposeDlg(Form parent, string board, Action after)
    {
        var f = AcForm("发新帖", 700, 640); MakeDraggable(f);
        var labC = AcLabel("分区", 16, 56, 80, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(16, 24, 34), ForeColor = Color.FromArgb(226, 235, 246), Font = new Font("Microsoft YaHei", 9.5f), Location = new Point(16, 76), Size = new Size(300, 26) };
        // The board list is fetched again here only to fill the combo. selIdx ends at the item
        // whose code matches board, and defaults to the first item.
        var o0 = Obj(Api("forum_list", "board=" + Uri.EscapeDataString(board))); var bs = Jsn.A(o0 != null && o0.ContainsKey("boards") ? o0["boards"] : null);
        int selIdx = 0;
        if (bs != null) foreach (var it in bs) { var bb = Jsn.D(it); if (bb == null) continue; cb.Items.Add(Jsn.S(bb, "name")); if (Jsn.S(bb, "code") == board) selIdx = cb.Items.Count - 1; }
        if (cb.Items.Count > 0) cb.SelectedIndex = selIdx;
        var labR = AcLabel("", 340, 76, 340, 90, 8f, false, Color.FromArgb(200, 170, 120)); labR.Text = "发帖前先看分区规则：涉外挂、卡 BUG 教程、私服广告、账号买卖、人身攻击的内容会被删帖，严重直接禁言。";
        var labT = AcLabel("标题（4~40 字）", 16, 116, 300, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var tT = AcInput(16, 136, 664, 32);
        var labB = AcLabel("正文（4~4000 字，可分段）", 16, 180, 300, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var tB = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(16, 24, 34), ForeColor = Color.FromArgb(226, 235, 246), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei", 9.5f), Location = new Point(16, 200), Size = new Size(664, 330) };
        var labM = AcLabel("", 16, 540, 664, 40, 8.8f, false, Color.FromArgb(255, 120, 120));
        var bOk = new Pill(Accent2, Accent, false, BgDark); bOk.Text = "发布"; bOk.SetBounds(16, 580, 300, 44);
        var bNo = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); bNo.Text = "取消"; bNo.SetBounds(340, 580, 340, 44);
        bOk.Click += delegate {
            // On publish, the board list is fetched again and SelectedIndex is mapped by position
            // into that fresh list. The passed-in board is used when nothing is selected or the
            // index is out of range.
            var o = Obj(Api("forum_list", "board=" + Uri.EscapeDataString(board))); var bs2 = Jsn.A(o != null && o.ContainsKey("boards") ? o["boards"] : null); string bb = board; if (bs2 != null && cb.SelectedIndex >= 0 && cb.SelectedIndex < bs2.Count) bb = Jsn.S(Jsn.D(bs2[cb.SelectedIndex]), "code");
            // The title and body are trimmed and escaped. The length limits shown in the labels
            // are not checked here; any rejection message from the server goes to labM.
            string body = "board=" + Uri.EscapeDataString(bb) + "&title=" + Uri.EscapeDataString(tT.Text.Trim()) + "&body=" + Uri.EscapeDataString(tB.Text.Trim());
            // On success a toast appears on the parent, the form closes, and then the callback
            // refreshes the caller.
            var rp = Obj(Api("forum_new", body)); if (Jsn.S(rp, "ok") == "true") { Toast(parent, "发帖成功", true); f.Close(); if (after != null) after(); }
            else labM.Text = Jsn.S(rp, "msg");
        };
        bNo.Click += delegate { f.Close(); };
        f.Controls.Add(labC); f.Controls.Add(cb); f.Controls.Add(tT); f.Controls.Add(labR); f.Controls.Add(labT); f.Controls.Add(labB); f.Controls.Add(tB); f.Controls.Add(labM); f.Controls.Add(bOk); f.Controls.Add(bNo);
        // Exceptions from ShowDialog are swallowed, and the form is disposed in the finally block.
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }
}
