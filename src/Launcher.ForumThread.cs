/*
 * Shows a forum thread in a modal window, with its replies, a reply box and a role-dependent
 * action bar, and provides the report and edit dialogs that bar opens. ForumThreadDlg lays out
 * fixed-position controls, then a reload closure fetches the thread with Api("forum_view") and
 * rebuilds the header, the add-friend pill, the body, the reply rows and, through
 * BuildThreadTools, the action bar. Likes, moderation, edits and replies call reload again, so the
 * view is always redrawn from a fresh server response rather than patched locally. The caller's
 * after callback runs after a reply, pin, digest or deletion.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

internal partial class Launcher
{
    /// <summary>
    /// Blocks until the window closes. id is the thread id sent to every forum call; after is the
    /// caller's hook for refreshing its own list.
    /// </summary>
    private static void ForumThreadDlg(Form parent, int id, Action after)
    {
        // Every control uses fixed pixel bounds inside the 900×780 form; reload later moves bAu
        // and lM from these starting positions.
        Form f = AcForm("帖子详情", 900, 780); MakeDraggable(f);
        Label lT = AcLabel("", 16, 54, 864, 30, 12f, true, Color.FromArgb(226, 240, 252));
        Label lM = AcLabel("", 16, 86, 720, 20, 8.2f, false, Color.FromArgb(130, 148, 170));
        Pill bAu = new Pill(Color.FromArgb(18, 40, 42), Color.FromArgb(48, 108, 104), false, BgDark);
        bAu.Text = "加好友"; bAu.Font = new Font("Microsoft YaHei", 8f, FontStyle.Bold); bAu.SetBounds(740, 84, 76, 22); bAu.Visible = false;
        Panel bodyBg = new Panel(); bodyBg.SetBounds(16, 112, 864, 170); bodyBg.BackColor = Color.FromArgb(14, 20, 29);
        TextBox bodyBox = new TextBox(); bodyBox.Multiline = true; bodyBox.ReadOnly = true; bodyBox.ScrollBars = ScrollBars.Vertical; bodyBox.BorderStyle = BorderStyle.None; bodyBox.BackColor = Color.FromArgb(14, 20, 29); bodyBox.ForeColor = Color.FromArgb(206, 222, 238); bodyBox.Font = new Font("Microsoft YaHei", 9.5f); bodyBox.SetBounds(26, 122, 844, 150);
        Label lR = AcLabel("回复", 16, 344, 400, 20, 9f, true, Color.FromArgb(139, 168, 196));
        Panel list = new Panel(); list.SetBounds(16, 366, 864, 228); list.BackColor = Color.FromArgb(9, 14, 21); list.AutoScroll = true; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        TextBox tIn = new TextBox(); tIn.Multiline = true; tIn.BackColor = Color.FromArgb(16, 24, 34); tIn.ForeColor = Color.FromArgb(226, 235, 246); tIn.BorderStyle = BorderStyle.FixedSingle; tIn.Font = new Font("Microsoft YaHei", 9f); tIn.SetBounds(16, 642, 700, 56);
        Panel emoBar = new Panel(); emoBar.SetBounds(16, 600, 700, 30); emoBar.BackColor = Color.FromArgb(9, 14, 21);
        // Twelve emoji pills at a 58 px stride: the last starts at 11×58 = 638 and ends at 690,
        // inside the 700 px bar.
        string[] em = new string[] { "😀", "😁", "😂", "😊", "😍", "😎", "👍", "🔥", "🎉", "❤️", "💪", "🏆" };
        for (int i = 0; i < em.Length; i++)
        {
            Pill pe = new Pill(Color.FromArgb(20, 29, 40), Color.FromArgb(36, 50, 68), true, Color.FromArgb(9, 14, 21));
            pe.Text = em[i]; pe.Font = new Font("Microsoft YaHei", 10f);
            pe.SetBounds(i * 58, 0, 52, 28);
            // The emoji is copied into a per-iteration local because the for variable i is shared
            // by all closures; capturing i would make every click read em[12] and throw.
            string em2 = em[i];
            // Inserts at the caret without replacing any selection, then puts the caret after the
            // insert. Example: text "ab", caret 1, 🔥 gives "a🔥b" and caret 3, because that emoji
            // is two UTF-16 chars.
            pe.Click += delegate { int p = tIn.SelectionStart; string s = tIn.Text; tIn.Text = s.Substring(0, p) + em2 + s.Substring(p); tIn.SelectionStart = p + em2.Length; tIn.Focus(); };
            emoBar.Controls.Add(pe);
        }
        Pill bSend = new Pill(Accent2, Accent, false, BgDark); bSend.Text = "发送回复"; bSend.SetBounds(728, 642, 150, 56);
        Label mM = AcLabel("", 16, 700, 700, 24, 8.4f, false, Color.FromArgb(255, 120, 120));

        Dictionary<string, object> thr = null;
        // Declared null first so closures created inside reload (the like buttons, the tools bar)
        // can call reload recursively.
        Action reload = null;
        // Kept outside reload so the previous add-friend handler can be unhooked before a new one
        // is attached.
        EventHandler auClick = null;
        reload = delegate
        {
            // On a failed or not-ok response only the title changes; the rest of the view and the
            // tools bar keep their previous content.
            Dictionary<string, object> d = Obj(Api("forum_view", "id=" + id));
            if (d == null || Jsn.S(d, "ok") != "true")
            {
                lT.Text = "帖子不存在或已被删除";
                return;
            }
            thr = Jsn.D(d["thread"]);
            List<object> posts = Jsn.A(d["posts"]);
            // Display name prefers game_nick and falls back to nick when game_nick is empty.
            string nick = Jsn.S(thr, "game_nick"); if (nick.Length == 0) nick = Jsn.S(thr, "nick");
            lT.Text = FrmFlags(thr) + Jsn.S(thr, "title");
            lM.Text = Jsn.S(d, "board_name") + " · " + FrmRoleCn(Jsn.S(thr, "role")) + " " + nick + " · " + Jsn.S(thr, "ts") + " · " + Jsn.I(thr, "views") + " 浏览 · " + Jsn.I(thr, "likes") + " 赞";
            int tuid = Jsn.I(thr, "uid");
            // The add-friend pill is moved to the left edge and the meta line shifted right to
            // x=100 to make room, overriding the initial bounds.
            bAu.SetBounds(16, 84, 76, 22);
            lM.Left = 100; lM.Width = 760;
            bool iMine = (Jsn.S(thr, "mine") == "1");
            HashSet<int> friends = new HashSet<int>();
            // A failed friend-list request is swallowed and leaves the set empty, so the author is
            // then offered as not yet a friend.
            try
            {
                Dictionary<string, object> fl = Obj(Api("friend_list", ""));
                List<object> fa = Jsn.A(fl != null && fl.ContainsKey("friends") ? fl["friends"] : null);
                if (fa != null) foreach (object vv in fa) { Dictionary<string, object> fd = Jsn.D(vv); if (fd != null) friends.Add(Jsn.I(fd, "id")); }
            }
            catch { }
            // Checks run in order: no author uid hides the pill, the viewer's own thread shows a
            // disabled self label, an existing friend shows a disabled friend label, and only
            // otherwise is the pill clickable.
            if (tuid <= 0) bAu.Visible = false;
            else if (iMine) { bAu.Text = "我自己"; bAu.Visible = true; bAu.Enabled = false; }
            else if (friends.Contains(tuid)) { bAu.Text = "已是好友"; bAu.Visible = true; bAu.Enabled = false; }
            else
            {
                bAu.Text = "加好友"; bAu.Visible = true; bAu.Enabled = true;
                // Without this removal each reload would stack another handler, and one click
                // would send several friend_add requests.
                if (auClick != null) bAu.Click -= auClick;
                auClick = delegate
                {
                    Dictionary<string, object> rr = Obj(Api("friend_add", "user_id=" + tuid));
                    // Success disables the pill and shows a green confirmation naming the author;
                    // failure shows the server's msg in red.
                    if (Jsn.S(rr, "ok") == "true") { bAu.Text = "已申请"; bAu.Enabled = false; mM.ForeColor = Color.FromArgb(124, 247, 198); mM.Text = "已向 " + nick + " 发送好友申请"; }
                    else { mM.ForeColor = Color.FromArgb(255, 120, 120); mM.Text = Jsn.S(rr, "msg"); }
                };
                bAu.Click += auClick;
            }
            bodyBox.Text = Jsn.S(thr, "body");
            lR.Text = "回复（" + (posts == null ? 0 : posts.Count) + "）" + (Jsn.S(thr, "locked") == "1" ? " · 已锁帖，不能回复" : "");
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            HashSet<int> friends2 = new HashSet<int>();
            // A second friend-list fetch feeds the reply rows, again yielding an empty set if the
            // request fails.
            try { Dictionary<string, object> fl = Obj(Api("friend_list", "")); List<object> fa = Jsn.A(fl != null && fl.ContainsKey("friends") ? fl["friends"] : null); if (fa != null) foreach (object vv in fa) { Dictionary<string, object> fd = Jsn.D(vv); if (fd != null) friends2.Add(Jsn.I(fd, "id")); } } catch { }
            // ly is the next row's top and rownum drives striping. Rows are 66 px high at a 70 px
            // stride: three replies sit at 4, 74 and 144, leaving ly at 214.
            int ly = 4, rownum = 0;
            if (posts != null) foreach (object v in posts)
            {
                Dictionary<string, object> p = Jsn.D(v);
                // Entries that are not objects are skipped without using a position or a stripe.
                if (p == null) continue;
                Panel row = new Panel(); row.SetBounds(4, ly, 840, 66);
                row.BackColor = (rownum % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                string rn = Jsn.S(p, "game_nick"); if (rn.Length == 0) rn = Jsn.S(p, "nick");
                Label lRInfo = AcLabel(FrmRoleCn(Jsn.S(p, "role")) + " " + rn + " · " + Jsn.S(p, "ts") + " · " + Jsn.I(p, "likes") + " 赞", 10, 4, 700, 16, 7.4f, false, FrmRoleCol(Jsn.S(p, "role")));
                Label lBody = AcLabel(Jsn.S(p, "body"), 10, 20, 690, 42, 8.4f, false, Color.FromArgb(214, 228, 244));
                lRInfo.BackColor = row.BackColor; lBody.BackColor = row.BackColor;
                row.Controls.Add(lRInfo); row.Controls.Add(lBody);
                int pid = Jsn.I(p, "id");
                int rpuid = Jsn.I(p, "uid");
                // The per-reply friend pill appears only when the reply has an author uid; the
                // info label then shifts right to x=88 and narrows to 620.
                if (rpuid > 0)
                {
                    bool rMine = (Jsn.S(p, "mine") == "1");
                    bool rIsFriend = friends2.Contains(rpuid);
                    Pill bF = new Pill(Color.FromArgb(18, 40, 42), Color.FromArgb(48, 108, 104), true, row.BackColor);
                    bF.SetBounds(6, 2, 76, 22); lRInfo.Left = 88; lRInfo.Width = 620;
                    if (rMine) { bF.Text = "我自己"; bF.Enabled = false; }
                    else if (rIsFriend) { bF.Text = "已是好友"; bF.Enabled = false; }
                    else
                    {
                        bF.Text = "加好友";
                        bF.Click += delegate
                        {
                            Dictionary<string, object> rr = Obj(Api("friend_add", "user_id=" + rpuid));
                            if (Jsn.S(rr, "ok") == "true")
                            {
                                // When the server reports an existing friendship or a pending
                                // request the pill reads as already friends and stays enabled;
                                // otherwise it reads as applied and is disabled. Both cases show
                                // the same green message.
                                bool already = (Jsn.S(rr, "already") == "1") || (Jsn.S(rr, "pending") == "1");
                                bF.Text = already ? "已是好友" : "已申请"; if (!already) bF.Enabled = false;
                                mM.ForeColor = Color.FromArgb(124, 247, 198);
                                mM.Text = "已向 " + rn + " 发送好友申请";
                            }
                            else
                            {
                                mM.ForeColor = Color.FromArgb(255, 120, 120);
                                mM.Text = Jsn.S(rr, "msg");
                            }
                        };
                    }
                    row.Controls.Add(bF);
                }
                Pill bL = new Pill(Color.FromArgb(20, 28, 40), Color.FromArgb(32, 44, 60), true, row.BackColor);
                bL.Text = (Jsn.S(p, "liked") == "1" ? "已赞" : "赞"); bL.SetBounds(732, 16, 56, 32);
                // The like is toggled on the server and the whole view is rebuilt, which disposes
                // this row together with its button.
                bL.Click += delegate { Api("forum_like", "kind=post&id=" + pid); reload(); };
                row.Controls.Add(bL);
                list.Controls.Add(row);
                ly += 70; rownum++;
            }
            // A placeholder label is shown when no reply produced a row.
            if (rownum == 0)
            { Label le = AcLabel("还没有人回复，来说两句", 12, 16, 600, 22, 8.6f, false, Color.FromArgb(126, 146, 172)); list.Controls.Add(le); }
            // Sets the scroll extent from the last row, e.g. 214 + 6 = 220 for three replies, so
            // the panel scrolls vertically only.
            list.AutoScrollMinSize = new Size(0, ly + 6);
            // Rebuilt on every reload with the fresh response, so toggle labels such as pin or
            // lock match the current server state.
            BuildThreadTools(f, d, thr, id, reload, after);
        };
        bSend.Click += delegate
        {
            // The reply is trimmed and URL-escaped; empty text is still sent, and the server
            // decides whether to accept it.
            string r = Api("forum_reply", "id=" + id + "&body=" + Uri.EscapeDataString(tIn.Text.Trim()));
            Dictionary<string, object> jo = Obj(r);
            // On success the input and message are cleared, the view reloads, and only then is the
            // caller notified.
            if (Jsn.S(jo, "ok") == "true") { tIn.Text = ""; mM.Text = ""; reload(); if (after != null) after(); }
            else mM.Text = Jsn.S(jo, "msg");
        };
        // Add order sets z-order: controls added earlier are drawn in front, so bodyBox sits above
        // its bodyBg backdrop.
        f.Controls.Add(lT); f.Controls.Add(lM); f.Controls.Add(bodyBox); f.Controls.Add(bodyBg); f.Controls.Add(lR); f.Controls.Add(bAu); f.Controls.Add(list); f.Controls.Add(emoBar); f.Controls.Add(tIn); f.Controls.Add(bSend); f.Controls.Add(mM);
        // The first load runs before ShowDialog, so the window opens already filled.
        reload();
        // Exceptions from showing or disposing are swallowed, and the form is disposed however the
        // dialog ends.
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    /// <summary>
    /// Replaces the action bar inside form f. d supplies me_role, t is the thread object, and
    /// reload and after are passed on to the handlers.
    /// </summary>
    static void BuildThreadTools(Form f, Dictionary<string, object> d, Dictionary<string, object> t, int id, Action reload, Action after)
    {
        // 帖子操作条（编辑 / 加精 / 置顶 / 锁帖 / 删除）
        Control old = null;
        // The old bar is located by its Name, then removed and disposed, so repeated reloads never
        // leave stacked bars.
        foreach (Control c in f.Controls) if (c.Name == "tools") { old = c; break; }
        if (old != null) { f.Controls.Remove(old); old.Dispose(); }

        Panel bar = new Panel(); bar.Name = "tools"; bar.SetBounds(16, 294, 864, 42); bar.BackColor = Color.FromArgb(9, 14, 21);
        string myRole = Jsn.S(d, "me_role");
        // owner and super count as staff and get the pin, digest and lock tools; only owner also
        // gets delete and ban.
        bool isStaff = (myRole == "owner" || myRole == "super");
        bool isOwner = (myRole == "owner");
        // xx is the running x position, and each pill advances it by its width plus 10. With every
        // pill shown, the ban pill starts at 672 and ends at 782, inside the 864 px bar.
        int xx = 0;

        // —— 点赞
        {
            Pill pb = new Pill(Color.FromArgb(20, 36, 48), Color.FromArgb(28, 56, 72), true, Launcher.BgDark);
            pb.Text = (Jsn.S(t, "liked") == "1") ? "已点赞" : "点赞";
            pb.SetBounds(xx, 0, 90, 38); xx += 100;
            pb.Click += delegate { Api("forum_like", "kind=thread&id=" + id); reload(); };
            bar.Controls.Add(pb);
        }
        // —— 举报
        {
            Pill pr = new Pill(Color.FromArgb(40, 30, 20), Color.FromArgb(58, 42, 26), true, Launcher.BgDark);
            pr.Text = "举报"; pr.SetBounds(xx, 0, 80, 38); xx += 90;
            // pid 0 marks a report against the thread itself rather than a reply.
            pr.Click += delegate { ForumReportDlg(f, id, 0); };
            bar.Controls.Add(pr);
        }
        // —— 编辑（作者本人或管理员）
        if (Jsn.S(t, "mine") == "1" || isStaff)
        {
            Pill pe = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Launcher.BgDark);
            pe.Text = "编辑"; pe.SetBounds(xx, 0, 80, 38); xx += 90;
            // kind 0 edits the thread with its title. reload is passed as the edit dialog's
            // callback, so a save refreshes this view rather than the caller's.
            pe.Click += delegate { ForumEditDlg(f, 0, id, Jsn.S(t, "title"), Jsn.S(t, "body"), reload); };
            bar.Controls.Add(pe);
        }
        // —— 管理员工具（置顶 / 加精 / 锁帖；服主另有删帖 / 禁言作者）
        if (isStaff)
        {
            Pill pp = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Launcher.BgDark);
            pp.Text = (Jsn.S(t, "pinned") == "1") ? "取消置顶" : "置顶";
            pp.SetBounds(xx, 0, 96, 38); xx += 106;
            // The op comes from t as captured when the bar was built; each reload rebuilds the
            // bar, so it matches the last loaded state. reload runs before any error toast, and
            // after runs even when the server refuses.
            pp.Click += delegate { var rr = Obj(Api("forum_mod", "id=" + id + "&op=" + (Jsn.S(t, "pinned") == "1" ? "unpin" : "pin"))); reload(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); if (after != null) after(); };
            bar.Controls.Add(pp);

            Pill pg = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Launcher.BgDark);
            pg.Text = (Jsn.S(t, "digest") == "1") ? "取消加精" : "加精";
            pg.SetBounds(xx, 0, 96, 38); xx += 106;
            pg.Click += delegate { var rr = Obj(Api("forum_mod", "id=" + id + "&op=" + (Jsn.S(t, "digest") == "1" ? "undigest" : "digest"))); reload(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); if (after != null) after(); };
            bar.Controls.Add(pg);

            Pill pl = new Pill(Color.FromArgb(22, 33, 45), Color.FromArgb(34, 52, 70), true, Launcher.BgDark);
            pl.Text = (Jsn.S(t, "locked") == "1") ? "解锁" : "锁帖";
            pl.SetBounds(xx, 0, 80, 38); xx += 90;
            // Unlike pin and digest, locking does not call after.
            pl.Click += delegate { var rr = Obj(Api("forum_mod", "id=" + id + "&op=" + (Jsn.S(t, "locked") == "1" ? "unlock" : "lock"))); reload(); if (Jsn.S(rr, "ok") != "true") Toast(f, Jsn.S(rr, "msg"), false); };
            bar.Controls.Add(pl);
        }
        if (isOwner)
        {
            Pill pd = new Pill(Color.FromArgb(196, 52, 66), Color.FromArgb(244, 92, 108), false, Launcher.BgDark);
            pd.Text = "删帖"; pd.Font = new Font("Microsoft YaHei", 9.4f, FontStyle.Bold);
            pd.SetBounds(xx, 0, 80, 38); xx += 90;
            pd.Click += delegate
            {
                // Returns at once if the confirmation is declined, sending nothing.
                if (!ConfirmDlg(f, "删除帖子", "确定删掉这个帖子？玩家将看不到，管理员可在后台恢复。", "确认删除")) return;
                var rr = Obj(Api("forum_mod", "id=" + id + "&op=del"));
                // A refusal shows the server's msg and the dialog stays. Otherwise the toast shows,
                // the dialog closes, and then the caller is notified.
                if (Jsn.S(rr, "ok") != "true") { Toast(f, Jsn.S(rr, "msg"), false); return; }
                Toast(f, "已删除", true); f.Close(); if (after != null) after();
            };
            bar.Controls.Add(pd);
            Pill pb2 = new Pill(Color.FromArgb(196, 52, 66), Color.FromArgb(244, 92, 108), false, Launcher.BgDark);
            pb2.Text = "禁言作者"; pb2.Font = new Font("Microsoft YaHei", 9.4f, FontStyle.Bold);
            pb2.SetBounds(xx, 0, 110, 38); xx += 120;
            // The author uid is read once when the bar is built and passed to the ban dialog
            // together with reload.
            int authorUid = Jsn.I(t, "uid");
            pb2.Click += delegate { ForumBanDlg(f, authorUid, reload); };
            bar.Controls.Add(pb2);
        }
        f.Controls.Add(bar);
        // A newly added control goes to the back of the z-order, so the bar is raised explicitly.
        bar.BringToFront();
    }

    /// <summary>
    /// tid is the thread and pid the reply, with pid 0 meaning the thread. On success the toast
    /// goes to parent because f is closing.
    /// </summary>
    static void ForumReportDlg(Form parent, int tid, int pid)
    {
        Form f = AcForm("举报", 560, 360); MakeDraggable(f);
        Label t0 = AcLabel("写清楚哪里违规（外挂 / 骂人 / 广告 / 诈骗等），服主会在后台看到并处理。", 16, 54, 528, 40, 8.6f, false, Color.FromArgb(150, 168, 190));
        TextBox t = AcInput(16, 96, 528, 160); t.Multiline = true;
        Label tMsg = AcLabel("", 16, 264, 528, 30, 8.4f, false, Color.FromArgb(255, 120, 120));
        Pill pOK = new Pill(Accent2, Accent, false, BgDark); pOK.Text = "提交举报"; pOK.SetBounds(16, 300, 250, 42);
        Pill pNO = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark); pNO.Text = "取消"; pNO.SetBounds(294, 300, 250, 42);
        pOK.Click += delegate
        {
            // The reason is trimmed and URL-escaped; the server validates it and any refusal text
            // appears in tMsg while the dialog stays open.
            Dictionary<string, object> d = Obj(Api("forum_report", "tid=" + tid + "&pid=" + pid + "&reason=" + Uri.EscapeDataString(t.Text.Trim())));
            if (Jsn.S(d, "ok") == "true") { Toast(parent, "已提交举报", true); f.Close(); }
            else tMsg.Text = Jsn.S(d, "msg");
        };
        pNO.Click += delegate { f.Close(); };
        f.Controls.Add(t0); f.Controls.Add(t); f.Controls.Add(tMsg); f.Controls.Add(pOK); f.Controls.Add(pNO);
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    /// <summary>
    /// kind 0 edits a thread and shows a title field; any other kind edits a post with only a body.
    /// after runs only after a successful save.
    /// </summary>
    static void ForumEditDlg(Form parent, int kind, int id, string title, string body, Action after)
    {
        Form f = AcForm("编辑", 700, 640); MakeDraggable(f);
        TextBox tT = null;
        int y0 = 60;
        if (kind == 0)
        {
            AcLabel("标题", 16, 54, 200, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
            tT = AcInput(16, 74, 664, 32); tT.Text = title;
            // With a title field the body label and box move down 60 px, and the box is 60 px shorter.
            y0 = 60 + 60;
        }
        Label lB = AcLabel("内容", 16, y0, 200, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        // The box's bottom edge stays at 510 in both layouts: y0 120 gives top 140 and height 370,
        // and y0 60 gives top 80 and height 430.
        TextBox tB = new TextBox(); tB.Multiline = true; tB.ScrollBars = ScrollBars.Vertical; tB.BackColor = Color.FromArgb(16, 24, 34); tB.ForeColor = Color.FromArgb(226, 235, 246); tB.BorderStyle = BorderStyle.FixedSingle; tB.Font = new Font("Microsoft YaHei", 9.5f); tB.SetBounds(16, y0 + 20, 664, 490 - y0); tB.Text = body;
        Label tM = AcLabel("", 16, 530, 664, 30, 8.8f, false, Color.FromArgb(255, 120, 120));
        Pill pOK = new Pill(Accent2, Accent, false, Launcher.BgDark); pOK.Text = "保存"; pOK.SetBounds(16, 566, 300, 44);
        Pill pNO = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, Launcher.BgDark); pNO.Text = "取消"; pNO.SetBounds(340, 566, 340, 44);
        pOK.Click += delegate
        {
            string qs = "kind=" + (kind == 0 ? "thread" : "post") + "&id=" + id + "&body=" + Uri.EscapeDataString(tB.Text.Trim());
            // The title is sent only for threads, the only case where tT was created.
            if (kind == 0) qs += "&title=" + Uri.EscapeDataString(tT.Text.Trim());
            string r = Api("forum_edit", qs);
            Dictionary<string, object> jo = Obj(r);
            // On success the toast goes to parent, f closes, and then after runs.
            if (Jsn.S(jo, "ok") == "true") { Toast(parent, "已保存", true); f.Close(); if (after != null) after(); }
            else tM.Text = Jsn.S(jo, "msg");
        };
        pNO.Click += delegate { f.Close(); };
        f.Controls.Add(lB); f.Controls.Add(tB); f.Controls.Add(tM); f.Controls.Add(pOK); f.Controls.Add(pNO);
        // The title label and field are added only when the title field exists.
        if (tT != null) { f.Controls.Add(AcLabel("标题", 16, 54, 200, 18, 8.4f, false, Color.FromArgb(139, 152, 177))); f.Controls.Add(tT); }
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }
}
