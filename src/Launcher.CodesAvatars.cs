/*
 * Builds the admin dialogs and the avatar drawing on top of shared helpers. CodeDlg lists codes
 * fetched with Api("admin_codes"). Its generate and delete buttons post to the server and then
 * rerun the same reload closure, so the list always reflects the server. OpenAdminPanel lays out
 * the player editor, whose item list is driven by closures that share curItems, the filter boxes
 * fKind and fDur, and the selection arrays; drawFilters and drawItems are redrawn together after
 * each filter click. Avatars are painted either from a downloaded image clipped to a circle or as
 * a gradient disc with an initial, and region data is loaded once on a background thread from a
 * local cache file or the server.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;

partial class Launcher {
    // ---------------- 卡密生成（管理员） ----------------
    static void CodeDlg(Form parent) {
        // Builds the code list dialog, which runs modally until it is closed and is disposed
        // afterwards, so none of its controls outlive the call.
        Form f = AcForm("卡密管理  ·  批量生成", 720, 640);
        MakeDraggable(f);
        Label l1 = AcLabel("数量 1-100", 22, 54, 120, 18, 8.6f, false, Color.FromArgb(126, 146, 172));
        TextBox tCnt = AcInput(22, 74, 120, 30); tCnt.Text = "10";
        Label l2 = AcLabel("每张币数", 156, 54, 120, 18, 8.6f, false, Color.FromArgb(126, 146, 172));
        TextBox tCo = AcInput(156, 74, 120, 30); tCo.Text = "1000";
        Pill bGen = new Pill(Accent2, Accent,
                             false, BgDark); bGen.Text = "生成卡密"; bGen.SetBounds(290, 74, 140, 30);
        Pill bRef = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); bRef.Text = "刷新"; bRef.SetBounds(442, 74, 80, 30);
        Label msg = AcLabel("", 22, 112, 676, 20, 8.8f, false, Color.FromArgb(124, 247, 198));
        Panel host = new Panel(); host.SetBounds(22, 140, 676, 470); host.BackColor = Color.FromArgb(9, 14, 21); host.AutoScroll = true;

        // reload is assigned null first so that the delete handlers created inside it can call
        // reload; a lambda cannot reference itself in its own initializer.
        Action reload = null;
        reload = delegate () {
            while (host.Controls.Count > 0) host.Controls[0].Dispose();
            string resp = Api("admin_codes", "");
            var dd = Obj(resp);
            // Any reply whose ok field is not the string "true" stops here. The old rows are
            // already removed, and the server message or a fallback text is shown.
            if (Jsn.S(dd, "ok") != "true") {
                msg.ForeColor = Color.FromArgb(255, 120, 120); msg.Text = Jsn.S(dd, "msg").Length > 0 ? Jsn.S(dd, "msg") : "读取卡密失败"; return;
            }
            var arr = Jsn.A(dd.ContainsKey("codes") ? dd["codes"] : null);
            int free = Jsn.I(dd, "free");
            int rows = arr == null ? 0 : arr.Count;
            // The totals are shown even when codes is missing, in which case the row count reads 0
            // while free still comes from the server.
            msg.ForeColor = Color.FromArgb(140, 200, 240); msg.Text = "共 " + rows + " 张 · 未使用 " + free + " 张";
            if (arr == null) return;
            int y = 0;
            foreach (object o in arr) {
                Dictionary<string, object> c = Jsn.D(o); if (c == null) continue;
                int used = Jsn.I(c, "used"); int cid = Jsn.I(c, "id");
                // used is read as a state code: 2 is deleted, 1 is redeemed, and any other value
                // counts as unused. The same test picks the text colour.
                string status = used == 2 ? "已删除" : (used == 1 ? "已使用" : "未使用");
                Color bg = used == 2 ? Color.FromArgb(255, 159, 159) : (used == 1 ? Color.FromArgb(143, 163, 184) : Color.FromArgb(124, 247, 198));
                Panel rw = new Panel(); rw.SetBounds(0, y, 652, 34);
                // Rows step by 38 pixels but are 34 high, leaving a 4 pixel gap. y / 38 is the row
                // index, so rows 0 and 2 get the first shade and row 1 the second.
                rw.BackColor = ((y / 38) % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                Label t = new Label();
                t.Text = Jsn.S(c, "code") + "   ｜   " + Jsn.S(c, "coins") + " 币   ｜   " + status + (used == 1 ? " · " + Jsn.S(c, "used_nick") : "") + "   ｜   " + Jsn.S(c, "created");
                // Only unused codes get a delete button at x 600, so their label stops at 470
                // pixels; other rows widen it to 600 because nothing sits beside the text.
                t.SetBounds(10, 9, used == 0 ? 470 : 600, 16);
                t.ForeColor = bg;
                t.Font = new Font("Microsoft YaHei", 8.4f);
                t.BackColor = rw.BackColor;
                rw.Controls.Add(t);
                if (used == 0) {
                    Pill del = new Pill(Color.FromArgb(214, 56, 72),
                                        Color.FromArgb(245, 88, 104), false, rw.BackColor); del.Text = "删除"; del.SetBounds(600, 5, 48, 24); del.ForeColor = Color.White;
                    // cid is declared inside the loop body, so each handler deletes its own row's
                    // id rather than the last one read.
                    del.Click += delegate (object sd, EventArgs ex) {
                        if (!ConfirmDlg(f, "删除卡密", "确定删除这张卡密？删除后不可再兑换。", "删除")) return;
                        string dr = Api("admin_codedel", "id=" + cid);
                        var dd2 = Obj(dr);
                        msg.ForeColor = Jsn.S(dd2, "ok") == "true" ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                        msg.Text = Jsn.S(dd2, "msg");
                        // reload refetches the whole list and writes its own text to msg, so the
                        // delete result shown just before is replaced by the totals or by reload's
                        // error.
                        reload();
                    };
                    rw.Controls.Add(del);
                }
                host.Controls.Add(rw);
                y += 38;
            }
        };

        bGen.Click += delegate (object sd, EventArgs ex) {
            // A failed parse leaves 0, which the range checks below reject. Text such as "abc" in
            // the count box therefore shows the 1-100 hint instead of calling the server.
            int cnt = 0; int.TryParse(tCnt.Text.Trim(), out cnt);
            int each = 0; int.TryParse(tCo.Text.Trim(), out each);
            if (cnt < 1 || cnt > 100) { msg.ForeColor = Color.FromArgb(255, 199, 110); msg.Text = "数量请填 1-100"; return; }
            if (each < 1) { msg.ForeColor = Color.FromArgb(255, 199, 110); msg.Text = "每张币数请填 ≥1"; return; }
            // Both values are validated integers, so they go into the query string without
            // escaping; for example, 10 and 1000 give count=10&coins=1000.
            string r = Api("admin_codegen", "count=" + cnt + "&coins=" + each);
            var d2 = Obj(r);
            if (Jsn.S(d2, "ok") == "true") {
                msg.ForeColor = Color.FromArgb(124, 247, 198); msg.Text = Jsn.S(d2, "msg"); reload();
            } else {
                msg.ForeColor = Color.FromArgb(255, 120, 120); msg.Text = Jsn.S(d2, "msg");
            }
        };
        bRef.Click += delegate (object sd, EventArgs ex) { reload(); };

        f.Controls.Add(l1); f.Controls.Add(tCnt); f.Controls.Add(l2); f.Controls.Add(tCo);
        f.Controls.Add(bGen); f.Controls.Add(bRef); f.Controls.Add(msg); f.Controls.Add(host);
        // The list is filled once before the dialog opens, so the first Api call runs on the
        // calling thread before anything is shown.
        reload();
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // ---------------- 用户管理（管理员） ----------------
    static void OpenAdminPanel(Form parent) {
        // Builds the player editor dialog on an 862 by 860 form with pixel-placed controls. The
        // closures below share their state through one-element arrays and lists declared in this
        // method.
        Form f = AcForm("用户管理  ·  玩家列表", 862, 860);
        Pill bCode = new Pill(Color.FromArgb(18, 82, 62), Color.FromArgb(40, 148, 112),
                              false, BgDark);
        bCode.Text = "卡密管理"; bCode.UseTextCol = true; bCode.TextCol = Color.White; bCode.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        // Opens the code dialog with this form as its owner, so closing it returns to the player
        // editor.
        bCode.SetBounds(718, 54, 122, 34); bCode.Click += delegate (object sd2, EventArgs ex) { CodeDlg(f); };
        Pill bRef = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        bRef.Text = "刷新"; bRef.SetBounds(632, 54, 78, 34);
        Pill bSr = new Pill(Accent2, Accent, false, BgDark);
        bSr.Text = "搜索"; bSr.SetBounds(540, 54, 84, 34);
        TextBox tQ = AcInput(22, 54, 508, 32);
        Label info = AcLabel("输入玩家 ID（如 5）或账号 / 游戏昵称的一部分，点「搜索」；点一行即可选中该玩家。", 22, 92, 600, 18, 8.3f, false, Color.FromArgb(126, 146, 172));
        Label lc = AcLabel("", 634, 92, 206, 18, 8.3f, false, Color.FromArgb(124, 143, 167)); lc.TextAlign = ContentAlignment.TopRight;
        Panel host = new Panel(); host.SetBounds(22, 112, 818, 270); host.BackColor = Color.FromArgb(9, 14, 21); host.AutoScroll = true;
        Label who = AcLabel("未选中玩家", 22, 392, 818, 20, 8.8f, true, Color.FromArgb(206, 224, 244));
        Label li = AcLabel("他的道具（点一条道具即选中，按「删除选中道具」可删）", 22, 414, 818, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        Panel kindRow = new Panel(); kindRow.SetBounds(22, 432, 818, 20); kindRow.BackColor = Color.FromArgb(9, 14, 21);
        Panel durRow = new Panel(); durRow.SetBounds(22, 456, 818, 22); durRow.BackColor = Color.FromArgb(9, 14, 21);
        Panel itemsHost = new Panel(); itemsHost.SetBounds(22, 484, 818, 124); itemsHost.BackColor = Color.FromArgb(9, 14, 21); itemsHost.AutoScroll = true;
        Label lRole = AcLabel("身份", 22, 620, 190, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        Label lCoins = AcLabel("游戏币", 234, 620, 190, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        Label lKill = AcLabel("击杀", 446, 620, 170, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        Label lDeath = AcLabel("死亡", 638, 620, 170, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        ComboBox cRole = new ComboBox(); cRole.SetBounds(22, 638, 190, 28);
        cRole.DropDownStyle = ComboBoxStyle.DropDownList; cRole.FlatStyle = FlatStyle.Flat;
        cRole.BackColor = Color.FromArgb(16, 24, 34); cRole.ForeColor = Color.FromArgb(206, 224, 244);
        cRole.Font = new Font("Microsoft YaHei", 9f); cRole.Items.AddRange(new object[] { "普通玩家", "VIP", "管理员", "超级管理员" }); cRole.SelectedIndex = 0;
        Label lLv = AcLabel("账号等级（发经验改不了时可直接定级）", 22, 674, 340, 16, 8.2f, false, Color.FromArgb(124, 143, 167));
        ComboBox cLv = new ComboBox(); cLv.SetBounds(22, 692, 300, 28);
        cLv.DropDownStyle = ComboBoxStyle.DropDownList; cLv.FlatStyle = FlatStyle.Flat;
        cLv.BackColor = Color.FromArgb(16, 24, 34); cLv.ForeColor = Color.FromArgb(206, 224, 244);
        cLv.Font = new Font("Microsoft YaHei", 9f);
        int[] lvPick = { -1 };
        Label lvTip = AcLabel("LV 决定登录器称号与等级奖励；悬停玩家行的 LV 可看该级奖励", 336, 696, 504, 20, 7.8f, false, Color.FromArgb(126, 146, 172));
        TextBox tCoins = AcInput(234, 638, 190, 28);
        TextBox tKill = AcInput(446, 638, 170, 28);
        TextBox tDeath = AcInput(638, 638, 170, 28);
        ToolTip tipTip = new ToolTip { AutoPopDelay = 2400, InitialDelay = 220, ReshowDelay = 120, ShowAlways = false };
        TipHover(tipTip, cRole, "点开下拉选身份；选完会弹出这个身份的权限说明，点「知道了」才关闭", 4000);
        // RoleTip is called with the combo and this form every time the role list closes, whether
        // or not the choice changed.
        cRole.DropDownClosed += delegate (object sa, EventArgs ea) { RoleTip(cRole, f); };
        List<object> lvCfg = new List<object>{};
        // These one-element arrays hold the current selection, and the item row pick handler
        // writes selNick, selGame, selCode and selDur.
        int[] selId = { 0 }; string[] selNick = { "" }, selGame = { "" }, selCode = { "" }, selDur = { "" };
        List<Panel> rows = new List<Panel>();
        List<Panel> irows = new List<Panel>();
        List<Dictionary<string, object>> curItems = new List<Dictionary<string, object>>();
        // fKind and fDur hold the active kind and duration filters; an empty string means no
        // filter on that axis.
        string[] fKind = { "" }, fDur = { "" };
        // gun, weapon, ak and m4 share one label. Any other non-empty kind that is not listed is
        // shown as its raw code, and an empty kind shows the fallback label.
        Func<string, string> KindCn = delegate (string k) { return k == "armor" ? "护甲" : (k == "hp" ? "生命" : (k == "speed" ? "速度" : (k == "jump" ? "跳跃" : (k == "tag" ? "称号" : ((k == "gun" || k == "weapon" || k == "ak" || k == "m4") ? "枪械" : (k == "rename" ? "改名" : (k.Length > 0 ? k : "其它"))))))); };
        // Only perm, d30 and trial have their own labels; every other value, including d7 and an
        // empty duration, reads as 7 days.
        Func<string, string> DurCn2 = delegate (string dd) { return dd == "perm" ? "永久" : (dd == "d30" ? "30 天" : (dd == "trial" ? "体验" : "7 天")); };

        // Resets the item area and both filters together, so a new selection never starts with a
        // stale filter.
        Action clearItems = delegate () {
            itemsHost.Controls.Clear(); irows.Clear(); curItems.Clear();
            kindRow.Controls.Clear(); durRow.Controls.Clear(); fKind[0] = ""; fDur[0] = "";
        };
        Action drawFilters = null;
        Action drawItems = null;

        // Counts items per kind and per duration, then rebuilds both pill rows. The pill that
        // matches the current filter is drawn in the highlight colours.
        drawFilters = delegate () {
            kindRow.Controls.Clear(); durRow.Controls.Clear();
            Dictionary<string, int> kcnt = new Dictionary<string, int>(); Dictionary<string, int> dcnt = new Dictionary<string, int>();
            foreach (Dictionary<string, object> it in curItems) {
                string k = Jsn.S(it, "kind"); string dd = Jsn.S(it, "duration");
                kcnt[k] = (kcnt.ContainsKey(k) ? kcnt[k] : 0) + 1; dcnt[dd] = (dcnt.ContainsKey(dd) ? dcnt[dd] : 0) + 1;
            }
            int px = 0;
            Pill ak = new Pill(fKind[0] == "" ? Color.FromArgb(8, 52, 46) : Color.FromArgb(24, 32, 44), fKind[0] == "" ? Color.FromArgb(33, 128, 101) : Color.FromArgb(38, 52, 70), true, kindRow.BackColor); ak.Text = "全部(" + curItems.Count + ")"; ak.UseTextCol = true; ak.TextCol = Color.FromArgb(110, 231, 183);
            ak.Font = new Font("Microsoft YaHei", 8.2f); ak.SetBounds(px, 0, 56, 20);
            ak.Click += delegate (object ks, EventArgs ke) { fKind[0] = ""; drawFilters(); drawItems(); };
            kindRow.Controls.Add(ak); px += 60;
            // Kinds get a pill only from this fixed list and only when they occur. Items of other
            // kinds, such as weapon, count toward the All total but have no pill of their own. For
            // example, kinds hp, hp and tag give All(3), then hp(2), then tag(1), each 60 pixels
            // apart.
            foreach (string kk in new List<string> { "hp", "armor", "speed", "jump", "tag", "gun", "rename" }) {
                if (!kcnt.ContainsKey(kk)) continue;
                string kCn = KindCn(kk); int cn = kcnt[kk];
                Pill kb = new Pill(fKind[0] == kk ? Color.FromArgb(8, 52, 46) : Color.FromArgb(24, 32, 44), fKind[0] == kk ? Color.FromArgb(33, 128, 101) : Color.FromArgb(38, 52, 70), true, kindRow.BackColor); kb.Text = kCn + "(" + cn + ")"; kb.UseTextCol = true; kb.TextCol = Color.FromArgb(110, 231, 183);
                kb.Font = new Font("Microsoft YaHei", 8.2f); kb.SetBounds(px, 0, 56, 20);
                // Each click sets the filter and then redraws the pills before the items, so the
                // highlight and the list change together.
                kb.Click += delegate (object ks, EventArgs ke) { fKind[0] = kk; drawFilters(); drawItems(); };
                kindRow.Controls.Add(kb); px += 60;
            }

            px = 0;
            Pill adr = new Pill(fDur[0] == "" ? Color.FromArgb(7, 41, 68) : Color.FromArgb(24, 32, 44), fDur[0] == "" ? Color.FromArgb(26, 106, 168) : Color.FromArgb(38, 52, 70), true, durRow.BackColor); adr.Text = "全部(" + curItems.Count + ")"; adr.UseTextCol = true; adr.TextCol = Color.FromArgb(140, 200, 240);
            adr.Font = new Font("Microsoft YaHei", 8.2f); adr.SetBounds(px, 0, 62, 22);
            adr.Click += delegate (object ks, EventArgs ke) { fDur[0] = ""; drawFilters(); drawItems(); };
            durRow.Controls.Add(adr); px += 68;
            // Duration pills follow the same scheme in the order trial, d7, d30, perm, stepping 68
            // pixels.
            foreach (string dd in new List<string> { "trial", "d7", "d30", "perm" }) {
                if (!dcnt.ContainsKey(dd)) continue;
                string dCn2 = DurCn2(dd); int dc = dcnt[dd];
                Pill db = new Pill(fDur[0] == dd ? Color.FromArgb(7, 41, 68) : Color.FromArgb(24, 32, 44), fDur[0] == dd ? Color.FromArgb(26, 106, 168) : Color.FromArgb(38, 52, 70), true, durRow.BackColor); db.Text = dCn2 + "(" + dc + ")"; db.UseTextCol = true; db.TextCol = Color.FromArgb(140, 200, 240);
                db.Font = new Font("Microsoft YaHei", 8.2f); db.SetBounds(px, 0, 62, 22);
                db.Click += delegate (object ks, EventArgs ke) { fDur[0] = dd; drawFilters(); drawItems(); };
                durRow.Controls.Add(db); px += 68;
            }
        };

        drawItems = delegate () {
            while (itemsHost.Controls.Count > 0) itemsHost.Controls[0].Dispose(); irows.Clear();
            // Two different placeholders separate the cases of having no items at all and having
            // every item hidden by the filters.
            if (curItems.Count == 0) {
                Label none = new Label(); none.Text = "FREE USER"; none.SetBounds(0, 8, 812, 16); none.TextAlign = ContentAlignment.MiddleCenter; none.ForeColor = Color.FromArgb(166, 201, 255); none.Font = new Font("Microsoft YaHei", 8.6f); itemsHost.Controls.Add(none); return;
            }
            List<Dictionary<string, object>> sub = new List<Dictionary<string, object>>();
            // An item must pass both filters, so choosing hp and perm keeps only permanent hp
            // items.
            foreach (Dictionary<string, object> it in curItems) { if (fKind[0] != "" && Jsn.S(it, "kind") != fKind[0]) continue; if (fDur[0] != "" && Jsn.S(it, "duration") != fDur[0]) continue; sub.Add(it); }
            if (sub.Count == 0) {
                Label none = new Label(); none.Text = "NO RESULTS"; none.SetBounds(0, 8, 812, 16); none.TextAlign = ContentAlignment.MiddleCenter; none.ForeColor = Color.FromArgb(124, 143, 167); none.Font = new Font("Microsoft YaHei", 8.6f); itemsHost.Controls.Add(none); return;
            }
            int py = 0;
            foreach (Dictionary<string, object> it in sub) {
                string iname = Jsn.S(it, "name"); int iid = Jsn.I(it, "id"); string ikind = Jsn.S(it, "kind");
                // row.Tag keeps the item name, and pick checks it before acting.
                Panel row = new Panel(); row.SetBounds(0, py, 796, 30); row.Tag = iname; row.Cursor = Cursors.Hand;
                // Rows are 30 high and step by 30, so py / 30 is the row index used for the
                // alternating shade.
                row.BackColor = (py / 30 % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                // hours and expires are appended only when present; with hours 24, for example,
                // the text gains " 24h" after the quantity.
                Label it2 = new Label(); it2.Text = "· " + iname + (ikind.Length > 0 ? " [" + KindCn(ikind) + "]" : "") + " ×" + Jsn.I(it, "qty") + (Jsn.I(it, "hours") > 0 ? " " + Jsn.I(it, "hours") + "h" : "") + " " + DurCn2(Jsn.S(it, "duration")) + (Jsn.S(it, "expires").Length > 0 ? " " + Jsn.S(it, "expires") : ""); it2.SetBounds(6, 6, 794, 20);
                it2.ForeColor = Color.FromArgb(206, 224, 244); it2.BackColor = row.BackColor; it2.Font = new Font("Microsoft YaHei", 8.4f); row.Controls.Add(it2);
                Action pick = delegate () {
                    if (row.Tag == null || ("" + row.Tag) != iname) return;
                    selNick[0] = iname; selGame[0] = ""; selCode[0] = Jsn.S(it, "code"); selDur[0] = Jsn.S(it, "duration");
                    // The label's Tag dictionary supplies the entries compared here. Rows whose
                    // nick equals the picked name turn blue, rows whose Tag equals the
                    // dictionary's game entry turn green, and the rest get the alternating shade
                    // by their index in irows.
                    foreach (Panel rw in irows) { Label c2 = (Label)rw.Controls[0]; rw.BackColor = ((Jsn.S(Jsn.D(c2.Tag), "nick") == iname) ? Color.FromArgb(26, 106, 168) : ((rw.Tag != null && ("" + rw.Tag) == Jsn.S(Jsn.D(c2.Tag), "game")) ? Color.FromArgb(33, 128, 101) : ((irows.IndexOf(rw) % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27)))); c2.BackColor = rw.BackColor; }
                };
                row.Click += delegate (object em, EventArgs e) { pick(); };
                // The label covers most of the row and takes its clicks, so it carries pick in its
                // Tag and calls it on click and double-click. This gives the same result as
                // clicking the row itself.
                it2.Tag = new Dictionary<string, object>() { { "nick", iname }, { "act", (Action)pick } };
                it2.Click += delegate (object em, EventArgs ex) { Dictionary<string, object> dd2 = (Dictionary<string, object>)((Label)em).Tag; ((Action)dd2["act"])(); };
                it2.DoubleClick += delegate (object em, EventArgs ex) { Dictionary<string, object> dd2 = (Dictionary<string, object>)((Label)em).Tag; ((Action)dd2["act"])(); };
                itemsHost.Controls.Add(row); irows.Add(row); py += 30;
            }
        };

        // Nothing in this panel loads the player list; reload is empty, so the call at the end does not throw.
        Action reload = delegate () { };
        Label m = AcLabel("", 22, 762, 818, 22, 8.8f, false, Color.FromArgb(124, 247, 198));
        Pill bSave = new Pill(Accent2, Accent, false, BgDark);
        bSave.Text = "保存修改"; bSave.SetBounds(22, 788, 190, 40);
        Pill bDelItem = new Pill(Color.FromArgb(214, 56, 72), Color.FromArgb(245, 88, 104), false, BgDark);
        bDelItem.Text = "删除选中道具";
        bDelItem.Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold); bDelItem.ForeColor = Color.White;
        bDelItem.SetBounds(222, 788, 190, 40);
        Pill bClr = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        bClr.Text = "清空筛选"; bClr.SetBounds(422, 788, 200, 40);
        Pill bGive = new Pill(Color.FromArgb(18, 54, 44), Color.FromArgb(28, 110, 88), false, BgDark);
        bGive.Text = "给这个玩家赠送道具（加数量 / 加时长）"; bGive.Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold);
        bGive.SetBounds(22, 734, 818, 24);
        Label foot = AcLabel("按住面板空白处可以拖动这个窗口", 22, 840, 818, 16, 8.2f, false, Color.FromArgb(90, 106, 128));
        f.Controls.Add(host); f.Controls.Add(info); f.Controls.Add(lc); f.Controls.Add(who); f.Controls.Add(li); f.Controls.Add(kindRow); f.Controls.Add(durRow); f.Controls.Add(itemsHost); f.Controls.Add(foot);
        f.Controls.Add(lRole); f.Controls.Add(lCoins); f.Controls.Add(lKill); f.Controls.Add(lDeath); f.Controls.Add(lLv);
        f.Controls.Add(cLv); f.Controls.Add(lvTip); f.Controls.Add(cRole); f.Controls.Add(tCoins); f.Controls.Add(tKill); f.Controls.Add(tDeath);
        // BringToFront raises the three buttons above any controls added earlier that share their
        // area.
        f.Controls.Add(tQ); f.Controls.Add(bSr); f.Controls.Add(bRef); f.Controls.Add(bCode); bCode.BringToFront(); bRef.BringToFront(); bSr.BringToFront();
        f.Controls.Add(m); f.Controls.Add(bSave); f.Controls.Add(bDelItem); f.Controls.Add(bClr); f.Controls.Add(bGive);
        // reload is called before the dialog opens, and the form is disposed in finally even when
        // ShowDialog throws.
        MakeDraggable(f); reload(); HookDrag(f, host); HookDrag(f, kindRow); HookDrag(f, durRow); HookDrag(f, itemsHost); try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // ---------------- 化身图 ----------------
    // 归一到 d1..d8；是 d 体系就换色块、是真图片就画原图；自绘圆底+边框+首字
    static int AvIndex(string code) {
        // Only the second character is read. "d3" gives 2, "d12" gives 0 because its digit is 1,
        // and "d9", "x5" or null all give 0.
        if (!string.IsNullOrEmpty(code) && code.Length >= 2 && code[0] == 'd') {
            int n = code[1] - '0';
            if (n >= 1 && n <= 8) return n - 1;
        }
        return 0; // default
    }
    /// <summary>
    /// Paints one avatar into r, using a rectangle one pixel smaller so the 1 pixel border stays
    /// inside r. With img set, the image is clipped to the circle and framed. Otherwise the disc is
    /// filled with the AvC1/AvC2 pair at AvIndex(code), and the first character of initial,
    /// upper-cased, or "?" is centred in white. The font is height / 2.7, so a 48 pixel avatar gets
    /// about 17.8, and any height below 18.9 is held at 7.
    /// </summary>
    static void AvPaint(Graphics g, Rectangle r, string code, Image img, string initial) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle d = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
        if (img != null) {
            using (GraphicsPath p = new GraphicsPath()) { p.AddEllipse(d); g.SetClip(p); g.DrawImage(img, d); g.ResetClip(); }
            using (Pen pen = new Pen(Color.FromArgb(90, 120, 150), 1f)) g.DrawEllipse(pen, d);
            return;
        }
        int ix = AvIndex(code);
        using (GraphicsPath p = new GraphicsPath()) {
            p.AddEllipse(d);
            using (LinearGradientBrush lgb = new LinearGradientBrush(d, AvC1[ix], AvC2[ix], 45f)) g.FillPath(lgb, p);
        }
        string ch = (initial != null && initial.Length > 0) ? initial.Substring(0, 1).ToUpper() : "?";
        using (Font f = new Font("Microsoft YaHei", Math.Max(7f, r.Height / 2.7f), FontStyle.Bold)) using (StringFormat sf = new StringFormat()) {
            sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
            using (SolidBrush wb = new SolidBrush(Color.White)) g.DrawString(ch, f, wb, d, sf);
        }
        using (Pen pen = new Pen(Color.FromArgb(70, 95, 120), 1f)) g.DrawEllipse(pen, d);
    }
    /// <summary>
    /// Renders a size by size avatar onto a background filled with the dialog colour, so the
    /// corners outside the circle are opaque. The caller receives a new bitmap and must dispose it.
    /// </summary>
    static Bitmap AvBitmap(string code, int size, string initial, Image photo) {
        Bitmap bm = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(bm)) { g.Clear(Color.FromArgb(9, 14, 21)); AvPaint(g, new Rectangle(0, 0, size, size), code, photo, initial); }
        return bm;
    }
    /// <summary>
    /// Returns a decoded avatar, or null when there is nothing to download. Any value starting with
    /// d returns null, so the caller paints a colour disc instead. Values starting with http are
    /// used as they are, and other values are appended to Base. Only the last successful download
    /// is kept, keyed by its URL, so asking for the same avatar again skips the network. Replies
    /// under 100 bytes, failed downloads and undecodable data all give null and are not cached.
    /// </summary>
    static Image AvLoad(string av) {
        if (string.IsNullOrEmpty(av)) return null;
        // d1~d8 = 默认色块，登录器直接画彩色圆底，不下载
        if (av.StartsWith("d")) return null;
        string url = av.StartsWith("http") ? av : (Base + av);
        byte[] data = (g_avKey == url) ? g_avData : null;
        if (data == null) {
            try {
                using (WebClient avc = new WebClient()) { avc.Headers.Add("User-Agent", "CS15Launcher/" + AppVer); data = avc.DownloadData(url); }
                if (data == null || data.Length < 100) data = null; else { g_avData = data; g_avKey = url; }
            } catch { data = null; }
        }
        if (data == null) return null;
        try {
            // Image.FromStream needs its stream for the image's lifetime, so the picture is copied
            // into a new 32-bit bitmap that stays valid after the stream and source image are
            // disposed.
            using (MemoryStream ms = new MemoryStream(data)) using (Image o = Image.FromStream(ms)) {
                Bitmap bm = new Bitmap(o.Width, o.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bm)) g.DrawImage(o, 0, 0, o.Width, o.Height);
                return bm;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Loads region data once into g_region on a background thread. If it is already loaded, done
    /// runs at once on the caller's thread. While a load is in progress, further calls return
    /// without running their done. After the load, done is passed to UI even when loading failed,
    /// so done must handle a null g_region.
    /// </summary>
    static void EnsureRegion(Action done) {
        if (g_region != null) { if (done != null) done(); return; }
        if (g_regionBusy) return;
        g_regionBusy = true;
        new Thread(delegate () {
            string txt = null;
            try {
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
                try { Directory.CreateDirectory(cache); } catch { }
                string fp = Path.Combine(cache, "region.json");
                // 优先用本地持久缓存，想刷新地区数据就删掉 %APPDATA%\CS15Launcher\region.json
                try { if (File.Exists(fp) && new FileInfo(fp).Length > 100000) { txt = File.ReadAllText(fp, Encoding.UTF8); if (txt != null && !txt.TrimStart().StartsWith("[")) txt = null; } } catch { txt = null; }
                // The cached file is used only if it exceeds 100000 bytes and starts with '['.
                // Otherwise the data is downloaded, and it is written back only when it also
                // starts with '[', so a reply of another shape never replaces the cache.
                if (txt == null) {
                    using (WebClient wc = new WebClient()) { wc.Headers.Add("User-Agent", "CS15Launcher/" + AppVer); byte[] data = wc.DownloadData(Base + "/region.json"); txt = Encoding.UTF8.GetString(data); }
                    if (txt != null && txt.TrimStart().StartsWith("[")) { try { File.WriteAllText(fp, txt, Encoding.UTF8); } catch { } }
                }
                g_region = Jsn.A(Jsn.P(txt));
            } catch { g_region = null; } // 解析/下载失败 -> null
            // The busy flag is cleared before the callback runs, so done may call EnsureRegion
            // again; after a successful load that call takes the immediate path.
            g_regionBusy = false;
            if (done != null) UI(delegate () { done(); });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Returns a node's children, or a new empty list when Jsn.D gives null or there is no children
    /// key, so callers can loop without null checks.
    /// </summary>
    static List<object> RegionKids(object node) {
        var d = Jsn.D(node);
        if (d == null || !d.ContainsKey("children")) return new List<object>();
        var l = Jsn.A(d["children"]);
        return l != null ? l : new List<object>();
    }
    /// <summary>
    /// Returns the node's name field, or an empty string when Jsn.D gives null.
    /// </summary>
    static string RegionName(object node) {
        var d = Jsn.D(node);
        return d != null ? Jsn.S(d, "name") : "";
    }
}
