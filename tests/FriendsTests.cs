// Friends, messages, chat and gifts: the player centre's 好友 · 消息 page (FriendsPage) with the chat window,
// the reply and gift dialogs and the user card, and 加好友 in a forum thread, driven through their own
// buttons with two or more accounts against the stand-in.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Drives the player centre's 好友 · 消息 page, the chat window and the gift, reply and user-card
    /// dialogs, using several fresh accounts. Friendships, requests and messages that are only
    /// preconditions are made through Stub.As calls, while the step under test goes through the
    /// window's buttons. Results are checked on screen and against the server's friend, request,
    /// message and item lists. Friends opens the centre under a token and switches to the page, and
    /// Close shuts windows between phases so the next account starts from a fresh centre. Several
    /// checks also assert that a rebuilt page disposed the controls it replaced.
    /// </summary>
    [TestFixture]
    public class FriendsTests : UiFixture
    {
        /// <summary>
        /// Asks "me" as tok and returns the account's id, which searches, messages and deletes
        /// refer to.
        /// </summary>
        static string Id(string tok) { return Jsn.S(Stub.As(tok, "me"), "id"); }
        static string Account(out string game) { return Stub.Player("fr", out game); }
        // Friends at once: b lets anyone add it, a adds b.
        static void Befriend(string a, string b) { Stub.As(b, "friend_set", "policy=1"); Stub.As(a, "friend_add", "user_id=" + Id(b)); Stub.As(b, "friend_set", "policy=0"); }
        static string Stock(string tok)
        {
            // Renders the active items as code/dur×cnt joined by spaces. For example, one
            // seven-day armour reads "vip_armor/d7×1", so the gift test can compare a whole
            // inventory as one string.
            return string.Join(" ", Jsn.A(Stub.As(tok, "me")["active_items"]).Select(Jsn.D).Select(d => Jsn.S(d, "code") + "/" + Jsn.S(d, "dur") + "×" + Jsn.S(d, "cnt")));
        }

        // A button of the friend row whose name starts with game.
        static void RowPress(Form f, string game, string text)
        {
            Pill p = null;
            // A friend row is a Panel that holds a Label starting with game. The Pill is matched
            // by its exact text, so 删 is never taken from another friend's row. p is assigned
            // inside the condition so the last lookup survives for the assert and the click.
            T.WaitFor(() => (p = Ui.Call(() => Ui.All(f).OfType<Panel>().Where(r => r.Controls.OfType<Label>().Any(l => l.Text.StartsWith(game)))
                .SelectMany(r => r.Controls.OfType<Pill>()).FirstOrDefault(x => x.Text == text))) != null, 10000);
            Assert.IsNotNull(p, "no " + text + " on the row of " + game);
            Ui.Click(p);
        }
        // The centre's status line (ShowWallet's lblFootMsg, FriendsPage's msg).
        static string Foot(Form f) { return Ui.Call(() => f.Controls.OfType<Label>().OrderBy(l => l.Top).Last().Text); }
        /// <summary>
        /// s keeps the last text read, so a failure reports what the line actually said.
        /// </summary>
        static void FootIs(Form f, string text) { string s = ""; Assert.IsTrue(T.WaitFor(() => (s = Foot(f)) == text, 10000), "status line: '" + s + "', wanted '" + text + "'"); }
        // The status line lies under the page body; what the user sees is the toast in front of the centre.
        static void Toasted(Form f, string text) { Assert.IsTrue(T.WaitFor(() => Ui.Call(() => f.Controls[0].Controls.OfType<Label>().Any(l => l.Text == text)), 10000), "no toast '" + text + "'"); }

        // 账户 / 商城 with this token, then the 好友 · 消息 page.
        static Form Friends(string tok, string game)
        {
            Ui.Do(() => token = tok);
            Ui.Post(OpenAccount);
            Form f = Ui.WaitForm("玩家中心  ·  " + game);
            Ui.Press(f, "好友 · 消息");
            // Matching 我的 ID： against the account's id ties the shown page to tok rather than to a
            // centre left over from an earlier phase.
            Ui.Shows(f, "我的 ID：" + Id(tok));
            return f;
        }
        static void Close(Form f) { Ui.Post(() => f.Close()); Ui.WaitGone(f); }
        static void Search(Form f, string q) { Ui.Type(Ui.OfType<TextBox>(f)[0], q); Ui.Press(f, "搜玩家"); }
        static Form Chat()
        {
            Form c = null;
            // The chat window is recognised by its emoji hint rather than a title. LastOrDefault
            // takes the newest such form, so a chat reopened later in a test is found even if an
            // older one has not gone yet.
            T.WaitFor(() => (c = Ui.Forms().LastOrDefault(x => Ui.Texts(x).Contains("表情点一下直接发"))) != null, 10000);
            Assert.IsNotNull(c, "the chat window did not open");
            return c;
        }
        /// <summary>
        /// Joins every ChatLine in control order as "me: body" or "them: body", for example "them:
        /// hello there | me: hi back".
        /// </summary>
        static string Bubbles(Form c) { return Ui.Call(() => string.Join(" | ", Ui.All(c).OfType<ChatLine>().Select(l => (l.Mine ? "me: " : "them: ") + l.Body))); }

        [Test]
        public void FindRequestRefuseAcceptListAndDelete()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb), gc, c = Account(out gc);
            Befriend(c, b);   // c never pings: offline
            Form f = Friends(a, ga);
            Search(f, gb);
            // A search by game name shows the match with its ID.
            Ui.Shows(f, "ID #" + Id(b) + " · " + gb);
            Ui.Press(f, "加好友");
            FootIs(f, "好友申请已发送，等对方同意");
            Toasted(f, "好友申请已发送，等对方同意");
            // a's page now counts no incoming requests and one sent request.
            Ui.Shows(f, "收到的申请（0） · 已发出 1 条");
            Close(f);

            f = Friends(b, gb);
            // old is kept so the check after 拒绝 can prove the page was rebuilt, not just hidden.
            var old = Ui.Find(f, ga + " 想加你为好友");
            Ui.Press(f, "拒绝");
            FootIs(f, "已拒绝 " + ga + " 的好友申请");
            Ui.Shows(f, "暂时没有好友申请");
            Assert.IsTrue(Ui.Call(() => old.IsDisposed), "the rebuild left the old page undisposed");
            Assert.AreEqual(0, Jsn.A(Stub.As(b, "friend_req_list")["incoming"]).Count);
            // a asks again outside the window; switching to 好友列表 refreshes the page before 同意 is
            // pressed.
            Stub.As(a, "friend_add", "user_id=" + Id(b));
            Ui.Press(f, "好友列表");
            Ui.Press(f, "同意");
            FootIs(f, "已同意，你和 " + ga + " 现在是好友了");
            // Online first (a pinged when its centre opened), then the friend who never pinged.
            Ui.Shows(f, "我的好友（2）");
            Ui.Shows(f, ga + "\n在线 · ID #" + Id(a));
            Ui.Shows(f, gc + "\n离线 · ID #" + Id(c));
            // a's line must come before c's, which checks the online-first order.
            Assert.Less(Ui.Texts(f).IndexOf(ga + "\n"), Ui.Texts(f).IndexOf(gc + "\n"));

            RowPress(f, ga, "删");
            // Cancelling the confirm must leave both friends in place, as the server check shows.
            Ui.Press(Ui.WaitForm("删除好友"), "取消");
            Assert.AreEqual(2, Jsn.A(Stub.As(b, "friend_list")["friends"]).Count, "nothing is deleted without the confirm");
            RowPress(f, ga, "删");
            Ui.Press(Ui.WaitForm("删除好友"), "确定删除");
            FootIs(f, "已删除好友 " + ga);
            Toasted(f, "已删除好友 " + ga);
            Ui.Shows(f, "我的好友（1）");
            // b removed a, and a's own list is empty too.
            Assert.AreEqual(0, Jsn.A(Stub.As(a, "friend_list")["friends"]).Count, "gone on both sides");
            Close(f);
        }

        [Test]
        public void AddPolicyAddsAtOnceOrHoldsTheRequest()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb), gc, c = Account(out gc);
            Form f = Friends(b, gb);
            Ui.Press(f, "好友设置");
            CheckBox open = null;
            // The settings view's first CheckBox is the switch the saved message calls 加好友免验证.
            T.WaitFor(() => (open = Ui.OfType<CheckBox>(f).FirstOrDefault()) != null, 10000);
            Ui.Do(() => open.Checked = true);
            Ui.Press(f, "保存设置");
            FootIs(f, "已设置：加好友免验证");
            Close(f);

            f = Friends(a, ga);
            Search(f, gb);
            Ui.Press(f, "加好友");
            // b lets anyone add it, so a becomes a friend at once without a request.
            FootIs(f, "对方设置了免验证，你们已成为好友");
            Ui.Shows(f, "我的好友（1）");
            Search(f, gb);
            // A second search for b shows 已经是好友; old keeps that result so the next search can be
            // checked for disposal.
            var old = Ui.Find(f, "已经是好友");
            // Searching one's own id is answered with 这是你自己, and no visible 加好友 button is offered.
            Search(f, Id(a));
            Ui.Shows(f, "这是你自己");
            Assert.IsFalse(Ui.OfType<Pill>(f).Any(p => p.Visible && p.Text == "加好友"));
            Assert.IsTrue(Ui.Call(() => old.IsDisposed), "the new search left the old result undisposed");
            // c asks for approval: the request is held, and a second one is not added.
            for (int i = 0; i < 2; i++) { Search(f, gc); Ui.Press(f, "加好友"); FootIs(f, i == 0 ? "好友申请已发送，等对方同意" : "已经申请过了，等对方同意"); }
            Ui.Shows(f, "我的好友（1）");
            Assert.AreEqual(1, Jsn.A(Stub.As(c, "friend_req_list")["incoming"]).Count);
            // An unknown name and a blank query give different messages; the blank query asks for
            // an ID or nick.
            Search(f, "no_such_player_x");
            FootIs(f, "没找到");
            Search(f, " ");
            FootIs(f, "先填玩家 ID（数字）或游戏昵称");
            Close(f);
        }

        [Test]
        public void MessagesChatThreadAndUnreadCounts()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb);
            Befriend(a, b);
            Form f = Friends(a, ga);
            RowPress(f, gb, "聊天");
            Form chat = Chat();
            // A new conversation shows its empty-state text, and an empty send is refused before
            // any request.
            Ui.Shows(chat, "还没聊过天");
            Ui.Press(chat, "发送");
            Ui.Shows(chat, "先写点内容再发");
            Ui.Type(Ui.OfType<TextBox>(chat)[0], "hello there");
            Ui.Press(chat, "发送");
            Ui.Shows(chat, "已发送");
            // Only a's own bubble exists; nothing from b yet.
            Assert.AreEqual("me: hello there", Bubbles(chat));
            Ui.Press(chat, "关闭");
            Ui.WaitGone(chat);
            Close(f);

            f = Friends(b, gb);
            // b's nav button carries the unread count, and a's row carries ●1.
            Assert.AreEqual("好友 · 消息 (1)", Ui.Btn(f, "好友 · 消息").Text);
            Ui.Shows(f, ga + "  ●1");
            Ui.Press(f, "我的消息");
            // The message list marks a's unread thread with a leading ●.
            Ui.Shows(f, "● " + ga);
            Ui.Press(f, "回复");
            Form reply = Ui.WaitForm("发消息给 " + ga);
            Ui.Type(Ui.OfType<TextBox>(reply)[0], "hi back");
            Ui.Press(reply, "发送");
            Ui.WaitGone(reply);
            FootIs(f, "已发送");
            // Reading the thread in the chat window marks it read: the counts go when it closes.
            Ui.Press(f, "好友列表");
            RowPress(f, ga, "聊天");
            chat = Chat();
            // Both sides show in order, with b's reply as "me".
            Assert.AreEqual("them: hello there | me: hi back", Bubbles(chat));
            Ui.Press(chat, "关闭");
            Ui.WaitGone(chat);
            // Closing the chat after reading clears the row mark and the nav count.
            Ui.Gone(f, "●1");
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => Ui.Btn(f, "好友 · 消息").Text) == "好友 · 消息", 10000), "the nav count stays");

            // 全部标记已读 clears the unread in the list of messages.
            Stub.As(a, "msg_send", "to=" + Id(b) + "&body=again");
            Ui.Press(f, "我的消息");
            // old is the unread entry for the fresh "again" message; the reload after 全部标记已读 must
            // dispose it.
            var old = Ui.Find(f, "● " + ga);
            Ui.Press(f, "全部标记已读");
            Ui.Shows(f, "again");
            Ui.Gone(f, "● " + ga);
            // The server agrees: b has no unread messages left.
            Assert.AreEqual(0, Jsn.I(Stub.As(b, "msg_unread"), "unread"));
            Assert.IsTrue(Ui.Call(() => old.IsDisposed), "the reload left the old messages undisposed");
            // Once a is no longer a friend, a reply is refused and the dialog stays open with the reason.
            Stub.As(a, "friend_del", "id=" + Id(b));
            Ui.Press(f, "回复");
            reply = Ui.WaitForm("发消息给 " + ga);
            Ui.Type(Ui.OfType<TextBox>(reply)[0], "still there?");
            Ui.Press(reply, "发送");
            // The refusal shows inside the reply dialog, which stays open, so the test closes it
            // itself.
            Ui.Shows(reply, "对方不是你的好友，要重新加好友才能发消息");
            Close(reply);
            Close(f);
        }

        [Test]
        public void ChatBubbleShowsTheWholeMessage()
        {
            // A bubble sized by Measure must draw all of its text: the last word must not wrap out of sight.
            var line = Ui.Call(() => new ChatLine("hello carol, gg tonight?", true, false, "", null, "B"));
            Bitmap bmp = Ui.Call(() =>
            {
                // Measure at width 450 sets BW and BH. The line is then laid out 532 wide, as the
                // chat list would.
                line.Measure(450, ""); line.SetBounds(0, 0, 532, line.Height);
                var bm = new Bitmap(line.Width, line.Height);
                line.DrawToBitmap(bm, new Rectangle(0, 0, bm.Width, bm.Height));
                return bm;
            });
            // The scan covers the bubble's width, taken to end 34 + 8 px from the right edge and
            // to start BW before that. With a width of 532, right is 490.
            int right = line.Width - 34 - 8, left = right - line.BW, inked = 0;
            // inked ends as the rightmost column that holds a dark pixel, with red and green both
            // under 120.
            for (int x = left; x < right; x++) for (int y = 2; y < 2 + line.BH; y++) { var p = bmp.GetPixel(x, y); if (p.R < 120 && p.G < 120) inked = x; }
            // The text must reach within 24 px of the bubble's right edge; with right at 490, the
            // last inked column must be past 466.
            Assert.Greater(inked, right - 24, "the text ends well before the bubble's right edge (" + left + ".." + right + ", ink to " + inked + ")");
            // A long message, wrapped in the width it is drawn in (BW - 24), needs no more height than its bubble gives it.
            var lng = Ui.Call(() => new ChatLine(string.Concat(Enumerable.Repeat("ab cd ef gh ij kl mn op qr st uv wx yz ", 3)) + "ab cd ef gh ij kl mn op LAST", true, false, "", null, "B"));
            // FBody is private and static, so reflection fetches the same font ChatLine keeps, and
            // the measurement uses exactly that face and size.
            var font = (Font)typeof(ChatLine).GetField("FBody", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Wraps Body at BW - 24 with 2000 px of height, so the measurement itself never clips
            // a line.
            int need = Ui.Call(() => { lng.Measure(450, ""); return TextRenderer.MeasureText(lng.Body, font, new Size(lng.BW - 24, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height; });
            // 16 px of the bubble's height is left for its vertical padding.
            Assert.LessOrEqual(need, lng.BH - 16, "the last line of a long message is cut off");
        }

        [Test]
        public void GiftMovesAnItemToTheFriendAndBothLogsShowIt()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb);
            Befriend(a, b);
            // Two purchases of the same item make the one entry that reads ×2 in the item list.
            Stub.As(a, "buy", "code=vip_armor&dur=d7"); Stub.As(a, "buy", "code=vip_armor&dur=d7");
            Form f = Friends(a, ga);
            Ui.Shows(f, "还没有赠送记录");
            RowPress(f, gb, "赠送");
            Form g = Ui.WaitForm("赠送给 " + gb);
            Ui.Press(g, "确定赠送");
            // A gift of neither coins nor an item is refused inside the dialog.
            Ui.Shows(g, "至少要选一样：游戏币或一件道具");
            ComboBox items = Ui.OfType<ComboBox>(g)[0];
            // Entry 0 means no item, so index 1 selects the armour.
            Assert.AreEqual("不送道具|护甲包 · 7 天 ×2", Ui.Call(() => string.Join("|", items.Items.Cast<object>())));
            Ui.Do(() => items.SelectedIndex = 1);
            Ui.Type(Ui.OfType<TextBox>(g)[0], "50");
            Ui.Press(g, "确定赠送");
            Ui.WaitGone(g);
            string what = gb + "：50 游戏币 + 护甲包（7 天）×1";
            FootIs(f, "已送给 " + what);
            Ui.Shows(f, "最近的赠送（1 条）");
            Ui.Shows(f, "送出  送给 " + what);
            Close(f);
            Assert.AreEqual("vip_armor/d7×1", Stock(a));
            Assert.AreEqual("vip_armor/d7×1", Stock(b));
            // a started from 500, paid 300 for the two armours and gave 50, which leaves 150; b
            // has 500 + 50 = 550.
            Assert.AreEqual(500 - 300 - 50, Jsn.L(Stub.As(a, "me"), "coins"));
            Assert.AreEqual(550, Jsn.L(Stub.As(b, "me"), "coins"));

            f = Friends(b, gb);
            Ui.Shows(f, "收到  " + ga + " 送来：50 游戏币 + 护甲包（7 天）×1");
            Close(f);
        }

        [Test]
        public void FriendUserCardShowsTheProfile()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb);
            Befriend(a, b);
            // The birthday is public and the phone is hidden, so the card shows the date but 对方未公开
            // for the phone. The sign is URL-encoded.
            Stub.As(b, "profile_set", "birth=2001-02-03&birth_vis=1&phone=13800000000&phone_vis=0&sign=see%20you");
            // b pings so the card shows it 在线.
            Stub.As(b, "ping");
            Form f = Friends(a, ga);
            RowPress(f, gb, "资料");
            Form card = Ui.WaitForm("玩家资料 · " + gb);
            string nick = Jsn.S(Stub.As(b, "me"), "nick");
            foreach (string s in new[] { "ID #" + Id(b) + " · 账号 " + nick, "在线", "身份 · 普通玩家", "“see you”", "生日：2001-02-03", "手机号：对方未公开", "币 500 · 杀 0 / 死 0" })
                Ui.Shows(card, s);
            Ui.Press(card, "关闭");
            Ui.WaitGone(card);
            Close(f);
        }

        [Test]
        public void ForumThreadAddsItsAuthorAsAFriend()
        {
            string ga, a = Account(out ga), gb, b = Account(out gb);
            string title = "Friends " + Stub.NewNick("t");
            // b posts on the kz board directly, so a finds the thread in the forum's default
            // listing.
            Stub.As(b, "forum_new", "board=kz&title=" + Uri.EscapeDataString(title) + "&body=add+me");
            // The token is set directly because this test starts from the forum rather than from
            // the centre.
            Ui.Do(() => token = a);
            Ui.Click(form, "玩家论坛");
            Form forum = Ui.WaitForm("玩家论坛");
            Ui.Click(Ui.Find(forum, title));
            Form t = Ui.WaitForm("帖子详情");
            Ui.Shows(t, title);
            Ui.Press(t, "加好友");
            Ui.Shows(t, "已向 " + gb + " 发送好友申请");
            // The button is relabelled 已申请 after the request.
            Assert.AreEqual("已申请", Ui.Btn(t, "已申请").Text);
            // b has exactly one incoming request, and it carries a's game name.
            Assert.AreEqual(ga, Jsn.S(Jsn.D(Jsn.A(Stub.As(b, "friend_req_list")["incoming"]).Single()), "game_nick"));
        }
    }
}
