/*
 * Builds the friends page inside the launcher's body panel: three tab buttons on top and one
 * shared sub panel below, which the subGo lambda empties and refills for the chosen tab (friends
 * and requests, messages, or friend settings). Each tab fetches its data through Api when it is
 * built and reads the reply with Obj and the Jsn helpers. Every action that changes server state
 * calls onChanged, rebuilds the tab through subGo, and only then writes its result to the shared
 * msg label. The label has to be written last because subGo blanks it at the start.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

partial class Launcher {
    static void FriendsPage(Form f, Panel body, Label msg, Action onChanged) {
        // 清掉上一次打开时留下的子面板（否则每打开一次就叠一层）
        body.Controls.Clear();
        // The body is resized on every call, so the page has the same layout whichever page used
        // the panel before.
        body.SetBounds(162, 118, 716, 592);
        // The three tab buttons are 180 wide and 6 apart (x = 0, 186, 372), and they share one
        // colour for both of their colour arguments.
        Pill sbA = new Pill(Color.FromArgb(20,28,38), Color.FromArgb(20,28,38), true, BgDark); sbA.Text = "好友列表"; sbA.SetBounds(0, 0, 180, 34);
        Pill sbB = new Pill(Color.FromArgb(20,28,38), Color.FromArgb(20,28,38), true, BgDark); sbB.Text = "我的消息"; sbB.SetBounds(186, 0, 180, 34);
        Pill sbC = new Pill(Color.FromArgb(20,28,38), Color.FromArgb(20,28,38), true, BgDark); sbC.Text = "好友设置"; sbC.SetBounds(372, 0, 180, 34);
        body.Controls.Add(sbA); body.Controls.Add(sbB); body.Controls.Add(sbC);
        // The single host for whichever tab is shown, placed 44 px down, below the tab row.
        Panel sub = new Panel();
        sub.SetBounds(0, 44, 712, 544);
        sub.BackColor = body.BackColor;
        // Factory for the small buttons inside tabs, so every row and action button gets the same
        // colours and font; callers may still override Font or ForeColor afterwards.
        Func<string,int,int,int,int,Pill> SBtn = (txt,x,y,w,h) => {
            Pill b = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(40, 56, 74), true, BgDark);
            b.Text = txt; b.SetBounds(x, y, w, h); b.Font = new Font("Microsoft YaHei", 8.2f);
            return b;
        };

        // Assigned null first so the lambda below can call itself, which C# does not allow while
        // the variable is still unassigned; row buttons call subGo(0) to redraw the tab they sit
        // in.
        Action<int> subGo = null;
        subGo = (k) => {
            while (sub.Controls.Count > 0) sub.Controls[0].Dispose();
            // Blanks the status line on every tab switch or rebuild, which is why every handler
            // below sets msg only after calling subGo.
            msg.Text = "";
            if (k == 0) {
                // ---- 加好友 + 好友列表 + 申请 ----
                var prof = Obj(Api("profile_get", ""));
                int myId = Jsn.I(prof, "id");
                var lName = AcLabel("我的 ID：" + myId + "（把这串数字发给好友，他搜 ID 就能加你）", 0, 0, 712, 18, 8.3f, false, Color.FromArgb(124, 170, 200));
                var tbQ = AcInput(0, 22, 244, 30);
                var bSearch = SBtn("搜玩家", 250, 22, 146, 32);
                // resHost shows a single search result; fHost, gHost and rHost are scrolling lists
                // for friends, gift logs and requests, stacked at fixed y offsets down to 544.
                var resHost = new Panel(); resHost.SetBounds(0, 62, 712, 70); resHost.BackColor = sub.BackColor;
                var lF = AcLabel("我的好友（点这一行看 TA 的资料）", 0, 128, 712, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
                var fHost = new Panel(); fHost.SetBounds(0, 148, 712, 208); fHost.BackColor = sub.BackColor; fHost.AutoScroll = true;
                var lG = AcLabel("最近的赠送", 0, 364, 712, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
                var gHost = new Panel(); gHost.SetBounds(0, 384, 712, 88); gHost.BackColor = sub.BackColor; gHost.AutoScroll = true;
                var lR = AcLabel("收到的申请 / 待我处理", 0, 480, 712, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
                var rHost = new Panel(); rHost.SetBounds(0, 500, 712, 44); rHost.BackColor = sub.BackColor; rHost.AutoScroll = true;
                sub.Controls.Add(lName); sub.Controls.Add(tbQ); sub.Controls.Add(bSearch);
                sub.Controls.Add(resHost); sub.Controls.Add(lF); sub.Controls.Add(fHost); sub.Controls.Add(lG); sub.Controls.Add(gHost);
                sub.Controls.Add(lR); sub.Controls.Add(rHost);

                Action load = null;
                // Fills the three lists in order from three separate requests: friend_list,
                // gift_log, friend_req_list.
                load = () => {
                    fHost.Controls.Clear();
                    var fr = Obj(Api("friend_list", ""));
                    // A missing reply or a missing "friends" key passes null to Jsn.A, and the
                    // null check on the next lines then leaves the list empty.
                    var friends = Jsn.A(fr != null && fr.ContainsKey("friends") ? fr["friends"] : null);
                    int n = 0;
                    if (friends != null) foreach (var fv in friends) {
                        var fd = Jsn.D(fv); if (fd == null) continue;
                        int fid = Jsn.I(fd, "id");
                        // Shows the in-game nickname, falling back to the account nickname when it
                        // is empty.
                        string fgame = Jsn.S(fd, "game_nick"); if (fgame.Length == 0) fgame = Jsn.S(fd, "nick");
                        int unread = Jsn.I(fd, "unread");
                        // Rows are 48 high on a 52 pitch, leaving a 4 px gap; the third friend (n
                        // = 2) starts at y = 104. Even rows and odd rows get slightly different
                        // shades.
                        Panel row = new Panel(); row.SetBounds(0, n * 52, 712, 48);
                        row.BackColor = (n % 2 == 0) ? Color.FromArgb(15, 23, 33) : Color.FromArgb(12, 19, 27);
                        row.Cursor = Cursors.Hand;
                        string favf = Jsn.S(fd, "avatar");
                        var favb = new PictureBox();
                        favb.SetBounds(10, 8, 32, 32); favb.SizeMode = PictureBoxSizeMode.Zoom;
                        favb.BackColor = row.BackColor;
                        favb.Image = AvBitmap(favf, 32, fgame, AvLoad(favf));
                        bool fon = Jsn.I(fd, "online") == 1;
                        var dot = new BreathDot(fon, row.BackColor); dot.SetBounds(48, 12, 13, 13);
                        // An unread count above zero is appended as a badge, e.g. "Name  ●3"; zero
                        // adds nothing.
                        var lnm = AcLabel(fgame + (unread > 0 ? "  ●" + unread : ""), 65, 4, 300, 20, 9.5f, true, Color.FromArgb(232, 240, 249));
                        lnm.BackColor = row.BackColor;
                        string fst = Jsn.S(fd, "pstatus"); string fmp = Jsn.S(fd, "pmap"); int fmin = Jsn.I(fd, "mins");
                        // Offline always wins, then "game" with a non-empty map, then "busy", else
                        // plain online. The map is cut to its first 14 characters, and minutes are
                        // added only when above zero, e.g. a 20-character map with mins = 5 shows
                        // 14 characters then " · 5 分钟".
                        string lineSt = !fon ? "离线 · ID #" + fid
                                            : (fst == "game" && fmp.Length > 0)
                                                ? "游戏中 · " + (fmp.Length > 14 ? fmp.Substring(0, 14) : fmp) + (fmin > 0 ? " · " + fmin + " 分钟" : "")
                                            : (fst == "busy")
                                                ? "忙碌 · ID #" + fid
                                            : "在线 · ID #" + fid;
                        // Colour follows the same cases: red when offline, amber when online and
                        // busy, green for any other online state.
                        var lid = AcLabel(lineSt, 65, 24, 300, 16, 7.1f, false, fon ? (fst == "busy" ? Color.FromArgb(240, 200, 120) : Color.FromArgb(96, 222, 156)) : Color.FromArgb(232, 108, 116));
                        lid.BackColor = row.BackColor;
                        var bProf = SBtn("资料", 504, 9, 54, 30); bProf.Font = new Font("Microsoft YaHei", 8.2f); bProf.ForeColor = Color.FromArgb(150, 210, 240);
                        var bChat = SBtn("聊天", 562, 9, 50, 30);
                        var bGift = SBtn("赠送", 616, 9, 52, 30);
                        var bDel = SBtn("删", 672, 9, 30, 30); bDel.Text = "删";
                        // The handlers below close over these copies of the id and display name.
                        int fId = fid; string fName = fgame;
                        // The row and both of its labels share one handler, so a click anywhere on
                        // the text opens the profile card, not just a click on the row background.
                        EventHandler rowClick = (a, b) => ShowUserCard(f, fId);   // 点好友行看 TA 的资料
                        row.Click += rowClick; lnm.Click += rowClick; lid.Click += rowClick;
                        bProf.Click += (a, b) => ShowUserCard(f, fId);
                        // After the chat dialog returns, the tab is rebuilt so the unread badge
                        // and the list reflect what was read.
                        bChat.Click += (a, b) => { ChatDlg(f, fId, fName); if (onChanged != null) onChanged(); subGo(0); };
                        bGift.Click += (a, b) => {
                            string res = FriendGift(f, fId, fName);
                            // FriendGift signals success with a "1|" prefix, and the rest of the
                            // string is the message to show; any other result leaves the page
                            // untouched.
                            if (res.StartsWith("1|")) {
                                string txt = res.Substring(2);
                                if (onChanged != null) onChanged();
                                subGo(0);
                                msg.ForeColor = Color.FromArgb(124, 247, 198); msg.Text = txt; Toast(f, txt, true);
                            }
                        };
                        bDel.Click += (a, b) => {
                            // Nothing is sent unless the confirmation dialog returns true.
                            if (!ConfirmDlg(f, "删除好友", "真的要删除好友「" + fName + "」吗？\r\n删除后对方的聊天记录还在，但要重新加好友才能再发消息、送道具。", "确定删除")) { return; }
                            string raw = Api("friend_del", "id=" + fId);
                            var rs = Obj(raw);
                            // Success counts only when the reply's ok field reads exactly "true";
                            // anything else, including a reply that could not be parsed, shows the
                            // server's msg text in red.
                            bool ok = Jsn.S(rs, "ok") == "true";
                            if (onChanged != null) onChanged();
                            // The rebuild disposes this row and its button, but msg lives outside
                            // sub, so writing it afterwards is fine.
                            subGo(0);
                            msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                            msg.Text = ok ? "已删除好友 " + fName : Jsn.S(rs, "msg");
                            // The status line sits under the page body, so the outcome is also toasted, as the gift's is.
                            Toast(f, msg.Text, ok);
                        };
                        row.Controls.Add(favb); row.Controls.Add(dot); row.Controls.Add(lnm); row.Controls.Add(lid);
                        row.Controls.Add(bProf); row.Controls.Add(bChat); row.Controls.Add(bGift); row.Controls.Add(bDel);
                        fHost.Controls.Add(row); n++;
                    }
                    if (n == 0) fHost.Controls.Add(AcLabel("还没有好友：在上面搜玩家的 ID，点「搜玩家」再加他", 8, 6, 660, 40, 9f, false, Color.FromArgb(126, 146, 172)));
                    // The heading is rewritten with the count actually added, so skipped
                    // non-object entries are not counted.
                    lF.Text = "我的好友（" + n + "）　点这一行看 TA 的资料";

                    // 赠送记录（送出/收到）
                    gHost.Controls.Clear();
                    var gl = Obj(Api("gift_log", ""));
                    var gifts = Jsn.A(gl != null && gl.ContainsKey("logs") ? gl["logs"] : null);
                    int gn = 0;
                    if (gifts != null) foreach (var gv in gifts) {
                        var gd = Jsn.D(gv); if (gd == null) continue;
                        // Only kind "gift_out" counts as sent; every other kind is shown as
                        // received.
                        bool gout = Jsn.S(gd, "kind") == "gift_out";
                        // Each log entry takes 26 px, with the note at 2 + gn*26 and its timestamp
                        // just below at 16 + gn*26.
                        var gLine = AcLabel((gout ? "送出  " : "收到  ") + Jsn.S(gd, "note"), 6, 2 + gn * 26, 660, 16, 8.2f, false,
                                           gout ? Color.FromArgb(150, 200, 240) : Color.FromArgb(124, 247, 198));
                        gHost.Controls.Add(gLine);
                        var gTime = AcLabel(Jsn.S(gd, "ts"), 6, 16 + gn * 26, 660, 14, 7.2f, false, Color.FromArgb(96, 112, 134));
                        gHost.Controls.Add(gTime);
                        gn++;
                    }
                    if (gn == 0) gHost.Controls.Add(AcLabel("还没有赠送记录：在好友行点「赠送」送币或道具给 TA", 6, 4, 660, 18, 8.2f, false, Color.FromArgb(126, 146, 172)));
                    // The count suffix appears only when there is at least one entry.
                    lG.Text = "最近的赠送" + (gn > 0 ? "（" + gn + " 条）" : "");

                    // 申请
                    rHost.Controls.Clear();
                    var rq = Obj(Api("friend_req_list", ""));
                    var inc = Jsn.A(rq != null && rq.ContainsKey("incoming") ? rq["incoming"] : null);
                    int rn = 0;
                    int outN = 0;
                    if (inc != null) foreach (var rv in inc) {
                        var rd = Jsn.D(rv); if (rd == null) continue;
                        int rid = Jsn.I(rd, "id");
                        string rgame = Jsn.S(rd, "game_nick");
                        // Each incoming request takes a 42 px band with the name, the sender's ID
                        // and time, and accept/reject buttons.
                        var rInfo = AcLabel(rgame + " 想加你为好友", 8, 4 + rn * 42, 420, 18, 9f, true, Color.FromArgb(232, 240, 249));
                        var rWho = AcLabel("ID #" + Jsn.S(rd, "from_id") + " · " + Jsn.S(rd, "ts"), 8, 22 + rn * 42, 420, 16, 7.6f, false, Color.FromArgb(126, 146, 172));
                        var bYes = SBtn("同意", 540, 6 + rn * 42, 76, 30);
                        var bNo = SBtn("拒绝", 622, 6 + rn * 42, 80, 30);
                        // Accepting sends accept=1 and colours the server's message green or red
                        // by the ok field.
                        bYes.Click += (a, b) => { string raw = Api("friend_req_respond", "id=" + rid + "&accept=1"); var rs = Obj(raw); bool ok = Jsn.S(rs, "ok") == "true"; if (onChanged != null) onChanged(); subGo(0); msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120); msg.Text = Jsn.S(rs, "msg"); };
                        // Rejecting sends accept=0 and shows the reply's message in a neutral
                        // colour without checking ok.
                        bNo.Click  += (a, b) => { string raw = Api("friend_req_respond", "id=" + rid + "&accept=0"); if (onChanged != null) onChanged(); subGo(0); msg.ForeColor = Color.FromArgb(180, 196, 214); msg.Text = Jsn.S(Obj(raw), "msg"); };
                        rHost.Controls.Add(rInfo); rHost.Controls.Add(rWho); rHost.Controls.Add(bYes); rHost.Controls.Add(bNo);
                        rn++;
                    }
                    var outg = Jsn.A(rq != null && rq.ContainsKey("outgoing") ? rq["outgoing"] : null);
                    if (outg != null) foreach (var rv in outg) {
                        var rd = Jsn.D(rv); if (rd == null) continue;
                        // Outgoing notes continue after the incoming ones with one empty band
                        // between them: with rn = 2 the first note sits at 4 + 3*42 = 130.
                        var lnote = AcLabel("已发送申请给 " + Jsn.S(rd, "game_nick") + "，等对方同意", 8, 4 + (rn + outN + 1) * 42, 660, 18, 8.4f, false, Color.FromArgb(150, 175, 200));
                        rHost.Controls.Add(lnote); outN++;
                    }
                    if (rn == 0 && outN == 0) rHost.Controls.Add(AcLabel("暂时没有好友申请", 8, 6, 660, 20, 8.6f, false, Color.FromArgb(126, 146, 172)));
                    // The heading shows the incoming count always, and the outgoing count only
                    // when it is nonzero.
                    lR.Text = "收到的申请（" + rn + "）" + (outN > 0 ? " · 已发出 " + outN + " 条" : "");
                };

                // Runs only on the search button and replaces whatever the previous search showed
                // in resHost.
                Action doSearch = () => {
                    while (resHost.Controls.Count > 0) resHost.Controls[0].Dispose();
                    string q = tbQ.Text.Trim();
                    // An empty or whitespace-only query is refused locally, and no request is
                    // made.
                    if (q.Length == 0) { msg.ForeColor = Color.FromArgb(255, 120, 120); msg.Text = "先填玩家 ID（数字）或游戏昵称"; return; }
                    // The query is URL-escaped because it is sent as form-style "q=..." text and
                    // may hold spaces or non-ASCII nicknames.
                    string raw = Api("find_user", "q=" + Uri.EscapeDataString(q));
                    var rd = Obj(raw);
                    if (Jsn.S(rd, "ok") != "true") { msg.ForeColor = Color.FromArgb(255, 120, 120); msg.Text = Jsn.S(rd, "msg"); return; }
                    var u = Jsn.D(rd.ContainsKey("user") ? rd["user"] : null);
                    // Sets only the text, so the label keeps whatever colour it last had.
                    if (u == null) { msg.Text = "没找到"; return; }
                    int uid = Jsn.I(u, "id");
                    string un = Jsn.S(u, "game_nick");
                    var ln1 = AcLabel("ID #" + uid + " · " + un, 8, 6, 260, 20, 10f, true, Color.FromArgb(232, 240, 249));
                    var ln2 = AcLabel("账号 " + Jsn.S(u, "nick") + " · 角色 " + Jsn.S(u, "role"), 8, 26, 260, 18, 8.2f, false, Color.FromArgb(126, 146, 172));
                    resHost.Controls.Add(ln1); resHost.Controls.Add(ln2);
                    // A search that finds yourself or an existing friend gets a note in place of
                    // the add button, and the handler stops there.
                    if (Jsn.I(u, "is_me") == 1) { resHost.Controls.Add(AcLabel("这是你自己", 276, 18, 110, 20, 8.6f, false, Color.FromArgb(150, 175, 200))); return; }
                    if (Jsn.I(u, "is_friend") == 1) { resHost.Controls.Add(AcLabel("已经是好友", 276, 18, 110, 20, 8.6f, false, Color.FromArgb(124, 247, 198))); return; }
                    var bAdd = SBtn("加好友", 276, 14, 112, 34);
                    bAdd.Click += (a, b) => {
                        // Sends the found user's id; the server's msg explains whether the friend
                        // was added directly or a request was sent, depending on that user's
                        // policy.
                        string rt = Api("friend_add", "user_id=" + uid); var rr = Obj(rt);
                        bool ok = Jsn.S(rr, "ok") == "true";
                        if (onChanged != null) onChanged();
                        // Rebuilding first also clears the search result, and the message is
                        // written after because the rebuild blanks msg.
                        subGo(0);
                        msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                        msg.Text = Jsn.S(rr, "msg"); Toast(f, msg.Text, ok);
                    };
                    resHost.Controls.Add(bAdd);
                };
                bSearch.Click += (a, b) => doSearch();
                // The lists are loaded once each time the friends tab is built; every action
                // refreshes them by rebuilding the whole tab.
                load();
            }
            else if (k == 1) {
                // ---- 我的消息（每条一行，可回复） ----
                var mHost = new Panel(); mHost.SetBounds(0, 0, 712, 472); mHost.BackColor = sub.BackColor; mHost.AutoScroll = true;
                var bReadAll = SBtn("全部标记已读", 0, 480, 190, 38);
                var bRefresh = SBtn("刷新消息", 206, 480, 190, 38);
                sub.Controls.Add(mHost); sub.Controls.Add(bReadAll); sub.Controls.Add(bRefresh);

                Action loadMsg = null;
                // Unlike the friends tab, this reloads only the list panel, so the buttons stay in
                // place between refreshes.
                loadMsg = () => {
                    while (mHost.Controls.Count > 0) mHost.Controls[0].Dispose();
                    var ml = Obj(Api("msg_list", ""));
                    var msgs = Jsn.A(ml != null && ml.ContainsKey("msgs") ? ml["msgs"] : null);
                    int n = 0;
                    if (msgs != null) foreach (var mv in msgs) {
                        var mm = Jsn.D(mv); if (mm == null) continue;
                        string fgame = Jsn.S(mm, "fgame"); if (fgame.Length == 0) fgame = Jsn.S(mm, "fnick");
                        string mBody = Jsn.S(mm, "body");
                        string ts = Jsn.S(mm, "ts");
                        // A message counts as unread while its read_at field is empty; unread ones
                        // get a dot and a brighter colour.
                        bool unread = Jsn.S(mm, "read_at").Length == 0;
                        // 每条消息一行：发送人 + 时间 + 内容，右侧有回复按钮
                        var lWho = AcLabel((unread ? "● " : "") + fgame, 10, 6 + n * 76, 420, 18, 9.3f, true,
                                          unread ? Color.FromArgb(255, 150, 150) : Color.FromArgb(232, 240, 249));
                        var lTime = AcLabel(ts, 440, 6 + n * 76, 150, 16, 7.6f, false, Color.FromArgb(126, 146, 172));
                        var lBody = AcLabel(mBody, 10, 26 + n * 76, 560, 34, 8.6f, false,
                                            unread ? Color.FromArgb(226, 235, 246) : Color.FromArgb(150, 175, 200));
                        var bRep = SBtn("回复", 626, 32 + n * 76, 66, 26);
                        int fid = Jsn.I(mm, "from_id");
                        bRep.Click += (a, b) => {
                            // The same "1|" success convention as gifts; a successful reply shows
                            // its text but does not reload the list.
                            string r = FriendMsg(f, fid, fgame);
                            if (r.StartsWith("1|")) { msg.ForeColor = Color.FromArgb(124, 247, 198); msg.Text = r.Substring(2); }
                        };
                        mHost.Controls.Add(lWho); mHost.Controls.Add(lTime); mHost.Controls.Add(lBody); mHost.Controls.Add(bRep);
                        n++;
                    }
                    if (n == 0) mHost.Controls.Add(AcLabel("还没有消息。加了好友后可以互相发消息、赠送游戏币和道具。", 8, 6, 370, 40, 9f, false, Color.FromArgb(126, 146, 172)));
                };
                // An empty msg_read call is the mark-all action; the reply is not checked, so the
                // success text is shown regardless. onChanged runs before the reload so other
                // unread counts can update.
                bReadAll.Click += (a, b) => { Api("msg_read", ""); msg.ForeColor = Color.FromArgb(124, 247, 198); msg.Text = "已把全部消息标记为已读"; if (onChanged != null) onChanged(); loadMsg(); };
                bRefresh.Click += (a, b) => loadMsg();
                loadMsg();
            }
            else {
                // ---- 我的设置 ----
                var prof = Obj(Api("profile_get", ""));
                int myId = Jsn.I(prof, "id");
                var pset = Obj(Api("friend_set", ""));
                int policy = Jsn.I(pset, "policy");
                var lSet = AcLabel("好友验证方式", 0, 0, 712, 20, 9.5f, true, Color.FromArgb(232, 240, 249));
                var cbIm = new CheckBox(); cbIm.Text = "免验证：别人加我直接成为好友（不用我点同意）";
                cbIm.SetBounds(0, 26, 712, 26); cbIm.ForeColor = Color.FromArgb(150, 200, 230); cbIm.BackColor = sub.BackColor; cbIm.FlatStyle = FlatStyle.Flat;
                cbIm.Font = new Font("Microsoft YaHei", 8.8f);
                // Policy 1 means anyone who adds you becomes a friend at once; any other value
                // leaves the box unchecked.
                cbIm.Checked = (policy == 1);
                var bSaveSet = SBtn("保存设置", 0, 64, 190, 38);
                var refMine = SBtn("刷新", 206, 64, 190, 38);
                var lM1 = AcLabel("我的 ID：" + myId + " · 账号 " + Jsn.S(prof, "nick") + "\n玩游戏时把 ID 发给朋友，他就能搜到你。", 0, 118, 712, 46, 8.8f, false, Color.FromArgb(150, 175, 200));
                var lM2 = AcLabel("· 关掉免验证：别人加你要先发申请，你在「收到的申请」里点同意才算好友。\n· 打开免验证：别人一搜到你就直接成为好友，方便但也可能被随便加。\n· 好友之间可以互发消息、互送游戏币和仓库道具（送出去的道具时长一起转给对方）。", 0, 172, 712, 120, 8.6f, false, Color.FromArgb(126, 146, 172));
                bSaveSet.Click += (a, b) => {
                    // The same friend_set call with a policy parameter writes the setting, sending
                    // 1 or 0 from the checkbox.
                    string raw = Api("friend_set", "policy=" + (cbIm.Checked ? 1 : 0)); var rd = Obj(raw);
                    bool ok = Jsn.S(rd, "ok") == "true";
                    msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                    msg.Text = Jsn.S(rd, "msg");
                    if (onChanged != null) onChanged();
                };
                // Refresh simply rebuilds this tab, which refetches the profile and the policy.
                refMine.Click += (a, b) => subGo(2);
                sub.Controls.Add(lSet); sub.Controls.Add(cbIm); sub.Controls.Add(bSaveSet);
                sub.Controls.Add(refMine); sub.Controls.Add(lM1); sub.Controls.Add(lM2);
            }
            HookDrag(f, sub);   // 新建的这页整页再挂一遍拖动
        };

        sbA.Click += (a, b) => subGo(0);
        sbB.Click += (a, b) => subGo(1);
        sbC.Click += (a, b) => subGo(2);

        // The sub panel is added once and reused, and only its children change between tabs.
        body.Controls.Add(sub);
        // Opens on the friends tab; the body itself is made draggable last, after all its children
        // exist.
        subGo(0);
        HookDrag(f, body);
    }
}
