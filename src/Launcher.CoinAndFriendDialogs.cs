/*
 * Builds four modal dialogs for the launcher: a coin ledger with direction and date filters plus
 * code redemption, a message composer for a friend, a gift composer for a friend, and a yes/no
 * confirmation. Each dialog builds its controls with the shared AcForm, AcLabel and Pill helpers
 * and wires anonymous delegates that capture its local variables. Each shows its form modally,
 * ignores exceptions from ShowDialog, and disposes the form in a finally block. Server calls go
 * through Api with an action name and a query string, and a call counts as successful only when
 * the reply's "ok" field reads "true".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class Launcher {
    /// <summary>
    /// Always returns true after the dialog closes. The flt and rows locals are shared state: load
    /// builds the query from flt and the three date combos and refills rows, render redraws the
    /// list from rows, and setTab restyles the direction pills and then calls load.
    /// </summary>
    static bool CoinDlg(Form parent, string nick) {
        Form f = AcForm("游戏币明细 · " + nick, 726);
        MakeDraggable(f);
        Label lB = AcLabel("0", 24, 54, 240, 44, 22f, true, Color.FromArgb(124, 247, 198));
        Label lBin = AcLabel("累计获得 —", 268, 58, 300, 18, 8.2f, false, Color.FromArgb(120, 200, 160));
        Label lBout = AcLabel("累计消费 —", 268, 80, 300, 18, 8.2f, false, Color.FromArgb(236, 140, 140));
        Label lCnt = AcLabel("共 0 笔记录", 24, 104, 300, 18, 8.2f, false, Color.FromArgb(130, 148, 170));
        // Direction filter shared by the tab handlers, setTab and load: "" means no filter and is
        // left out of the query, "out" and "in" are sent as flt.
        string flt = "";
        Pill tAll = new Pill(Color.FromArgb(0, 126, 162), Color.FromArgb(0, 160, 200), false, Color.FromArgb(12, 19, 27));
        tAll.Text = "全部"; tAll.SetBounds(24, 140, 96, 34); tAll.ForeColor = Color.White;
        Pill tOut = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Color.FromArgb(12, 19, 27));
        tOut.Text = "只看消费"; tOut.SetBounds(128, 140, 118, 34);
        Pill tIn = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Color.FromArgb(12, 19, 27));
        tIn.Text = "只看获得"; tIn.SetBounds(254, 140, 118, 34);
        Label tip = AcLabel("点游戏币就能看到每一笔的去向和来源", 384, 140, 200, 22, 7.8f, false, Color.FromArgb(110, 128, 150));
        // 时间筛选：年 / 月 / 日 三个下拉 + 「按日期筛选」
        ComboBox cbY = new ComboBox();
        cbY.DropDownStyle = ComboBoxStyle.DropDownList; cbY.FlatStyle = FlatStyle.Flat;
        cbY.BackColor = Color.FromArgb(16, 24, 34); cbY.ForeColor = Color.FromArgb(226, 236, 248);
        cbY.SetBounds(24, 182, 96, 26);
        cbY.Items.Add("全部年");
        // Index 0 means no year filter, followed by nine years counting down from the current one,
        // so load only sends y when SelectedIndex is above 0.
        for (int yy = DateTime.Now.Year; yy >= DateTime.Now.Year - 8; yy--) cbY.Items.Add(yy.ToString());
        cbY.SelectedIndex = 0;
        ComboBox cbMon = new ComboBox();
        cbMon.DropDownStyle = ComboBoxStyle.DropDownList; cbMon.FlatStyle = FlatStyle.Flat;
        cbMon.BackColor = Color.FromArgb(16, 24, 34); cbMon.ForeColor = Color.FromArgb(226, 236, 248);
        cbMon.SetBounds(128, 182, 76, 26);
        cbMon.Items.Add("全部月");
        // Months are zero-padded, so choosing March sends "m=03".
        for (int mm = 1; mm <= 12; mm++) cbMon.Items.Add(mm.ToString("00"));
        cbMon.SelectedIndex = 0;
        ComboBox cbDay = new ComboBox();
        cbDay.DropDownStyle = ComboBoxStyle.DropDownList; cbDay.FlatStyle = FlatStyle.Flat;
        cbDay.BackColor = Color.FromArgb(16, 24, 34); cbDay.ForeColor = Color.FromArgb(226, 236, 248);
        cbDay.SetBounds(212, 182, 76, 26);
        cbDay.Items.Add("全部日");
        // All 31 days are listed whatever year and month are selected.
        for (int dd = 1; dd <= 31; dd++) cbDay.Items.Add(dd.ToString("00"));
        cbDay.SelectedIndex = 0;
        Pill tTime = new Pill(Color.FromArgb(0, 126, 162), Color.FromArgb(0, 170, 206), false, Color.FromArgb(12, 19, 27));
        tTime.Text = "按日期筛选"; tTime.SetBounds(300, 180, 124, 30); tTime.ForeColor = Color.White;
        Pill tTAll = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Color.FromArgb(12, 19, 27));
        tTAll.Text = "全部时间"; tTAll.SetBounds(434, 180, 116, 30);
        Pill bRedeem = new Pill(Accent2, Accent, false, BgDark);
        bRedeem.Text = "卡密兑换"; bRedeem.SetBounds(420, 100, 140, 30); bRedeem.ForeColor = Color.White;
        Panel list = new Panel();
        list.SetBounds(16, 220, 544, 442);
        list.BackColor = Color.FromArgb(12, 19, 27);
        list.AutoScroll = true;
        // Both delegates are declared before either is assigned. load is the only caller of
        // render, and setTab and the click handlers call load.
        System.Action render = null;
        System.Action load = null;
        List<object> rows = new List<object>();
        render = delegate() {
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            // y is the top of the next row. Each row is 54 px tall plus a 4 px gap, hence the step
            // of 58 below. idx counts the rows actually drawn.
            int y = 6; int idx = 0;
            foreach (object ro in rows) {
                Dictionary<string, object> r = Jsn.D(ro);
                // Entries that are not objects are skipped and do not count toward idx.
                if (r == null) continue;
                int delta = Jsn.I(r, "delta");
                string kind = Jsn.S(r, "kind");
                string note = Jsn.S(r, "note");
                string ts = Jsn.S(r, "ts");
                // A missing or unrecognised kind keeps this generic label.
                string tag = "变动";
                switch (kind) {
                    case "buy": tag = "购买道具"; break;
                    case "recharge": tag = "卡密充值"; break;
                    case "admin": tag = "管理员调整"; break;
                    case "gift": tag = "管理员赠送"; break;
                    case "gift_in": tag = "好友赠送"; break;
                    case "gift_out": tag = "送礼给好友"; break;
                    case "bonus": tag = "注册赠送"; break;
                    case "discard": tag = "自主销毁"; break;
                    case "rename": tag = "改名"; break;
                    default: break;
                }
                Panel row = new Panel();
                // Each row is 26 px narrower than the list's client area.
                row.SetBounds(6, y, list.ClientSize.Width - 26, 54);
                // Even rows get a slightly lighter shade, and odd rows match the list background,
                // which gives alternating stripes.
                row.BackColor = (idx % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                Label lTag = AcLabel(tag, 10, 8, 86, 20, 8.2f, true, Color.FromArgb(150, 190, 220));
                // An empty note falls back to the tag text, so the main line is never blank.
                Label lNote = AcLabel(note.Length > 0 ? note : tag, 104, 6, 300, 22, 9.2f, false, Color.FromArgb(226, 236, 248));
                Label lTime = AcLabel(ts, 104, 28, 200, 18, 7.4f, false, Color.FromArgb(118, 136, 158));
                lTag.BackColor = row.BackColor; lNote.BackColor = row.BackColor; lTime.BackColor = row.BackColor;
                // For example, 50 shows "+50", -30 shows "-30" because ToString keeps the minus
                // sign, and 0 shows "免费". The colour on the line below follows the same three
                // cases.
                string ds = delta > 0 ? ("+" + delta) : (delta < 0 ? delta.ToString() : "免费");
                Label lDelta = new Label();
                lDelta.Text = ds; lDelta.SetBounds(402, 14, 116, 24);
                lDelta.TextAlign = ContentAlignment.MiddleRight;
                lDelta.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
                lDelta.ForeColor = delta > 0 ? Color.FromArgb(124, 247, 198) : (delta < 0 ? Color.FromArgb(245, 110, 120) : Color.FromArgb(140, 158, 180));
                lDelta.BackColor = row.BackColor;
                row.Controls.Add(lTag); row.Controls.Add(lNote); row.Controls.Add(lTime); row.Controls.Add(lDelta);
                list.Controls.Add(row);
                y += 58; idx++;
            }
            // The placeholder appears whenever no row was drawn, including when every entry was
            // skipped.
            if (idx == 0) list.Controls.Add(AcLabel("这里还没有记录，买道具 / 充值 / 收送游戏币之后就会自动记下来", 14, 14, 480, 24, 8.6f, false, Color.FromArgb(140, 158, 180)));
        };
        load = delegate() {
            // With the "out" tab and only March chosen, the query becomes "n=200&flt=out&m=03".
            // The appended values come only from the fixed combo lists.
            string qs = "n=200" + (flt.Length > 0 ? "&flt=" + flt : "");
            if (cbY.SelectedIndex > 0) qs += "&y=" + cbY.Text;
            if (cbMon.SelectedIndex > 0) qs += "&m=" + cbMon.Text;
            if (cbDay.SelectedIndex > 0) qs += "&d=" + cbDay.Text;
            Dictionary<string, object> resp = Obj(Api("coin_log", qs));
            // On failure only the count label changes. The balance, totals and previously drawn
            // rows stay as they were.
            if (Jsn.S(resp, "ok") != "true") { lCnt.Text = "读取失败，请稍后再试"; return; }
            lB.Text = Jsn.S(resp, "coins");
            lBin.Text = "累计获得 +" + Jsn.S(resp, "sum_in");
            lBout.Text = "累计消费 -" + Jsn.S(resp, "sum_out");
            // cnt is the server's total, while the list holds at most the 200 rows requested.
            lCnt.Text = "共 " + Jsn.S(resp, "cnt") + " 笔记录（下面显示最近 200 笔）";
            // A reply without "rows" passes null to Jsn.A. If that yields null, the next line
            // substitutes an empty list, so render shows the placeholder.
            rows = Jsn.A(resp.ContainsKey("rows") ? resp["rows"] : null);
            if (rows == null) rows = new List<object>();
            render();
        };
        // Exactly one pill is drawn filled: the one whose key in kv equals flt. The click handlers
        // must set flt before calling this, because it ends by reloading.
        System.Action setTab = delegate() {
            Pill[] all = new Pill[] { tAll, tOut, tIn };
            string[] kv = new string[] { "", "out", "in" };
            for (int i = 0; i < 3; i++) {
                bool sel = flt == kv[i];
                all[i].Ghost = !sel;
                all[i].C1 = sel ? Color.FromArgb(0, 126, 162) : Color.FromArgb(22, 33, 45);
                all[i].C2 = sel ? Color.FromArgb(0, 160, 200) : Color.FromArgb(34, 52, 70);
                all[i].ForeColor = Color.White;
                all[i].Invalidate();
            }
            load();
        };
        tAll.Click += delegate(object sd, EventArgs ea) { flt = ""; setTab(); };
        tOut.Click += delegate(object sd, EventArgs ea) { flt = "out"; setTab(); };
        tIn.Click += delegate(object sd, EventArgs ea) { flt = "in"; setTab(); };
        // Applies the current date combos and keeps the direction filter.
        tTime.Click += delegate(object sd, EventArgs ea) { load(); };
        bRedeem.Click += delegate(object sd, EventArgs ea) {
            // A blank entry cancels without any request. Otherwise the trimmed code is
            // URL-escaped. The server's message is preferred over the default toast text, and a
            // success reloads so the new balance appears.
            string code = PromptDlg(f, "卡密兑换", "输入服务器卡密兑换码：", "");
            if (string.IsNullOrWhiteSpace(code)) return;
            Dictionary<string, object> resp = Obj(Api("redeem", "code=" + Uri.EscapeDataString(code.Trim())));
            bool ok = Jsn.S(resp, "ok") == "true";
            string msg = Jsn.S(resp, "msg");
            Toast(f, msg.Length > 0 ? msg : (ok ? "兑换成功" : "兑换失败"), ok, null);
            if (ok) load();
        };
        tTAll.Click += delegate(object sd, EventArgs ea) {
            // Resetting all three combos is followed by a single explicit load.
            cbY.SelectedIndex = 0; cbMon.SelectedIndex = 0; cbDay.SelectedIndex = 0;
            load();
        };
        // These handlers reload only when the combo has focus, so selection changes made in code
        // while it is unfocused do not each fire a request.
        cbY.SelectedIndexChanged += delegate(object sd, EventArgs ea) { if (cbY.Focused) load(); };
        cbMon.SelectedIndexChanged += delegate(object sd, EventArgs ea) { if (cbMon.Focused) load(); };
        cbDay.SelectedIndexChanged += delegate(object sd, EventArgs ea) { if (cbDay.Focused) load(); };
        Pill bClose = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        bClose.Text = "关闭";
        bClose.SetBounds(16, 670, 544, 38);
        bClose.Click += delegate(object sd, EventArgs ea) { f.Close(); };
        f.Controls.Add(lB); f.Controls.Add(lBin); f.Controls.Add(lBout); f.Controls.Add(lCnt);
        f.Controls.Add(tAll); f.Controls.Add(tOut); f.Controls.Add(tIn);
        f.Controls.Add(tip); f.Controls.Add(list);
        f.Controls.Add(cbY); f.Controls.Add(cbMon); f.Controls.Add(cbDay); f.Controls.Add(tTime); f.Controls.Add(tTAll);
        f.Controls.Add(bClose); f.Controls.Add(bRedeem);
        // The initial load runs before the form is shown and fetches unfiltered data. A failure
        // here only sets the count label.
        load();
        try { f.ShowDialog(parent); } catch { }
        finally { try { f.Dispose(); } catch { } }
        return true;
    }

    /// <summary>
    /// Returns "1|" plus the server message after a successful send. It returns an empty string on
    /// cancel, on closing the window, or when sending never succeeded. A failed send keeps the
    /// dialog open and shows the error in er.
    /// </summary>
    static string FriendMsg(Form parent, int fid, string fname) {
        Form f = AcForm("发消息给 " + fname, 420);
        MakeDraggable(f);
        Label l = AcLabel("消息内容（1-200 字）", 22, 58, 400, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        TextBox t = new TextBox();
        t.SetBounds(22, 80, 530, 150);
        t.Multiline = true; t.ScrollBars = ScrollBars.Vertical; t.BackColor = Color.FromArgb(16, 24, 34);
        t.ForeColor = Color.FromArgb(226, 235, 246); t.BorderStyle = BorderStyle.FixedSingle;
        // MaxLength caps typing at 200 characters. The empty case is checked on click after
        // trimming.
        t.Font = new Font("Microsoft YaHei", 10f); t.MaxLength = 200;
        Label er = AcLabel("", 22, 240, 530, 40, 9.2f, false, Color.FromArgb(255, 120, 120));
        Pill bOk = new Pill(Accent2, Accent, false, BgDark);
        bOk.Text = "发送"; bOk.SetBounds(22, 288, 250, 42);
        Pill bCa = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        bCa.Text = "取消"; bCa.SetBounds(294, 288, 258, 42);
        string res = "";
        bOk.Click += delegate(object sd, EventArgs ea) {
            string body = t.Text.Trim();
            if (body.Length == 0) { er.Text = "消息不能为空"; return; }
            // fid is appended as a number and the body is URL-escaped.
            string r = Api("msg_send", "to=" + fid + "&body=" + Uri.EscapeDataString(body));
            Dictionary<string, object> j = Obj(r);
            bool ok = Jsn.S(j, "ok") == "true";
            string msg = Jsn.S(j, "msg");
            if (msg.Length == 0) msg = ok ? "已发送" : "发送失败";
            if (!ok) { er.Text = msg; return; }
            res = "1|" + msg; f.Close();
        };
        bCa.Click += delegate(object sd, EventArgs ea) { f.Close(); };
        f.Controls.Add(l); f.Controls.Add(t); f.Controls.Add(er); f.Controls.Add(bOk); f.Controls.Add(bCa);
        f.Shown += delegate(object sd, EventArgs ea) { t.Focus(); };
        try { f.ShowDialog(parent); }
        catch { }
        finally { try { f.Dispose(); } catch { } }
        return res;
    }

    /// <summary>
    /// Fetches giftable items with fr_items before showing the dialog. It returns "1|" plus the
    /// server message on success and an empty string otherwise.
    /// </summary>
    static string FriendGift(Form parent, int fid, string fname) {
        Form f = AcForm("赠送给 " + fname, 460);
        MakeDraggable(f);
        Label l = AcLabel("送游戏币（填 0 表示不送币）", 22, 56, 400, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        TextBox tCoins = AcInput(22, 76, 250, 32);
        tCoins.Text = "0";
        Label l2 = AcLabel("送道具（按商城价扣你的游戏币：7天=原价 / 30天=3倍 / 永久=10倍）", 22, 120, 530, 18, 8.4f, false, Color.FromArgb(226, 168, 120));
        ComboBox cb = new ComboBox();
        cb.DropDownStyle = ComboBoxStyle.DropDownList; cb.FlatStyle = FlatStyle.Flat;
        cb.BackColor = Color.FromArgb(16, 24, 34); cb.ForeColor = Color.FromArgb(226, 235, 246);
        cb.Font = new Font("Microsoft YaHei", 9.5f);
        cb.SetBounds(22, 140, 530, 26);
        cb.Items.Add("不送道具");
        // codes and durs are parallel lists. Entry k belongs to combo item k+1, because index 0 is
        // the "不送道具" choice.
        List<string> codes = new List<string>();
        List<string> durs = new List<string>();
        Dictionary<string, object> it = Obj(Api("fr_items", ""));
        // If the reply has no items array, only the "不送道具" option is offered.
        List<object> itArr = Jsn.A(it != null && it.ContainsKey("items") ? it["items"] : null);
        if (itArr != null) {
            foreach (object o in itArr) {
                Dictionary<string, object> item = Jsn.D(o);
                if (item == null) continue;
                string code = Jsn.S(item, "code");
                string dur = Jsn.S(item, "dur");
                // "perm", "d30" and "trial" get their own labels. Any other value, including an
                // empty one, is shown as 7 days.
                string dn = dur == "perm" ? "永久" : (dur == "d30" ? "30 天" : (dur == "trial" ? "体验" : "7 天"));
                // The stock count goes after the final ×, and the selection handler reads it back
                // from there.
                cb.Items.Add(Jsn.S(item, "name") + " · " + dn + " ×" + Jsn.S(item, "cnt"));
                // Both lists grow only for items that became combo entries, which keeps the index
                // offset of one intact.
                codes.Add(code); durs.Add(dur);
            }
        }
        cb.SelectedIndex = 0;
        Label l3 = AcLabel("赠送数量（最多 99，按选中道具的库存算）", 22, 180, 500, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        ComboBox cbN = new ComboBox();
        cbN.DropDownStyle = ComboBoxStyle.DropDownList; cbN.FlatStyle = FlatStyle.Standard;
        cbN.BackColor = Color.White; cbN.ForeColor = Color.FromArgb(24, 24, 24);
        cbN.Font = new Font("Microsoft YaHei", 10.5f);
        cbN.SetBounds(22, 200, 120, 28);
        for (int i = 1; i <= 99; i++) cbN.Items.Add(i.ToString());
        cbN.SelectedIndex = 0;
        cb.SelectedIndexChanged += delegate(object sd, EventArgs ea) {
            if (cb.SelectedIndex <= 0) {
                l3.Text = "赠送数量（最多 99，按选中道具的库存算）";
                return;
            }
            // Takes the text after the last ×, so "Name · 7 天 ×5" gives "5". Text without × gives
            // an empty count.
            string[] sp = cb.Text.Split('×');
            string kc = sp.Length > 1 ? sp[sp.Length - 1] : "";
            l3.Text = "赠送数量（该道具库存 " + kc + " 件，最多 99）";
        };
        Label er = AcLabel("", 22, 244, 530, 54, 9.2f, false, Color.FromArgb(255, 120, 120));
        Pill bOk = new Pill(Accent2, Accent, false, BgDark);
        bOk.Text = "确定赠送"; bOk.SetBounds(22, 310, 250, 42);
        Pill bCa = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        bCa.Text = "取消"; bCa.SetBounds(294, 310, 258, 42);
        string res = "";
        bOk.Click += delegate(object sd, EventArgs ea) {
            int coins = 0;
            // Non-numeric or overflowing input becomes 0 and negatives clamp to 0, so "-5" and
            // "abc" both send no coins.
            try { coins = Math.Max(0, Convert.ToInt32(tCoins.Text.Trim())); } catch { coins = 0; }
            string code = "";
            string dur = "";
            // Subtracting one maps the combo index onto the parallel lists.
            if (cb.SelectedIndex > 0) { code = codes[cb.SelectedIndex - 1]; dur = durs[cb.SelectedIndex - 1]; }
            int cnt = 1;
            // The combo only offers 1 to 99, and the clamps keep cnt in that range even if the
            // parse fails.
            try { cnt = Convert.ToInt32(cbN.Text); } catch { cnt = 1; }
            if (cnt < 1) cnt = 1;
            if (cnt > 99) cnt = 99;
            // At least one of a positive coin amount or a chosen item is required before any
            // request is made.
            if (coins <= 0 && code.Length == 0) { er.Text = "至少要选一样：游戏币或一件道具"; return; }
            // A coins-only gift sends empty code and dur values with cnt still present, for
            // example "to=7&coins=50&code=&dur=&cnt=1".
            string body = "to=" + fid + "&coins=" + coins + "&code=" + Uri.EscapeDataString(code) + "&dur=" + Uri.EscapeDataString(dur) + "&cnt=" + cnt;
            string r = Api("fr_gift", body);
            Dictionary<string, object> j = Obj(r);
            bool ok = Jsn.S(j, "ok") == "true";
            string msg = Jsn.S(j, "msg");
            if (msg.Length == 0) msg = ok ? "赠送成功" : "赠送失败";
            if (!ok) { er.Text = msg; return; }
            res = "1|" + msg; f.Close();
        };
        bCa.Click += delegate(object sd, EventArgs ea) { f.Close(); };
        f.Controls.Add(l); f.Controls.Add(tCoins);
        f.Controls.Add(l2); f.Controls.Add(cb);
        f.Controls.Add(l3); f.Controls.Add(cbN);
        f.Controls.Add(er); f.Controls.Add(bOk); f.Controls.Add(bCa);
        try { f.ShowDialog(parent); }
        catch { }
        finally { try { f.Dispose(); } catch { } }
        return res;
    }

    /// <summary>
    /// Returns true only when the confirm button is clicked. Cancelling or closing the window any
    /// other way leaves yes false. okText labels the red confirm button.
    /// </summary>
    static bool ConfirmDlg(Form parent, string title, string text, string okText) {
        bool yes = false;
        Form f = AcForm(title, 216);
        MakeDraggable(f);
        Label lb = AcLabel(text, 22, 58, 530, 74, 9.4f, false, Color.FromArgb(206, 224, 244));
        Pill bOk = new Pill(Color.FromArgb(214, 56, 72), Color.FromArgb(245, 88, 104), false, BgDark);
        bOk.Text = okText; bOk.SetBounds(22, 150, 240, 42);
        bOk.ForeColor = Color.White;
        Pill bCa = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        bCa.Text = "取消"; bCa.SetBounds(272, 150, 258, 42);
        bOk.Click += delegate(object sd, EventArgs ea) { yes = true; f.Close(); };
        bCa.Click += delegate(object sd, EventArgs ea) { f.Close(); };
        f.Controls.Add(lb); f.Controls.Add(bOk); f.Controls.Add(bCa);
        try { f.ShowDialog(parent); }
        catch { }
        finally { try { f.Dispose(); } catch { } }
        return yes;
    }
}
