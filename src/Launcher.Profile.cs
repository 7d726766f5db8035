/*
 * Builds and runs a modal profile dialog that loads the account with the "profile_get" call, lets
 * the user edit presence, avatar, birth date, phone, signature, play time, favourite mode and
 * region, and sends changes back through the Api helper. Every handler is a closure over the
 * locals declared here, such as me, selAv, newB64, the region lists and the reflow state, so the
 * order of declarations matters. Presence and region registration are sent to the server at once,
 * while most other fields wait for the save button. Using a birth or region change card closes the
 * dialog and reopens it so it rebuilds from fresh server data.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.Media;

partial class Launcher
{
    /// <summary>
    /// Shows the dialog modally over parent; after is called only after a successful save, and any
    /// exception it throws is swallowed.
    /// </summary>
    static void OpenProfile(Form parent, Action after)
    {
        Form dlg = AcForm("我的资料 · 头像 / 生日 / 手机号", 812);
        MakeDraggable(dlg);

        // —— 顶部：头像 + 昵称 + 账号
        Dictionary<string, object> me = Obj(Api("profile_get", ""));
        // The me dictionary is read once here and later patched in place by the presence handler,
        // so the labels built below show the values as they were when the dialog opened.
        int myId = Jsn.I(me, "id");
        string myGame = Jsn.S(me, "game");
        string myNick = Jsn.S(me, "nick"), myAvatar = Jsn.S(me, "avatar");
        string curBirth = Jsn.S(me, "birth"), curPhone = Jsn.S(me, "phone"), curSign = Jsn.S(me, "sign");
        // selAv starts as the stored avatar key, so a save with no avatar change sends that key
        // back unchanged.
        string selAv = myAvatar;
        string newB64 = "";                                            // 自选头像(JPG base64) 非空优先

        Image profAvImg = AvLoad(myAvatar);
        PictureBox pv = new PictureBox(); pv.SetBounds(22, 62, 96, 96); pv.SizeMode = PictureBoxSizeMode.Zoom; pv.BackColor = BgDark; pv.Image = AvBitmap(myAvatar, 96, myGame, profAvImg);
        // Keeps only the first ten characters of the created value, for example "2023-04-05
        // 12:00:00" becomes "2023-04-05"; an empty value shows a dash, and a value of 1 to 9
        // characters is shown as is.
        string profCreated = Jsn.S(me, "created"); if (profCreated.Length >= 10) profCreated = profCreated.Substring(0, 10); else if (profCreated.Length == 0) profCreated = "—";
        Label lNick = AcLabel(myGame, 130, 62, 260, 24, 12f, true, Color.FromArgb(232, 240, 249));
        Label lAcc = AcLabel("ID #" + myId + " · 账号 " + myNick + " · " + Jsn.S(me, "role") + " · 注册 " + profCreated, 130, 90, 560, 20, 9f, false, Color.FromArgb(139, 152, 177));
        Label lSign = AcLabel(curSign.Length > 0 ? "签名：" + curSign : "还没写个性签名", 396, 60, 158, 24, 8.4f, false, Color.FromArgb(110, 126, 150));   // 头部右侧，别挡昵称
        Label lStats = AcLabel("币 " + Jsn.S(me, "coins") + " · 杀 " + Jsn.S(me, "kills") + " / 死 " + Jsn.S(me, "deaths") + " · 时长 " + Jsn.I(me, "play_min") + " 分 · 排名 #" + Jsn.S(me, "rank") + " · 道具 " + Jsn.S(me, "items_cnt") + " 件", 130, 136, 560, 18, 8.2f, true, Color.FromArgb(146, 214, 240));
        Label lStatsTip = AcLabel("时长每 5 分钟自动上报一次，断线补记；按 KZ / 生化 / 枪王 分服累计，合计为总时长。", 130, 158, 560, 16, 7.4f, false, Color.FromArgb(120, 140, 162));

        // —— 我的状态（好友可见：在线 / 忙碌 / 隐身；在玩游戏时会被服务器自动覆盖成「游戏中」）
        Label profStL = AcLabel("我的状态", 130, 111, 76, 24, 8.0f, false, Color.FromArgb(139, 152, 177));
        ComboBox cbSt = new ComboBox(); cbSt.DropDownStyle = ComboBoxStyle.DropDownList; cbSt.FlatStyle = FlatStyle.Flat; cbSt.Font = new Font("Microsoft YaHei", 8.6f);
        cbSt.BackColor = Color.FromArgb(16, 24, 34); cbSt.ForeColor = Color.FromArgb(226, 236, 248);
        cbSt.SetBounds(210, 111, 132, 24);
        cbSt.Items.Add("在线"); cbSt.Items.Add("忙碌"); cbSt.Items.Add("隐身");
        string curSt = Jsn.S(me, "manual");
        // The index is set before the SelectedIndexChanged handler is attached, so the initial
        // selection does not send a presence_set request; any manual value other than "busy" or
        // "off" maps to index 0.
        cbSt.SelectedIndex = curSt == "busy" ? 1 : (curSt == "off" ? 2 : 0);
        Label lStNow = AcLabel("", 350, 111, 208, 24, 8.0f, false, Color.FromArgb(124, 247, 198));
        // Rebuilds the presence label from me: "game" shows the map name cut to 10 characters plus
        // the minutes when pmins is above 0, and "off" alone switches the colour to red.
        Action profUpdSt = delegate {
            string s = Jsn.S(me, "pstatus");
            string lbl = s == "game"
                ? "游戏中" + (Jsn.S(me, "pmap").Length > 0 ? "\r\n" + (Jsn.S(me, "pmap").Length > 10 ? Jsn.S(me, "pmap").Substring(0, 10) : Jsn.S(me, "pmap")) + (Jsn.I(me, "pmins") > 0 ? " · " + Jsn.I(me, "pmins") + " 分钟" : "") : "")
                : (s == "busy" ? "好友看到：忙碌" : (s == "off" ? "好友看到：离线（隐身）" : "好友看到：在线"));
            lStNow.Text = lbl;
            lStNow.ForeColor = s == "off" ? Color.FromArgb(232, 108, 116) : Color.FromArgb(124, 247, 198);
        };
        profUpdSt();
        cbSt.SelectedIndexChanged += delegate {
            // Maps the combo index back to the server word, so index 1 sends "busy", index 2 sends
            // "off" and anything else sends "online".
            string v = cbSt.SelectedIndex == 1 ? "busy" : (cbSt.SelectedIndex == 2 ? "off" : "online");
            Dictionary<string, object> r0 = Obj(Api("presence_set", "status=" + v));
            if (Jsn.S(r0, "ok") == "true") {
                // 再拉一次资料，把展示用的 pstatus 更新一下
                Dictionary<string, object> m1 = Obj(Api("profile_get", ""));
                // Only these four keys are copied into me, so the rest of the dialog keeps the
                // values it opened with while profUpdSt sees the new presence.
                if (Jsn.S(m1, "ok") == "true") { string[] keys = new string[] { "manual", "pstatus", "pmap", "pmins" }; for (int ki = 0; ki < keys.Length; ki++) { string kk = keys[ki]; if (m1.ContainsKey(kk)) me[kk] = m1[kk]; } }
                profUpdSt();
            }
            else { lStNow.Text = Jsn.S(r0, "msg"); lStNow.ForeColor = Color.FromArgb(255, 120, 120); }
        };
        // The label and the eight cells below start hidden; avReflow shows them and pushes the
        // lower controls down when the avatar preview is clicked.
        Label lDef = AcLabel("默认头像（点一个直接换，选完自动收起）", 22, 214, 500, 18, 8.8f, false, Color.FromArgb(139, 152, 177)); lDef.Visible = false;
        PictureBox[] cells = new PictureBox[8];
        for (int d = 0; d < 8; d++)
        {
            PictureBox b = new PictureBox(); b.SetBounds(22 + d * 62, 236, 52, 52); b.Visible = false; b.SizeMode = PictureBoxSizeMode.Zoom; b.BackColor = BgDark; b.Cursor = Cursors.Hand;
            // Default avatar keys are "d1" to "d8", built from the loop index plus one.
            b.Image = AvBitmap("d" + (d + 1), 52, myGame, null);
            // idx gives each click handler its own copy of the loop variable, so cell 3 always
            // selects "d4" and not the final value of d.
            int idx = d;
            // Picking a default clears newB64, because save sends an uploaded image in preference
            // to selAv whenever newB64 is non-empty.
            b.Click += delegate { selAv = "d" + (idx + 1); newB64 = ""; pv.Image = AvBitmap(selAv, 96, myGame, null); };
            cells[d] = b;
        }
        Pill btnUp = new Pill(Color.FromArgb(20, 28, 38), Color.FromArgb(38, 52, 70), true, BgDark); btnUp.Text = "上传我自己的头像"; btnUp.SetBounds(22, 174, 250, 34);
        Pill btnSys = new Pill(Color.FromArgb(20, 28, 38), Color.FromArgb(38, 52, 70), true, BgDark); btnSys.Text = "用回系统头像"; btnSys.SetBounds(288, 174, 264, 34);
        Label lAvTip = AcLabel("点头像可换头像", 22, 156, 220, 16, 7.8f, false, Color.FromArgb(104, 122, 146));
        pv.Cursor = Cursors.Hand;
        Label lBirthTip = AcLabel("出生日期（用于生日福利 / 年龄显示）", 22, 214, 400, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        // 生日下拉：年份从当年往回列到 1930 年，月 01-12，日 01-31
        ComboBox cbY = new ComboBox(); cbY.DropDownStyle = ComboBoxStyle.DropDownList; cbY.FlatStyle = FlatStyle.Flat; cbY.BackColor = Color.FromArgb(16, 24, 34); cbY.ForeColor = Color.FromArgb(226, 235, 246);
        cbY.Items.Add("不填");
        int yNow = DateTime.Now.Year;
        // Index 0 is the "不填" entry and index 1 is the current year, so the year list runs
        // downward and a year before 1930 cannot be found in it.
        for (int yy = yNow; yy >= 1930; yy--) cbY.Items.Add(yy.ToString());
        cbY.SetBounds(22, 234, 130, 26);
        ComboBox cbM = new ComboBox(); cbM.DropDownStyle = ComboBoxStyle.DropDownList; cbM.FlatStyle = FlatStyle.Flat; cbM.BackColor = Color.FromArgb(16, 24, 34); cbM.ForeColor = Color.FromArgb(226, 235, 246);
        cbM.Items.Add("月");
        // The month and day lists have a placeholder at index 0, so a combo's index equals its
        // number, for example index 7 is "07".
        for (int mm = 1; mm <= 12; mm++) cbM.Items.Add(mm.ToString("00"));
        cbM.SetBounds(160, 234, 90, 26);
        ComboBox cbD = new ComboBox(); cbD.DropDownStyle = ComboBoxStyle.DropDownList; cbD.FlatStyle = FlatStyle.Flat; cbD.BackColor = Color.FromArgb(16, 24, 34); cbD.ForeColor = Color.FromArgb(226, 235, 246);
        cbD.Items.Add("日");
        for (int dd = 1; dd <= 31; dd++) cbD.Items.Add(dd.ToString("00"));
        cbD.SetBounds(258, 234, 90, 26);
        cbY.SelectedIndex = 0; cbM.SelectedIndex = 0; cbD.SelectedIndex = 0;
        // bcN is the count of birth change cards taken from the profile; the two buttons below use
        // it in their text and checks.
        int bcN = Jsn.I(me, "birth_cards");
        Pill btnBirthCard = new Pill(Color.FromArgb(52, 34, 78), Color.FromArgb(122, 74, 190), true, BgDark);
        btnBirthCard.Text = curBirth.Length > 0 ? ("改生日（修改卡 ×" + bcN + "）") : "生日未登记";
        btnBirthCard.SetBounds(22, 634, 176, 34); btnBirthCard.Font = new Font("Microsoft YaHei", 8.4f);
        // The checks run in order: no stored birth date, then no cards, then the user's
        // confirmation, and only after all three is birth_unlock called.
        btnBirthCard.Click += delegate {
            if (curBirth.Length == 0) { Toast(dlg, "出生日期还没登记，直接在上面选就行"); return; }
            if (bcN <= 0) { Toast(dlg, "你没有出生日期修改卡，先去道具商城买一张（5000 币）"); return; }
            if (!ConfirmDlg(dlg, "用出生日期修改卡", "使用 1 张「出生日期修改卡」后，当前生日「" + curBirth + "」会清空，\r\n你可以重新选年月日并登记（保存后还是会锁死）。\r\n确定使用吗？", "确定使用")) return;
            Dictionary<string, object> c = Obj(Api("birth_unlock", ""));
            if (Jsn.S(c, "ok") != "true") { Toast(dlg, Jsn.S(c, "msg")); return; }
            Toast(dlg, "已使用 1 张出生日期修改卡，重新打开资料页就能改生日", true);
            dlg.Close();
            // The new profile dialog is queued through parent.BeginInvoke instead of being opened
            // inside this click handler, and any exception from queuing it is swallowed.
            try { parent.BeginInvoke((MethodInvoker)delegate { OpenProfile(parent, after); }); } catch { }
        };
        Pill btnBirthView = null;            // 只读的「查看卡」
        if (curBirth.Length > 0)
        {
            cbY.Enabled = false; cbM.Enabled = false; cbD.Enabled = false;                  // 登记过就永久锁死
            lBirthTip.Text = "出生日期（已登记 " + curBirth + "，已锁死；改卡按钮在地区下面）"; lBirthTip.ForeColor = Color.FromArgb(150, 160, 176);
            btnBirthCard.Text = "改生日（修改卡 ×" + bcN + "）";
            btnBirthView = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
            btnBirthView.Text = "查看卡"; btnBirthView.SetBounds(206, 634, 104, 34); btnBirthView.Font = new Font("Microsoft YaHei", 8.4f);
            btnBirthView.Click += delegate { Toast(dlg, "出生日期修改卡：×" + bcN + "。用一张就能重选一次生日（改完再锁死）；商城「道具」里 5000 币一张。", bcN > 0); };
            try
            {
                // Expects "yyyy-MM-dd"; for "1995-07-03" the year goes to the index of "1995", and
                // the month and day go to indexes 7 and 3, which hold "07" and "03".
                string[] bp = curBirth.Split('-');
                if (bp.Length == 3)
                {
                    int by = Convert.ToInt32(bp[0]), bm = Convert.ToInt32(bp[1]), bd = Convert.ToInt32(bp[2]);
                    // A year that is not in the list, such as 1925, gives -1 and leaves "不填"; a
                    // month or day out of range throws, and the empty catch below leaves the rest
                    // of the combos as they are.
                    int yi = cbY.Items.IndexOf(by.ToString()); if (yi > 0) cbY.SelectedIndex = yi;
                    cbM.SelectedIndex = bm; cbD.SelectedIndex = bd;
                }
            }
            catch { }
        }
        CheckBox cbBV = new CheckBox(); cbBV.Text = "生日对好友可见（不打勾：只有我和服主能看到）"; cbBV.SetBounds(22, 260, 500, 22);
        cbBV.BackColor = BgDark; cbBV.ForeColor = Color.FromArgb(146, 170, 198); cbBV.Font = new Font("Microsoft YaHei", 8.2f); cbBV.FlatStyle = FlatStyle.Flat; cbBV.Checked = Jsn.I(me, "birth_vis") == 1;
        Label lPhT = AcLabel("手机号码（方便联系 / 账号找回）", 22, 288, 530, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        TextBox tPhone = AcInput(22, 308, 530, 32); tPhone.Text = curPhone;
        CheckBox cbPV = new CheckBox(); cbPV.Text = "手机号对好友可见（不打勾：只有我和服主能看到）"; cbPV.SetBounds(22, 342, 500, 22);
        cbPV.BackColor = BgDark; cbPV.ForeColor = Color.FromArgb(146, 170, 198); cbPV.Font = new Font("Microsoft YaHei", 8.2f); cbPV.FlatStyle = FlatStyle.Flat; cbPV.Checked = Jsn.I(me, "phone_vis") == 1;
        Label lSignT = AcLabel("个性签名（最多 40 字，好友总能看到）", 22, 370, 530, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        TextBox tSign = AcInput(22, 390, 530, 32); tSign.Text = curSign; tSign.MaxLength = 40;
        // 上线时段 + 偏好玩法：都用下拉选
        Label lPT = AcLabel("我常上线的时间段（下拉选，不能手填）", 22, 428, 530, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        ComboBox cbPT = new ComboBox(); cbPT.DropDownStyle = ComboBoxStyle.DropDownList; cbPT.FlatStyle = FlatStyle.Flat; cbPT.BackColor = Color.FromArgb(16, 24, 34); cbPT.ForeColor = Color.FromArgb(226, 235, 246); cbPT.Font = new Font("Microsoft YaHei", 9f); cbPT.SetBounds(22, 448, 300, 28);
        cbPT.Items.Add("不填"); cbPT.Items.Add("每天 19:00-22:00"); cbPT.Items.Add("每天 20:00-23:00"); cbPT.Items.Add("每天 20:00-24:00"); cbPT.Items.Add("每天 21:00-24:00"); cbPT.Items.Add("工作日晚上 + 周末"); cbPT.Items.Add("周末白天多"); cbPT.Items.Add("周末晚上多"); cbPT.Items.Add("寒暑假全天"); cbPT.Items.Add("不定时，在线就看到");
        string curPT = Jsn.S(me, "play_time");
        // A stored play time is always added as a new last item and selected, even when it matches
        // one of the preset texts.
        if (curPT.Length > 0) { cbPT.Items.Add(curPT); cbPT.SelectedIndex = cbPT.Items.Count - 1; } else cbPT.SelectedIndex = 0;
        // 常玩服务器类型（下拉选）
        Label lFM = AcLabel("我偏好的服务器玩法", 22, 486, 530, 18, 8.8f, false, Color.FromArgb(139, 152, 177));
        ComboBox cbFM = new ComboBox(); cbFM.DropDownStyle = ComboBoxStyle.DropDownList; cbFM.FlatStyle = FlatStyle.Flat; cbFM.BackColor = Color.FromArgb(16, 24, 34); cbFM.ForeColor = Color.FromArgb(226, 235, 246); cbFM.Font = new Font("Microsoft YaHei", 9f); cbFM.SetBounds(22, 506, 260, 28);
        cbFM.Items.Add("都玩"); cbFM.Items.Add("生化模式"); cbFM.Items.Add("团队死斗"); cbFM.Items.Add("混战"); cbFM.Items.Add("僵尸服"); cbFM.Items.Add("KZ 跳跃"); cbFM.Items.Add("枪王竞赛");
        string curFM = Jsn.S(me, "fav_mode");
        if (curFM.Length > 0 && !cbFM.Items.Contains(curFM)) cbFM.Items.Add(curFM);
        cbFM.SelectedIndex = 0;
        // Unlike the play time, a stored mode that is already in the list is selected without
        // being added again; with an empty value the selection stays on "都玩".
        if (curFM.Length > 0) { int fmi = cbFM.Items.IndexOf(curFM); if (fmi >= 0) cbFM.SelectedIndex = fmi; }
        // 我的地区（登记后永久锁死；没登记过就可以四级选，选好点「登记地区」）
        string curRG = Jsn.S(me, "region"); bool hasRG = curRG.Length > 0;
        Label lRG = AcLabel(hasRG ? "我的地区（已登记，要改需用地区更改卡）" : "我的地区（选省 → 市 → 区县 → 乡镇，选好后点「登记地区」）", 22, 544, 530, 18, 8.8f, false, hasRG ? Color.FromArgb(150, 160, 176) : Color.FromArgb(139, 152, 177));
        // These controls stay null in whichever branch does not create them; the avTail reflow and
        // the Controls.Add calls below skip nulls.
        ComboBox cbP = null, cbC = null, cbA = null, cbT = null; Pill btnReg = null; Pill btnRegCard = null, btnRegView = null; Label lRegCardInfo = null;
        // lRegMsg is placed under the heading when a region is stored and beside the register
        // button when it is not, and its bounds change again when change cards exist.
        Label lRegMsg = AcLabel(hasRG ? "已登记：" + curRG : "地区数据加载中 ...", hasRG ? 22 : 212, hasRG ? 566 : 608, hasRG ? 530 : 342, 20, 8.6f, true, hasRG ? Color.FromArgb(146, 214, 240) : Color.FromArgb(150, 168, 190));
        if (hasRG)
        {
            int rcN = Jsn.I(me, "region_cards");
            if (rcN > 0)                                                            // 有更改卡：地区下面摆「改地区」+「查看卡」
            {
                btnRegCard = new Pill(Color.FromArgb(24, 70, 58), Color.FromArgb(30, 130, 104), false, BgDark);
                btnRegCard.Text = "改地区（更改卡 ×" + rcN + "）";
                btnRegCard.SetBounds(22, 592, 176, 36); btnRegCard.Font = new Font("Microsoft YaHei", 8.4f);
                lRegMsg.SetBounds(22, 566, 530, 20);
                btnRegView = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
                btnRegView.Text = "查看卡"; btnRegView.SetBounds(206, 592, 104, 36); btnRegView.Font = new Font("Microsoft YaHei", 8.4f);
                btnRegView.Click += delegate { Toast(dlg, "地区更改卡：×" + rcN + "。用一张能把已登记地区清空重选一次（选完再锁死）；商城「道具」里 5000 币一张。", true); };
                // Works the same way as the birth card button: it confirms first, then calls
                // region_unlock, and on success closes and reopens the dialog; a failure message
                // is shown in lRegMsg instead of a toast.
                btnRegCard.Click += delegate {                          // 用一张卡 = 解锁一次地区改写（服务器清空地区）
                    if (!ConfirmDlg(dlg, "用地区更改卡", "使用 1 张「地区更改卡」后，当前地区「" + curRG + "」会清空，\r\n你可以重新选省/市/区县/乡镇并登记（登记完还是会锁死）。\r\n确定使用吗？", "确定使用")) return;
                    Dictionary<string, object> uc = Obj(Api("region_unlock", ""));
                    if (Jsn.S(uc, "ok") != "true") { lRegMsg.ForeColor = Color.FromArgb(255, 120, 120); lRegMsg.Text = Jsn.S(uc, "msg"); return; }
                    Toast(dlg, "已使用 1 张地区更改卡，重新打开资料页就能改", true); dlg.Close();
                    try { parent.BeginInvoke((MethodInvoker)delegate { OpenProfile(parent, after); }); } catch { }
                };
            }
            else
            {
                lRegCardInfo = AcLabel("想换地区？到道具商城买「地区更改卡」（5000 币，一张改一次）", 22, 594, 530, 20, 8.4f, false, Color.FromArgb(150, 168, 190));
            }
        }
        else
        {
        Func<ComboBox, List<object>, bool> FillCb;
        // All four region combos share one row and style; only the x position and the width set
        // afterwards differ.
        Func<int, ComboBox> MakeCombo = delegate (int x) {
            ComboBox c = new ComboBox(); c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.FromArgb(16, 24, 34); c.ForeColor = Color.FromArgb(226, 235, 246); c.Font = new Font("Microsoft YaHei", 8.6f);
            c.SetBounds(x, 566, 118, 26); return c;
        };
        Action loadRegion = null;
        cbP = MakeCombo(22); cbP.Width = 120;
        cbC = MakeCombo(148); cbC.Width = 120;
        cbA = MakeCombo(274); cbA.Width = 130;
        cbT = MakeCombo(410); cbT.Width = 142;
        List<object> rgP = null, rgC = null, rgA = null, rgT = null;
        // Clearing first means a null or empty list leaves the combo with no items; the result
        // tells whether there is anything to choose.
        FillCb = delegate (ComboBox cb, List<object> list) {
            cb.Items.Clear();
            if (list == null) return false;                                             // list 为 null = 没下级：整组清空
            foreach (object o in list) cb.Items.Add(RegionName(o));
            if (list.Count > 0) cb.SelectedIndex = 0;
            return list.Count > 0;
        };
        // Runs when region data is available; g_region is the top-level province list, and
        // RegionKids gives the children of one entry.
        loadRegion = delegate {
            if (g_region == null) { lRegMsg.ForeColor = Color.FromArgb(255, 120, 120); lRegMsg.Text = "地区数据没下载成功，稍后再点「登记地区」重试"; return; }
            rgP = g_region;
            FillCb(cbP, rgP);
            lRegMsg.ForeColor = Color.FromArgb(150, 168, 190); lRegMsg.Text = "请选到乡镇（街道），再点左边的「登记地区」";
            // Choosing a province clears the county and town combos and refills the city combo;
            // setting the city's index to 0 then fires the city handler, which in turn fills
            // counties and towns.
            cbP.SelectedIndexChanged += delegate {
                if (cbP.SelectedIndex < 0) return;
                rgC = RegionKids(rgP[cbP.SelectedIndex]);
                FillCb(cbA, null); FillCb(cbT, null); FillCb(cbC, rgC);
            };
            cbC.SelectedIndexChanged += delegate {
                // Returns early when the index is -1, which happens while Items.Clear empties the
                // combo during a refill.
                if (rgC == null || cbC.SelectedIndex < 0) return;
                rgA = RegionKids(rgC[cbC.SelectedIndex]);
                FillCb(cbT, null); FillCb(cbA, rgA);
            };
            cbA.SelectedIndexChanged += delegate {
                if (rgA == null || cbA.SelectedIndex < 0) return;
                rgT = RegionKids(rgA[cbA.SelectedIndex]);
                FillCb(cbT, rgT);
            };
            // 触发一次省的联动，让后面三级有初始选项
            if (cbP.SelectedIndex >= 0) { rgC = RegionKids(rgP[cbP.SelectedIndex]); FillCb(cbC, rgC); if (rgC.Count > 0) { rgA = RegionKids(rgC[0]); FillCb(cbA, rgA); if (rgA.Count > 0) { rgT = RegionKids(rgA[0]); FillCb(cbT, rgT); } } }
        };
        // loadRegion is passed to EnsureRegion; it shows its own red message when g_region is
        // still null at the time it runs.
        EnsureRegion(loadRegion);                                                                // 数据没下载就立刻后台下载，不等用户点「登记地区」
        btnReg = new Pill(Accent2, Accent, false, BgDark); btnReg.Text = "登记地区"; btnReg.SetBounds(22, 692, 180, 36);
        btnReg.Click += delegate {
            // Clicking before the data exists asks EnsureRegion again with no callback, so the
            // combos are not filled by this click.
            if (g_region == null) { lRegMsg.ForeColor = Color.FromArgb(255, 120, 120); lRegMsg.Text = "地区数据还没准备好，稍等一下"; EnsureRegion(null); return; }
            string v = cbP.SelectedIndex >= 0 ? cbP.Text : "";
            string c = cbC.SelectedIndex >= 0 ? cbC.Text : "";
            string a = cbA.SelectedIndex >= 0 ? cbA.Text : "";
            string t = cbT.SelectedIndex >= 0 ? cbT.Text : "";
            // Province, city and county are required; the town is optional and is added to full
            // only when one is selected.
            if (v.Length == 0 || c.Length == 0 || a.Length == 0) { lRegMsg.ForeColor = Color.FromArgb(255, 199, 110); lRegMsg.Text = "至少要选到区县，最好选到乡镇 / 街道"; return; }
            // The parts are joined with single spaces, for example province, city, county and town
            // give "P C A T", or "P C A" when there is no town.
            string full = v + " " + c + " " + a + (t.Length > 0 ? " " + t : "");
            Dictionary<string, object> r = Obj(Api("profile_set", "region=" + Uri.EscapeDataString(full)));
            if (Jsn.S(r, "ok") != "true") { string em = Jsn.S(r, "msg"); lRegMsg.ForeColor = Color.FromArgb(255, 120, 120); lRegMsg.Text = em.Length > 0 ? em : "登记失败"; return; }
            lRegMsg.ForeColor = Color.FromArgb(124, 247, 198); lRegMsg.Text = "登记成功：" + full + "（之后不能改）";
            // After a successful registration every region control is disabled, so the stored
            // region can only be changed through the unlock card when the dialog is opened again.
            cbP.Enabled = false; cbC.Enabled = false; cbA.Enabled = false; cbT.Enabled = false; btnReg.Enabled = false; btnReg.Text = "已登记";
            lRG.Text = "我的地区（已登记，不能修改）";
        };
        }                                                                                         // end else !hasRG（地区选择 / 登记按钮）
        // —— 状态提示条 + 保存/关闭
        Label mmBox = AcLabel("", 22, 682, 530, 34, 9.2f, false, Color.FromArgb(255, 120, 120));
        Pill btnSave = new Pill(Accent2, Accent, false, BgDark); btnSave.Text = "保存资料"; btnSave.SetBounds(22, 742, 250, 42);
        Pill btnX = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); btnX.Text = "关闭"; btnX.SetBounds(294, 742, 258, 42);
        btnUp.Click += delegate {
            System.Windows.Forms.OpenFileDialog of = new System.Windows.Forms.OpenFileDialog();
            of.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif"; of.Title = "选一张头像图片（会自动裁成正方形）";
            if (of.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            try {
                long fileBytes = 0L; try { fileBytes = new System.IO.FileInfo(of.FileName).Length; } catch { }
                // The 2 MB limit is 2,097,152 bytes; when FileInfo fails fileBytes stays 0 and the
                // check passes.
                if (fileBytes > 2L * 1024 * 1024) { mmBox.ForeColor = Color.FromArgb(255, 120, 120); mmBox.Text = "这张图 " + (fileBytes / 1024) + " KB，超过 2MB 上限，请换一张小于 2MB 的图片"; return; }
                using (System.Drawing.Image src = System.Drawing.Image.FromFile(of.FileName)) {
                    // Crops the centre square, for example 800×600 gives side 600 and a source
                    // rectangle starting at (100, 0), and scales it to 256×256.
                    int side = Math.Min(src.Width, src.Height);
                    Rectangle rect = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
                    using (Bitmap crop = new Bitmap(256, 256)) {
                        using (Graphics g = Graphics.FromImage(crop)) {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;               // 缩小用高质量插值，不怄着走双线性锯齿
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(src, new Rectangle(0, 0, 256, 256), rect, GraphicsUnit.Pixel);
                        }
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                            System.Drawing.Imaging.ImageCodecInfo jpgEnc = null;
                            // Searches the installed encoders for JPEG so that quality 85 can be
                            // set; when none matches, the plain Save with default quality runs
                            // instead.
                            foreach (System.Drawing.Imaging.ImageCodecInfo e in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()) if (e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) jpgEnc = e;
                            if (jpgEnc != null) { using (System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1)) { ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L); crop.Save(ms, jpgEnc, ep); } }
                            else crop.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            // newB64 holds the encoded JPEG until save; it outranks selAv in the
                            // save request.
                            ms.Position = 0; newB64 = Convert.ToBase64String(ms.ToArray());
                        }
                        // A copy is made because crop is disposed when its using block ends.
                        pv.Image = new Bitmap(crop);
                    }
                }
                // The size after compression comes from decoding the Base64 string back to its
                // byte count.
                mmBox.ForeColor = Color.FromArgb(124, 247, 198); mmBox.Text = "已选好新头像（原图 " + (fileBytes / 1024) + " KB，压缩后 " + Convert.FromBase64String(newB64).Length + " 字节），点「保存资料」即生效";
            } catch (Exception ex) { mmBox.ForeColor = Color.FromArgb(255, 120, 120); mmBox.Text = "读图失败：" + ex.Message; }
        };
        // Resets to default avatar "d1" and drops any uploaded image; nothing is sent until save.
        btnSys.Click += delegate { newB64 = ""; selAv = "d1"; pv.Image = AvBitmap(selAv, 96, myGame, null); mmBox.ForeColor = Color.FromArgb(140, 200, 240); mmBox.Text = "已切回系统头像（1 号），点「保存资料」生效"; };
        btnSave.Click += delegate {
            string birth = "";
            // A birth date is sent only when year, month and day are all past their placeholders;
            // otherwise birth is sent as an empty string. A locked date is sent again from the
            // disabled combos.
            if (cbY.SelectedIndex > 0 && cbM.SelectedIndex > 0 && cbD.SelectedIndex > 0) birth = cbY.Text + "-" + cbM.Text + "-" + cbD.Text;
            try
            {
                // Free text is trimmed and URL-escaped; play time index 0 ("不填") is sent as an
                // empty value.
                string req = "birth=" + Uri.EscapeDataString(birth) + "&phone=" + Uri.EscapeDataString(tPhone.Text.Trim())
                    + "&sign=" + Uri.EscapeDataString(tSign.Text.Trim()) + "&birth_vis=" + (cbBV.Checked ? "1" : "0") + "&phone_vis=" + (cbPV.Checked ? "1" : "0")
                    + "&play_time=" + Uri.EscapeDataString(cbPT.SelectedIndex <= 0 ? "" : cbPT.Text.Trim()) + "&fav_mode=" + Uri.EscapeDataString(cbFM.SelectedIndex >= 0 ? cbFM.Text : "");
                // At most one avatar field is sent: the uploaded image first, else the selected
                // key; with both empty, no avatar field is sent.
                if (newB64.Length > 0) req += "&avatar_b64=" + Uri.EscapeDataString(newB64);          // 自选头像（最高优）
                else if (selAv.Length > 0) req += "&avatar=" + Uri.EscapeDataString(selAv);
                string raw = Api("profile_set", req);
                Dictionary<string, object> r = Obj(raw);
                bool ok = Jsn.S(r, "ok") == "true";
                mmBox.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                // The server's msg is shown when present; otherwise a fixed success or failure
                // text is chosen from ok.
                string msg = Jsn.S(r, "msg"); if (msg.Length == 0) msg = ok ? "资料已保存" : "保存失败";
                mmBox.Text = msg;                                     // 失败原因显示在窗口底部
                if (ok)
                {
                    Toast(dlg, msg, true, btnSave);
                    // Clearing these cached avatar globals makes the next reader load the avatar
                    // again.
                    g_avData = null; g_avKey = null;                                    // 让社交面板重拉头像
                    if (after != null) try { after(); } catch { }
                }
            }
            catch (Exception ex) { mmBox.ForeColor = Color.FromArgb(255, 120, 120); mmBox.Text = "保存出错：" + ex.Message + "（先把图换小一点再试）"; }
        };
        btnX.Click += delegate { dlg.Close(); };
        // —— 点头像才展开默认头像一排，下面的控件整体下移
        Control[] avTail = new Control[] { lBirthTip, cbY, cbM, cbD, cbBV, lPhT, tPhone, cbPV, lSignT, tSign, lPT, cbPT, lFM, cbFM, lRG, lRegMsg, btnBirthCard, btnBirthView, btnRegCard, btnRegView, lRegCardInfo, cbP, cbC, cbA, cbT, btnReg, mmBox, btnSave, btnX };
        Dictionary<Control, int> avBaseY = new Dictionary<Control, int>();
        bool avOpen = false; bool avCaptured = false; int avClosedH = 0;
        int avDY = 100;                                                                            // 展开时的下移量（按 576 宽设计，首次展开按实际宽度缩放）
        Action avReflow = delegate {
            // Positions are recorded on the first toggle, when the row is still closed, so avBaseY
            // always holds the closed layout and dy is added to it.
            if (!avCaptured) {                                                                         // 第一次：记下各控件原位置，偏移按当前窗口宽度缩放
                foreach (Control c in avTail) if (c != null && !avBaseY.ContainsKey(c)) avBaseY[c] = c.Top;
                avClosedH = dlg.ClientSize.Height;
                // For example a client width of 720 gives scale 1.25 and a shift of 125 pixels; a
                // scale of 0.2 or less, or 2 or more, keeps the default 100.
                float scale = dlg.ClientSize.Width / 576f; if (scale > 0.2f && scale < 2f) avDY = (int)Math.Round(100.0f * scale);
                avCaptured = true;
            }
            int dy = avOpen ? avDY : 0;
            foreach (KeyValuePair<Control, int> kv in avBaseY) kv.Key.Top = kv.Value + dy;
            lDef.Visible = avOpen;
            for (int k = 0; k < 8; k++) cells[k].Visible = avOpen;
            // The dialog grows by the same dy, so opening the row adds avDY pixels and closing
            // restores the recorded height.
            dlg.ClientSize = new Size(dlg.ClientSize.Width, avClosedH + dy);
        };
        pv.Click += delegate { avOpen = !avOpen; avReflow(); };
        // A second handler on each cell, added after the one that selects the avatar, closes the
        // row once a default is picked.
        for (int ci = 0; ci < 8; ci++) { PictureBox c = cells[ci]; c.Click += delegate { if (avOpen) { avOpen = false; avReflow(); } }; }
        btnSys.Click += delegate { if (avOpen) { avOpen = false; avReflow(); } };
        // Handlers run in the order they were added, so the row closes only after the upload
        // handler above has returned.
        btnUp.Click += delegate { if (avOpen) { avOpen = false; avReflow(); } };
        dlg.Controls.Add(pv); dlg.Controls.Add(lNick); dlg.Controls.Add(lAcc); dlg.Controls.Add(lSign); dlg.Controls.Add(lAvTip); dlg.Controls.Add(lDef);
        for (int di = 0; di < 8; di++) dlg.Controls.Add(cells[di]);
        dlg.Controls.Add(btnUp); dlg.Controls.Add(btnSys);
        dlg.Controls.Add(lBirthTip); dlg.Controls.Add(cbY);
        dlg.Controls.Add(cbM); dlg.Controls.Add(cbD); dlg.Controls.Add(btnBirthCard); if (btnBirthView != null) dlg.Controls.Add(btnBirthView);
        dlg.Controls.Add(cbBV); dlg.Controls.Add(lPhT); dlg.Controls.Add(tPhone); dlg.Controls.Add(cbPV);
        dlg.Controls.Add(lSignT); dlg.Controls.Add(tSign); dlg.Controls.Add(lPT); dlg.Controls.Add(cbPT); dlg.Controls.Add(lFM); dlg.Controls.Add(cbFM);
        dlg.Controls.Add(lRG); dlg.Controls.Add(lRegMsg);
        if (btnRegView != null) dlg.Controls.Add(btnRegView);
        if (btnRegCard != null) dlg.Controls.Add(btnRegCard);
        if (lRegCardInfo != null) dlg.Controls.Add(lRegCardInfo);
        // The four region combos and the register button exist only when no region is stored, so
        // one null check covers all five.
        if (cbP != null) { dlg.Controls.Add(cbP); dlg.Controls.Add(cbC); dlg.Controls.Add(cbA); dlg.Controls.Add(cbT); dlg.Controls.Add(btnReg); }
        dlg.Controls.Add(lStats); dlg.Controls.Add(lStatsTip);
        dlg.Controls.Add(profStL); dlg.Controls.Add(cbSt); dlg.Controls.Add(lStNow); dlg.Controls.Add(mmBox); dlg.Controls.Add(btnSave); dlg.Controls.Add(btnX);
        // The dialog is disposed in finally; an exception from ShowDialog is swallowed.
        try { dlg.ShowDialog(parent); } catch { } finally { try { dlg.Dispose(); } catch { } }                         // 异常时也释放 Form
    }
}
