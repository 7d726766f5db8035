/*
 * Fetches one player's profile by uid through the "profile_get" call and shows it as a modal card
 * over the parent form. The JSON result is read field by field with Jsn.S and Jsn.I and turned
 * into labels, a level badge with a hover tip, an online dot and three buttons. Every control is
 * added to the dialog before it is shown. The chat and gift dialogs are owned by the card, while
 * toasts go to the parent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal partial class Launcher
{
    static void ShowUserCard(Form parent, int uid)
    {
        var o = Obj(Api("profile_get", "uid=" + uid));
        // The card is built only when "ok" is exactly the string "true". Otherwise the server's
        // "msg" is toasted, or the fixed fallback text when msg is empty, and no form is created.
        if (Jsn.S(o, "ok") != "true") { var em = Jsn.S(o, "msg"); Toast(parent, em.Length > 0 ? em : "读取资料失败", false); return; }
        // The display name falls back to "nick" when "game" is empty. That name is reused for the
        // title, avatar, chat and gift dialogs.
        int id = Jsn.I(o, "id"); string gname = Jsn.S(o, "game"); if (gname.Length == 0) gname = Jsn.S(o, "nick");
        string av = Jsn.S(o, "avatar"); string role = Jsn.S(o, "role");
        // Any role other than the three listed, including an empty one, maps to the
        // ordinary-player label.
        string rname = role == "owner" ? "超级管理员" : role == "super" ? "管理员" : role == "vip" ? "VIP" : "普通玩家";
        // A player counts as online when "online" is 1, or when "pstatus" is non-empty and not
        // "off". For example, pstatus "busy" with online 0 still shows online.
        bool online = Jsn.I(o, "online") == 1 || (Jsn.S(o, "pstatus").Length > 0 && Jsn.S(o, "pstatus") != "off");
        Form d = AcForm("玩家资料 · " + gname, 486);
        MakeDraggable(d);
        PictureBox pic = new PictureBox(); pic.SetBounds(22, 62, 96, 96); pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BackColor = BgDark; pic.Image = AvBitmap(av, 96, gname, AvLoad(av));
        Label nl = AcLabel(gname, 130, 62, 300, 24, 12f, true, Color.FromArgb(232, 240, 249));
        Label ids = AcLabel("ID #" + id + " · 账号 " + Jsn.S(o, "nick"), 130, 88, 214, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
        Label ol = AcLabel(online ? "在线" : "离线", 130, 110, 60, 18, 8.4f, true, online ? Color.FromArgb(96, 222, 156) : Color.FromArgb(232, 108, 116));
        // 等级：只在登录器显示，游戏里名字不变
        int lvV = Jsn.I(o, "lv"); string lvT = Jsn.S(o, "lv_title");
        Color lvC = HexCol(Jsn.S(o, "lv_color"), Color.FromArgb(154, 169, 188));
        // Both fill colours are dark tints of the level colour: 26% and 16% of each channel, plus
        // a small base. With the default grey (154,169,188) the first becomes (50,55,64). Channels
        // can reach at most 76, so the badge always stays dark.
        Pill lvBadge = new Pill(Color.FromArgb(10 + lvC.R * 26 / 100, 12 + lvC.G * 26 / 100, 16 + lvC.B * 26 / 100), Color.FromArgb(6 + lvC.R * 16 / 100, 8 + lvC.G * 16 / 100, 11 + lvC.B * 16 / 100), false, BgDark);
        // 辉光前景色：名称色的提亮版，保证不同底色都看得清
        const int tp = 30;
        lvBadge.Radius = 12; lvBadge.Font = new Font("Microsoft YaHei", 8.0f, FontStyle.Bold);
        // Each channel moves 70% of the way toward white. For the default grey, R = 255 -
        // 101*30/100 = 225. Any input gives channels of at least 179, so the text stays light on
        // the dark fill.
        lvBadge.UseTextCol = true; lvBadge.TextCol = Color.FromArgb(255 - (255 - lvC.R) * tp / 100, 255 - (255 - lvC.G) * tp / 100, 255 - (255 - lvC.B) * tp / 100);
        // A level of 0 or below shows the no-level text. The title is appended only when it is
        // non-empty.
        lvBadge.Text = lvV > 0 ? "LV" + lvV + (lvT.Length > 0 ? " · " + lvT : "") : "暂无等级";
        lvBadge.SetBounds(346, 86, 120, 24);
        ToolTip lvTip = new ToolTip(); lvTip.AutoPopDelay = 20000;
        int lvExp = Jsn.I(o, "lv_exp"); int lvNext = Jsn.I(o, "lv_next_need"); string lvNextT = Jsn.S(o, "lv_next_title");
        // The tip names the next level's title and required amount only when lv_next_need is
        // positive. Zero or less is shown as top level.
        TipHover(lvTip, lvBadge, lvV > 0 ? "等级 LV" + lvV + "  " + lvT + "\r\n累计经验 " + lvExp + (lvNext > 0 ? " · 下一级 " + lvNextT + " 要 " + lvNext : " · 已到顶级") + "\r\n称号只在登录器显示，游戏里名字不变\r\n升级奖励去「等级 · 称号」页领取" : "这个账号还没有等级数据", 5000);
        Label rl = AcLabel("身份 · " + rname, 196, 110, 240, 18, 8.2f, false, role == "owner" ? Color.FromArgb(236, 196, 120) : role == "super" ? Color.FromArgb(150, 200, 246) : role == "vip" ? Color.FromArgb(124, 232, 198) : Color.FromArgb(150, 168, 190));
        TipHover(new ToolTip() { AutoPopDelay = 20000 }, rl, RoleTipText(role), 5000);
        BreathDot dot = new BreathDot(online, BgDark); dot.SetBounds(118, 114, 12, 12);
        Label sigL = AcLabel("个性签名", 22, 158, 200, 16, 8.2f, false, Color.FromArgb(120, 138, 162));
        string sig = Jsn.S(o, "sign"); Label sigV = AcLabel(sig.Length > 0 ? "“" + sig + "”" : "TA 还没写个性签名", 22, 178, 530, 40, 9.4f, false, sig.Length > 0 ? Color.FromArgb(206, 226, 246) : Color.FromArgb(120, 138, 162));
        Label stats = AcLabel("币 " + Jsn.S(o, "coins") + " · 杀 " + Jsn.S(o, "kills") + " / 死 " + Jsn.S(o, "deaths") + " · 排名 #" + Jsn.S(o, "rank") + " · 道具 " + Jsn.S(o, "items_cnt") + " 件", 22, 224, 530, 18, 8.8f, true, Color.FromArgb(146, 214, 240));
        // 生日 / 手机号 / 常上线 / 偏好玩法 / 地区
        string birth = Jsn.S(o, "birth"); string phone = Jsn.S(o, "phone");
        // The value is shown only when the hidden flag is not 1 and the value is non-empty;
        // otherwise the not-public text appears. The phone line uses the same rule.
        Label birthL = AcLabel("生日：" + (Jsn.I(o, "birth_hid") == 1 || birth.Length == 0 ? "对方未公开" : birth), 22, 250, 470, 18, 8.6f, false, Color.FromArgb(196, 214, 236));
        Label phoneL = AcLabel("手机号：" + (Jsn.I(o, "phone_hid") == 1 || phone.Length == 0 ? "对方未公开" : phone), 22, 270, 470, 18, 8.6f, false, Color.FromArgb(196, 214, 236));
        Label inL = AcLabel("常上线：" + (Jsn.S(o,"play_time").Length > 0 ? Jsn.S(o,"play_time") : "还没填"), 22, 292, 530, 18, 8.6f, false, Color.FromArgb(196, 214, 236));
        Label faL = AcLabel("偏好玩法：" + (Jsn.S(o,"fav_mode").Length > 0 ? Jsn.S(o,"fav_mode") : "还没填"), 22, 312, 530, 18, 8.6f, false, Color.FromArgb(196, 214, 236));
        Label rgL = AcLabel("地区：" + (Jsn.S(o,"region").Length > 0 ? Jsn.S(o,"region") : "还没登记"), 22, 332, 530, 18, 8.6f, false, Color.FromArgb(196, 214, 236));
        Label hint = AcLabel("生日和手机号要 TA 勾了「对好友可见」才显示；签名、战绩、地区所有人都能看到。", 22, 356, 530, 30, 8.2f, false, Color.FromArgb(120, 138, 162));
        Pill chatBtn = new Pill(Accent2, Accent, false, BgDark); chatBtn.Text = "聊天"; chatBtn.SetBounds(22, 392, 160, 40);
        Pill giftBtn = new Pill(Color.FromArgb(18, 54, 44), Color.FromArgb(28, 110, 88), false, BgDark); giftBtn.Text = "赠送道具 / 币"; giftBtn.SetBounds(190, 392, 176, 40);
        Pill close = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); close.Text = "关闭"; close.SetBounds(374, 392, 162, 40);
        chatBtn.Click += (_s, _e) => { ChatDlg(d, id, gname); };
        // FriendGift returns a string. Only a result starting with "1|" produces a success toast
        // on the parent, with the prefix stripped; anything else is ignored.
        giftBtn.Click += (_s, _e) => { string g = FriendGift(d, id, gname); if (g.StartsWith("1|")) Toast(parent, g.Substring(2), true); };
        close.Click += (_s, _e) => { d.Close(); };
        d.Controls.Add(pic); d.Controls.Add(nl); d.Controls.Add(ids); d.Controls.Add(dot); d.Controls.Add(ol); d.Controls.Add(lvBadge); d.Controls.Add(rl); d.Controls.Add(sigL); d.Controls.Add(sigV); d.Controls.Add(stats); d.Controls.Add(birthL); d.Controls.Add(phoneL); d.Controls.Add(inL); d.Controls.Add(faL); d.Controls.Add(rgL); d.Controls.Add(hint); d.Controls.Add(chatBtn); d.Controls.Add(giftBtn); d.Controls.Add(close);
        // Exceptions from showing the dialog are swallowed. The form is disposed in finally
        // whether it closed normally or failed.
        try { d.ShowDialog(parent); } catch { } finally { try { d.Dispose(); } catch { } }
    }
}
