/*
 * Three modal dialogs for a partial `Launcher`, each driven by the server's `Api` calls and `Jsn`
 * parsing: first-time region registration, region change with a change card, and one-to-one chat.
 * Both region dialogs fill four cascading combo boxes from the `g_region` tree inside the
 * `EnsureRegion` callback. They join the chosen names into one space-separated string of at most
 * 40 characters and save it with `profile_set`. `RegionDlg` hands off to `RegionChangeDlg` when a
 * region is already set, and `RegionChangeDlg` calls `region_unlock` before saving. `ChatDlg`
 * rebuilds its whole bubble list from `msg_thread` on open and after each successful `msg_send`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class Launcher
{
    /// <summary>
    /// Reads the profile before building anything. `after` runs only after a successful
    /// registration or after the hand-off to the change dialog. Any exception it throws is
    /// swallowed.
    /// </summary>
    static void RegionDlg(Form parent, Action after)
    {
        // 地区只在没登记的时候让登记；登记过的话这个窗口直接提示，不让选（想改要地区更改卡）
        var pr = Obj(Api("profile_get", ""));
        // A null profile or one whose "ok" is not "true" shows a toast and returns before any form
        // is created.
        if (pr == null || Jsn.S(pr, "ok") != "true") { Toast(parent, "登录状态已失效，请重新登录", false); return; }
        string cur = Jsn.S(pr, "region");
        int cards = Jsn.I(pr, "region_cards");
        // Lock state comes only from the region string being non-empty. For example, "" opens
        // registration mode with enabled combos, while any text shows read-only combos and a
        // change-card button.
        bool locked = cur.Length > 0;
        Form f = AcForm(locked ? "我的地区 · 已登记" : "我的地区 · 登记地区", locked ? 300 : 340);
        MakeDraggable(f);
        var lbl = AcLabel("当前地区：" + (locked ? cur : "还没登记"), 22, 58, 500, 22, 10f, true, locked ? Color.FromArgb(146, 214, 240) : Color.FromArgb(255, 199, 110));
        var hint = AcLabel(locked ? "地区登记后锁定，别人看到的就是这个；想换要用「地区更改卡」（现有 " + cards + " 张）" : "按 省 → 市 → 区县 → 乡镇 依次选（至少选到区县），点「登记地区」后锁定", 22, 84, 512, 24, 8.4f, false, Color.FromArgb(139, 152, 177));

        // Builds one combo at a given x on the fixed row y=118. The callers use x = 22, 152, 282
        // and 412, which are 130 apart. The combos are disabled when locked, so a registered user
        // cannot pick anything here.
        Func<int, ComboBox> mk = x => {
            var c = new ComboBox(); c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.FromArgb(16, 24, 34); c.ForeColor = Color.FromArgb(226, 235, 246);
            c.Font = new Font("Microsoft YaHei", 8.6f); c.SetBounds(x, 118, 122, 26); c.Enabled = !locked;
            return c;
        };
        var p1 = mk(22); var p2 = mk(152); var p3 = mk(282); var p4 = mk(412);
        p3.Width = 126; p4.Width = 136;
        // Each lvN holds the list behind combo N. A combo's SelectedIndex therefore indexes
        // straight into its list, and the handlers below capture and reassign these variables.
        List<object> lv1 = null, lv2 = null, lv3 = null, lv4 = null;
        // Returns an empty list for a null list or an out-of-range index, such as -1 from an empty
        // combo. Lower levels are then cleared instead of throwing.
        Func<List<object>, int, List<object>> kids = (list, idx) => (list != null && idx >= 0 && idx < list.Count) ? RegionKids(list[idx]) : new List<object>();
        // Selecting index 0 on a non-empty list raises SelectedIndexChanged once handlers are
        // attached. That is how a change ripples down to the next level.
        Func<ComboBox, List<object>, bool> fill = (cb, list) => { cb.Items.Clear(); if (list == null) return false; foreach (var it in list) cb.Items.Add(RegionName(it)); if (list.Count > 0) cb.SelectedIndex = 0; return list.Count > 0; };
        var sLbl = AcLabel("", 22, 154, 512, 40, 8.6f, false, Color.FromArgb(150, 168, 190));
        // If the region tree failed to load, the combos stay empty and the status line turns red.
        // Pressing the button then hits the "at least county" check.
        EnsureRegion(delegate { if (g_region == null) { sLbl.ForeColor = Color.FromArgb(255, 120, 120); sLbl.Text = "地区数据没下载成功，稍后重开这个窗口再试"; return; }
            // The handlers are not attached yet, so the initial fill walks each level explicitly,
            // following the first entry at every step.
            lv1 = g_region; fill(p1, lv1);
            lv2 = kids(lv1, p1.SelectedIndex); fill(p2, lv2);
            lv3 = kids(lv2, p2.SelectedIndex); fill(p3, lv3);
            lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4);
            // Changing the province refills city, county and township. Changing the city refills
            // the two levels below it, and changing the county refills only the township.
            p1.SelectedIndexChanged += delegate { lv2 = kids(lv1, p1.SelectedIndex); fill(p2, lv2); lv3 = kids(lv2, p2.SelectedIndex); fill(p3, lv3); lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
            p2.SelectedIndexChanged += delegate { lv3 = kids(lv2, p2.SelectedIndex); fill(p3, lv3); lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
            p3.SelectedIndexChanged += delegate { lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
            sLbl.Text = "地区数据已载入，可以选了";
        });

        var go = new Pill(Accent2, Accent, false, BgDark); go.Text = locked ? ("用地区更改卡改（剩 " + cards + " 张）") : "登记地区"; go.SetBounds(22, 206, 250, 42);
        var cl = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); cl.Text = "关闭"; cl.SetBounds(294, 206, 254, 42);
        go.Click += delegate {
            // Closes this dialog first so the change dialog is not stacked on it. `after` then
            // runs whether or not the change succeeded, because the return value of
            // `RegionChangeDlg` is ignored.
            if (locked) { f.Close(); RegionChangeDlg(parent); if (after != null) try { after(); } catch { }; return; }
            string[] ps = new string[4];
            // A combo with no selection contributes "", which keeps empty levels out of the joined
            // string.
            ps[0] = p1.SelectedIndex >= 0 ? p1.Text : ""; ps[1] = p2.SelectedIndex >= 0 ? p2.Text : "";
            ps[2] = p3.SelectedIndex >= 0 ? p3.Text : ""; ps[3] = p4.SelectedIndex >= 0 ? p4.Text : "";
            // Province, city and county are required; the township is optional. A failed check
            // leaves the dialog open with an amber hint.
            if (ps[0].Length == 0 || ps[1].Length == 0 || ps[2].Length == 0) { sLbl.ForeColor = Color.FromArgb(255, 199, 110); sLbl.Text = "至少要选到区县，最好选到乡镇 / 街道"; return; }
            // Trace: ps = {"P","C","D",""} gives "P C D", and a fourth name "T" gives "P C D T".
            string region = ps[0] + " " + ps[1] + " " + ps[2] + (ps[3].Length > 0 ? " " + ps[3] : "");
            // The cut keeps the first 40 characters even when that splits a name.
            if (region.Length > 40) region = region.Substring(0, 40);
            // Declining the confirmation returns with the dialog still open and nothing sent.
            if (!ConfirmDlg(f, "登记地区", "登记后地区会锁定，之后要改就得用「地区更改卡」。\r\n\r\n确定就是：" + region + " 吗？", "确定登记")) return;
            var pres = Obj(Api("profile_set", "region=" + Uri.EscapeDataString(region)));
            // On failure the server's msg is shown, or a fallback text if it is empty. The dialog
            // stays open so the user can retry.
            if (Jsn.S(pres, "ok") != "true") { sLbl.ForeColor = Color.FromArgb(255, 120, 120); sLbl.Text = Jsn.S(pres, "msg").Length > 0 ? Jsn.S(pres, "msg") : "登记失败"; return; }
            Toast(f, "地区已登记：" + region, true);
            if (after != null) try { after(); } catch { }
            f.Close();
        };
        cl.Click += delegate { f.Close(); };
        f.Controls.Add(lbl); f.Controls.Add(hint); f.Controls.Add(sLbl);
        f.Controls.Add(p1); f.Controls.Add(p2); f.Controls.Add(p3); f.Controls.Add(p4);
        f.Controls.Add(go); f.Controls.Add(cl);
        // Exceptions from ShowDialog are swallowed, and the form is disposed in every case.
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }
    /// <summary>
    /// Returns true only when both the unlock and the new region save succeed. With no cards it
    /// returns false without showing a form.
    /// </summary>
    static bool RegionChangeDlg(Form parent)
    {
        // 用「地区更改卡」将地区在线改；只在地区卡余量 > 0 时可用
        var pr = Obj(Api("profile_get", ""));
        int cards = Jsn.I(pr, "region_cards");
        // A card count of zero or less ends here with a toast.
        if (cards <= 0) { Toast(parent, "你还没有「地区更改卡」：道具商城 5000 币一张，买完点这里改", false); return false; }
        string cur = Jsn.S(pr, "region");
        Form f = AcForm("地区更改卡 · 重新登记地区", 380);
        MakeDraggable(f);
        var lbl = AcLabel("当前地区：" + (cur.Length > 0 ? cur : "还没登记") + "　（剩 " + cards + " 张卡）", 22, 56, 530, 20, 8.8f, false, Color.FromArgb(146, 214, 240));
        var hint = AcLabel("选省 → 市 → 区县 → 乡镇（至少选到区县），确定后消耗 1 张卡，登记完再次锁死", 22, 82, 530, 20, 8.4f, false, Color.FromArgb(139, 152, 177));
        // Same layout as in `RegionDlg`, except these combos are always enabled.
        Func<int, ComboBox> mk = x => {
            var c = new ComboBox(); c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.FromArgb(16, 24, 34); c.ForeColor = Color.FromArgb(226, 235, 246);
            c.Font = new Font("Microsoft YaHei", 8.6f); c.SetBounds(x, 116, 122, 26);
            return c;
        };
        var p1 = mk(22); var p2 = mk(152); var p3 = mk(282); var p4 = mk(412);
        p3.Width = 126; p4.Width = 136;
        List<object> lv1 = null, lv2 = null, lv3 = null, lv4 = null;
        Func<ComboBox, List<object>, bool> fill = (cb, list) => { cb.Items.Clear(); if (list == null) return false; foreach (var it in list) cb.Items.Add(RegionName(it)); if (list.Count > 0) cb.SelectedIndex = 0; return list.Count > 0; };
        var sLbl = AcLabel("", 22, 156, 530, 40, 8.8f, false, Color.FromArgb(255, 150, 120));
        Func<List<object>, int, List<object>> kids = (list, idx) => (list != null && idx >= 0 && idx < list.Count) ? RegionKids(list[idx]) : new List<object>();
        Action cascade = null;
        // Refills levels 2 to 4 from the current province selection. It is used both as the
        // province handler and for the first full fill.
        cascade = delegate { lv2 = kids(lv1, p1.SelectedIndex); fill(p2, lv2); lv3 = kids(lv2, p2.SelectedIndex); fill(p3, lv3); lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
        // `fill(p1, ...)` runs before the province handler is attached. `cascade()` is therefore
        // called explicitly afterwards to populate the lower combos.
        EnsureRegion(delegate { lv1 = g_region; fill(p1, lv1); p1.SelectedIndexChanged += delegate { cascade(); }; p2.SelectedIndexChanged += delegate { lv3 = kids(lv2, p2.SelectedIndex); fill(p3, lv3); lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
            p3.SelectedIndexChanged += delegate { lv4 = kids(lv3, p3.SelectedIndex); fill(p4, lv4); };
            cascade();
            sLbl.ForeColor = Color.FromArgb(150, 168, 190); sLbl.Text = "地区数据已载入，可以选了"; });
        var go = new Pill(Accent2, Accent, false, BgDark); go.Text = "确定改地区"; go.SetBounds(22, 222, 250, 42);
        var cl = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); cl.Text = "取消"; cl.SetBounds(294, 222, 258, 42);
        // Captured by the click handler and set only after both server calls succeed. It becomes
        // the method's return value once the dialog closes.
        bool done = false;
        go.Click += delegate {
            string[] ps = new string[4];
            ps[0] = p1.SelectedIndex >= 0 ? p1.Text : ""; ps[1] = p2.SelectedIndex >= 0 ? p2.Text : "";
            ps[2] = p3.SelectedIndex >= 0 ? p3.Text : ""; ps[3] = p4.SelectedIndex >= 0 ? p4.Text : "";
            // Same rule as registration: province, city and county are required.
            if (ps[0].Length == 0 || ps[1].Length == 0 || ps[2].Length == 0) { sLbl.ForeColor = Color.FromArgb(255, 150, 120); sLbl.Text = "至少要选到区县（最好选到乡镇），否则别人看不出你在哪"; return; }
            string region = ps[0] + " " + ps[1] + " " + ps[2] + (ps[3].Length > 0 ? " " + ps[3] : "");
            if (region.Length > 40) region = region.Substring(0, 40);
            if (!ConfirmDlg(f, "确认改地区", "会消耗 1 张「地区更改卡」，地区改成：\r\n" + region + "\r\n改完之后又要锁死（想再改要再买卡）。确定吗？", "确定修改")) return;
            // The unlock runs before the save. If the unlock fails, its msg is shown and the
            // region is left untouched.
            var unl = Obj(Api("region_unlock", ""));
            if (Jsn.S(unl, "ok") != "true") { sLbl.ForeColor = Color.FromArgb(255, 150, 120); sLbl.Text = Jsn.S(unl, "msg"); return; }
            var pres = Obj(Api("profile_set", "region=" + Uri.EscapeDataString(region)));
            bool ok = Jsn.S(pres, "ok") == "true";
            // This branch is reached after a successful unlock. The message tells the user the
            // card has been spent even though the save failed.
            if (!ok) { sLbl.ForeColor = Color.FromArgb(255, 150, 120); sLbl.Text = "改地区失败：" + Jsn.S(pres, "msg") + "（卡已用掉，请联系服主）"; return; }
            done = true;
            Toast(parent, "地区已改成：" + region, true);
            f.Close();
        };
        cl.Click += delegate { f.Close(); };
        f.Controls.Add(lbl); f.Controls.Add(hint);
        f.Controls.Add(p1); f.Controls.Add(p2); f.Controls.Add(p3); f.Controls.Add(p4);
        f.Controls.Add(sLbl); f.Controls.Add(go); f.Controls.Add(cl);
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
        return done;
    }
/// <summary>
/// `fid` is the other user's id, sent as "id" when reading and "to" when sending. Returns true if
/// at least one message was sent while the dialog was open.
/// </summary>
private static bool ChatDlg(Form parent, int fid, string fname)
    {
        // 1v1 实时聊天：固定尺寸气泡窗，点表情直接发
        bool anySent = false;
        // The stacked areas are the header at 0–54, the log at 54–484 and the input bar at
        // 544–660. The hidden emoji panel covers 380–544, over the bottom of the log.
        Form f = AcBareForm(660);
        MakeDraggable(f);
        // 标题栏（类微信：灰白浅色）
        var head = new Panel(); head.SetBounds(0, 0, 576, 54); head.BackColor = Color.FromArgb(237, 237, 237);
        var ht = AcLabel(fname, 20, 14, 300, 26, 12f, true, Color.FromArgb(30, 30, 30)); ht.BackColor = head.BackColor; head.Controls.Add(ht);
        var hs = AcLabel("微信风格 · 表情点一下直接发", 336, 20, 150, 18, 7.6f, false, Color.FromArgb(150, 150, 150)); hs.BackColor = head.BackColor; head.Controls.Add(hs);
        var hc = new Pill(Color.FromArgb(226, 226, 226), Color.FromArgb(210, 210, 210), true, Color.FromArgb(237, 237, 237)); hc.Text = "关闭"; hc.SetBounds(478, 12, 76, 28); hc.Light = true; hc.ForeColor = Color.FromArgb(40, 40, 40); hc.Click += delegate { f.Close(); }; head.Controls.Add(hc);
        { var _hl = new Panel(); _hl.SetBounds(0, 54 - 1, 576, 1); _hl.BackColor = Color.FromArgb(219, 219, 219); head.Controls.Add(_hl); }

        // 消息区（自滚动气泡）
        var log = new Panel(); log.SetBounds(0, 54, 576, 430); log.BackColor = Color.FromArgb(237, 237, 237); log.AutoScroll = true;
        // Bubbles are sized to the client width, so the horizontal scroll bar is turned off.
        log.HorizontalScroll.Enabled = false; log.HorizontalScroll.Visible = false;

        // 底部（类微信：输入框 + 右边表情/发送按钮）
        var bot = new Panel(); bot.SetBounds(0, 544, 576, 116); bot.BackColor = Color.FromArgb(237, 237, 237);
        var tIn = new TextBox(); tIn.SetBounds(14, 12, 388, 62); tIn.Multiline = true; tIn.ScrollBars = ScrollBars.Vertical;
        tIn.BackColor = Color.White; tIn.ForeColor = Color.FromArgb(30, 30, 30); tIn.BorderStyle = BorderStyle.FixedSingle;
        // MaxLength caps typed input at 200 characters.
        tIn.Font = new Font("Microsoft YaHei", 10f); tIn.MaxLength = 200;
        var bEmo = new Pill(Color.FromArgb(226, 226, 226), Color.FromArgb(210, 210, 210), true, Color.FromArgb(237, 237, 237)); bEmo.Text = "表情"; bEmo.SetBounds(408, 12, 62, 30); bEmo.Light = true;
        bEmo.ForeColor = Color.FromArgb(60, 60, 60); bEmo.Font = new Font("Microsoft YaHei", 8.6f);
        var bSend = new Pill(Color.FromArgb(7, 191, 96), Color.FromArgb(6, 173, 87), false, Color.FromArgb(237, 237, 237)); bSend.Text = "发送"; bSend.SetBounds(408, 48, 150, 34); bSend.ForeColor = Color.White;
        var mM = AcLabel("", 14, 84, 388, 28, 8.4f, false, Color.FromArgb(220, 60, 60)); mM.BackColor = bot.BackColor;

        // 表情区
        var emo = new Panel(); emo.SetBounds(0, 380, 576, 164); emo.BackColor = Color.FromArgb(250, 250, 250); emo.Visible = false;
        // 32 entries, laid out 8 per row in 4 rows. Two of them carry U+FE0F so they render in
        // emoji style.
        string[] em = new string[]{"😀","😁","😂","🤣","😊","😍","😘","😎","😭","😡","👍","👏","🙏","💪","🎉","❤\uFE0F","🔥","✨","🍀","🎮","🔫","💣","🏆","⭐","🌙","☀\uFE0F","🐷","🐶","🐱","🍺","🍚","🤝"};
        // Grid cell for index i: x = 14 + (i % 8) * 70 and y = 10 + (i / 8) * 38. For example, i =
        // 9 gives x = 84, y = 48, and the last row starts at y = 124.
        for (int i = 0; i < em.Length; i++) { int x = 14 + (i % 8) * 70, y = 10 + (i / 8) * 38;
            var lb = new Label(); lb.Text = em[i]; lb.SetBounds(x, y, 60, 34); lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.Font = new Font("Segoe UI Emoji", 16f); lb.BackColor = Color.FromArgb(250, 250, 250); lb.Cursor = Cursors.Hand;
            // `ev` is copied for each iteration so every label sends its own emoji. A click
            // replaces whatever is typed and goes through the normal send path.
            string ev = em[i]; lb.Click += delegate { emo.Visible = false; tIn.Text = ev; bSend.PerformClick(); };
            emo.Controls.Add(lb);
        }

        var bEmoClose = new Pill(Color.FromArgb(240, 240, 240), Color.FromArgb(220, 220, 220), true, Color.FromArgb(250, 250, 250));
        bEmoClose.Text = "收起表情"; bEmoClose.SetBounds(456, 132, 106, 28); bEmoClose.Light = true; bEmoClose.ForeColor = Color.FromArgb(60, 60, 60); bEmoClose.Font = new Font("Microsoft YaHei", 8.0f);
        bEmoClose.Click += delegate { emo.Visible = false; };
        emo.Controls.Add(bEmoClose);

        Action load = null;
        // Rebuilds the whole thread each time: old bubbles are disposed, the thread is fetched,
        // and bubbles are stacked top-down.
        load = delegate {
            while (log.Controls.Count > 0) log.Controls[0].Dispose();
            var r = Obj(Api("msg_thread", "id=" + fid));
            var ms = Jsn.A(r != null && r.ContainsKey("msgs") ? r["msgs"] : null);
            // `me` comes from the same response. A message is drawn as the user's own when its
            // from_id equals `me`.
            int me = Jsn.I(r, "me");
            int y = 6, n = 0;
            // Bubble widths come from the client width. With 576, W is 540, bubbles are at most
            // 450 wide (text wrapped at 426) and each line is 532 wide.
            int W = log.ClientSize.Width - 36;
            // Time of the last parsed message; the gap check measures from it.
            DateTime pts = DateTime.MinValue;
            Image fAv = AvLoad(Jsn.S(r, "avatar")); Image mAv = AvLoad(g_avatar);
            if (ms != null) foreach (object x in ms) {
                var d = Jsn.D(x); if (d == null) continue;
                bool mine = Jsn.I(d, "from_id") == me;
                string ts = Jsn.S(d, "ts");
                // 时间分组：间隔 ≥ 10 分钟 就显示一下时间线（微信风格）
                DateTime ct = DateTime.MinValue; DateTime.TryParse(ts, out ct);
                // Trace with times 10:00, 10:05 and 10:20: the first shows (n == 0), 10:05 is only
                // 5 minutes later so it does not, and 10:20 is 15 minutes after 10:05 so it does.
                // An unparseable ts always shows its time.
                bool firstOrGap = (n == 0) || (ct == DateTime.MinValue) || ((ct - pts).TotalMinutes >= 10.0);
                bool showTime = firstOrGap || ct == DateTime.MinValue;
                // Only parsed times advance `pts`, so a bad timestamp does not reset the gap
                // measurement.
                if (ct != DateTime.MinValue) pts = ct;
                var bubble = new ChatLine(Jsn.S(d, "body"), mine, showTime, ts, mine ? mAv : fAv, mine ? g_nick : fname);
                // Measure sets the bubble's height for the given width, and that height places the
                // next bubble.
                bubble.Measure(W - 90, ts);
                bubble.SetBounds(6, y, W - 8, bubble.Height);
                log.Controls.Add(bubble);
                // Bubbles are separated by a 6 px gap, and `n` counts only the bubbles actually
                // added.
                y += bubble.Height + 6; n++;
            }
            // A thread with no usable messages shows a placeholder instead of bubbles.
            if (n == 0) { var empty = AcLabel("还没聊过天，发第一条消息吧", 10, 10, 440, 22, 9f, false, Color.FromArgb(150, 150, 150)); empty.BackColor = log.BackColor; log.Controls.Add(empty); }
            // The minimum scroll size matches the stacked content height, and scrolling to y jumps
            // to the newest message. Failures here are swallowed.
            try { log.AutoScrollMinSize = new Size(0, y + 10); log.HorizontalScroll.Maximum = 0; log.AutoScrollPosition = new Point(0, y); } catch { }
        };
        // BringToFront keeps the toggled emoji panel above the log it overlaps.
        bEmo.Click += delegate { emo.Visible = !emo.Visible; emo.BringToFront(); };
        bSend.Click += delegate {
            // Whitespace-only input is rejected before any request is made.
            string body = tIn.Text.Trim();
            if (body.Length == 0) { mM.ForeColor = Color.FromArgb(220, 60, 60); mM.Text = "先写点内容再发"; return; }
            try {
                // The body is URL-escaped; `fid` is an int and goes in as is.
                var r = Obj(Api("msg_send", "to=" + fid + "&body=" + Uri.EscapeDataString(body)));
                if (Jsn.S(r, "ok") != "true") { string err = Jsn.S(r, "msg"); mM.ForeColor = Color.FromArgb(220, 60, 60); mM.Text = err.Length > 0 ? err : "发送失败，稍后再试"; return; }
                // A successful send clears the input, marks the result and reloads the thread so
                // the new message appears.
                tIn.Text = ""; anySent = true;
                mM.ForeColor = Color.FromArgb(7, 160, 90); mM.Text = "已发送";
                load();
            } catch (Exception ex) { mM.ForeColor = Color.FromArgb(220, 60, 60); mM.Text = "发送出错：" + ex.Message; }
        };
        // A 1 px line along the top edge of the input bar.
        var _bl = new Panel(); _bl.SetBounds(0, 0, 576, 1); _bl.BackColor = Color.FromArgb(216, 216, 216); bot.Controls.Add(_bl);
        bot.Controls.Add(tIn); bot.Controls.Add(bEmo); bot.Controls.Add(bSend); bot.Controls.Add(mM);
        f.Controls.Add(head); f.Controls.Add(log); f.Controls.Add(bot); f.Controls.Add(emo);
        HookDrag(f, f);
        f.Shown += delegate { HookDrag(f, f); };
        // The thread is loaded before ShowDialog, so messages are present when the form first
        // appears.
        load();
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
        return anySent;
    }
}
