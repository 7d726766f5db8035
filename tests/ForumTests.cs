// The forum: 玩家论坛 on the main window and the dialogs it opens (thread, compose, edit, report, ban,
// reports and mutes), driven through their own buttons against the stand-in, with an owner and plain accounts.
using System;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Exercises the forum window and the thread, compose, edit, report, ban and moderation dialogs
    /// it opens, with each test choosing the acting account through As before it opens anything.
    /// Preconditions that are not under test go straight to the API: posting a thread, digesting
    /// it, promoting an account or filing extra reports. The windows are then checked against that
    /// state, and some tests also check the server afterwards. Covered turns layout mistakes, such
    /// as a label or input drawn beneath a sibling, into test failures.
    /// </summary>
    [TestFixture]
    public class ForumTests : UiFixture
    {
        /// <summary>
        /// Assigns the shared token field; every phase of a test calls this first to pick whose
        /// view and permissions the following steps use.
        /// </summary>
        static void As(string tok) { Ui.Do(() => token = tok); }
        /// <summary>
        /// The Stub.NewNick suffix is what lets Tid and the list checks tell this test's threads
        /// from threads left by other tests on the same board.
        /// </summary>
        static string Title(string p) { return p + " " + Stub.NewNick("t"); }

        // Posts a thread with the current account, as the composer's call does.
        static void Post(string board, string title) { Assert.AreEqual("true", Jsn.S(Obj(Api("forum_new", "board=" + board + "&title=" + Uri.EscapeDataString(title) + "&body=body text")), "ok")); }
        static int Tid(string board, string title)
        {
            // Searches the board for the thread's own title with filter=all, so threads hidden by
            // other filters are still listed.
            var x = Obj(Api("forum_list", "board=" + board + "&filter=all&q=" + Uri.EscapeDataString(title)));
            // Compares titles exactly because the search may also return titles that merely
            // contain the query; First throws if none matches.
            return Jsn.I(Jsn.D(Jsn.A(x["threads"]).First(t => Jsn.S(Jsn.D(t), "title") == title)), "id");
        }

        // A control is hidden where a visible sibling added before it (so drawn above it) overlaps it.
        static bool Covered(Control c)
        {
            // Only siblings with a lower child index count, since WinForms draws index 0 on top.
            // For example, a label at index 0 that overlaps a text box at index 2 makes this true,
            // while the same label at index 3 does not.
            return Ui.Call(() => c.Parent.Controls.Cast<Control>().Any(s => s != c && s.Visible && s.Bounds.IntersectsWith(c.Bounds)
                && c.Parent.Controls.GetChildIndex(s) < c.Parent.Controls.GetChildIndex(c)));
        }
        // The first input of the form that is (or is not) multi-line; read-only boxes are not inputs.
        static TextBox Box(Form f, bool multi) { return Ui.OfType<TextBox>(f).First(t => Ui.Call(() => t.Multiline == multi && !t.ReadOnly)); }

        /// <summary>
        /// With a board name it also clicks that board and expects the "▸ board" heading, so
        /// callers get a list already narrowed to it; null leaves the forum on whatever board it
        /// opens with.
        /// </summary>
        static Form Forum(string board)
        {
            Ui.Click(form, "玩家论坛");
            var f = Ui.WaitForm("玩家论坛");
            if (board != null) { Ui.Click(f, board); Ui.Shows(f, "▸ " + board); }
            return f;
        }
        /// <summary>
        /// Opens a thread by clicking its title in the list and expects the 帖子详情 window to repeat
        /// that title.
        /// </summary>
        static Form Open(Form forum, string title) { Ui.Click(Ui.Find(forum, title)); var t = Ui.WaitForm("帖子详情"); Ui.Shows(t, title); return t; }
        static Form OpenThread(string board, string title) { return Open(Forum(board), title); }

        [Test]
        public void BoardsShowTheirRules()
        {
            As(Stub.Player("fa"));
            var f = Forum(null);
            // The default board's rules must not lie under another control. The second check
            // repeats this after switching boards, because each board shows its own rules text.
            Assert.IsFalse(Covered(Ui.Find(f, "交流 KZ 地图")), "the rules lie under the board panel");
            Ui.Click(f, "综合闲聊");
            Ui.Shows(f, "▸ 综合闲聊");
            Assert.IsFalse(Covered(Ui.Find(f, "友善交流")));
            // A plain player gets no 举报 · 禁言 entry; AdminModeratesButNeitherDeletesNorBans shows
            // that a super admin does.
            Ui.Gone(f, "举报 · 禁言");
        }

        [Test]
        public void PostAThreadRefusingAnEmptyTitleAndNoLogin()
        {
            string title = Title("Post");
            var f = Forum("生化感染区");
            Ui.Click(f, "＋ 发新帖");
            var c = Ui.WaitForm("发新帖");
            Ui.Type(Box(c, true), "a body long enough");
            // With the server out of reach the press shows the failure in the dialog.
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", "127.255.255.254");
            // The finally restores the address even if the press fails, otherwise later tests
            // would talk to the unreachable address.
            try { Ui.Click(c, "发布"); Ui.Shows(c, "网络错误"); } finally { Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", Stub.Ip); }
            // No As call has run yet in this test, so on the working address the same press fails
            // the login check instead.
            Ui.Click(c, "发布");
            Ui.Shows(c, "请先登录");
            As(Stub.Player("fb"));
            Ui.Click(c, "发布");
            // The title box is still empty, which breaks the 4 to 40 character rule.
            Ui.Shows(c, "标题要 4-40 个字");
            Assert.IsFalse(Covered(Box(c, false)), "the title box lies under the rules label");
            Ui.Type(Box(c, false), title);
            Ui.Click(c, "发布");
            Ui.WaitGone(c);
            Ui.Shows(f, "发帖成功");
            Ui.Shows(f, title);
        }

        [Test]
        public void ListSearchMineAndDigest()
        {
            // Only mine's title contains kw, so searching for kw must leave just mine.
            string kw = Stub.NewNick("kw"), mine = Title("Mine " + kw), dig = Title("Dig"), other = Title("Other");
            As(Stub.Player("fc")); Post("zm", other);
            string me = Stub.Player("fd");
            As(me); Post("zm", mine); Post("zm", dig);
            // Only the owner may digest, so the token switches to Stub.Owner for forum_mod and
            // back to me before the window opens.
            As(Stub.Owner()); Assert.AreEqual("true", Jsn.S(Obj(Api("forum_mod", "id=" + Tid("zm", dig) + "&op=digest")), "ok"));
            As(me);
            var f = Forum("生化感染区");
            Ui.Shows(f, mine); Ui.Shows(f, other); Ui.Shows(f, "【精品】" + dig);
            Ui.Type(Ui.OfType<TextBox>(f)[0], kw);
            Ui.Click(f, "搜索");
            // The digested thread vanishes too, since its title lacks kw.
            Ui.Gone(f, other); Ui.Shows(f, mine); Ui.Gone(f, "【精品】" + dig);
            // Refresh drops the search, so the other account's thread comes back.
            Ui.Click(f, "刷新");
            Ui.Shows(f, other);
            Ui.Click(f, "我的帖子");
            // Both of me's threads stay, the digested one included, and the heading names the
            // filter.
            Ui.Gone(f, other); Ui.Shows(f, mine); Ui.Shows(f, "【精品】" + dig); Ui.Shows(f, "生化感染区 · 我的帖子");
            Ui.Click(f, "只看精品");
            // The filter keeps digests only, so mine, which was never digested, goes.
            Ui.Gone(f, mine); Ui.Shows(f, "【精品】" + dig); Ui.Shows(f, "生化感染区 · 精品");
        }

        [Test]
        public void OpenReplyAndLike()
        {
            string title = Title("Reply");
            As(Stub.Player("fe")); Post("zm", title);
            var t = OpenThread("生化感染区", title);
            Assert.IsFalse(Covered(Ui.Find(t, "body text")), "the thread body lies under its panel");
            // An empty reply is refused before anything is sent.
            Ui.Click(t, "发送回复");
            Ui.Shows(t, "回复内容不能为空");
            Ui.Type(Box(t, true), "first reply");
            Ui.Click(t, "发送回复");
            Ui.Shows(t, "回复（1）"); Ui.Shows(t, "first reply");
            Ui.Click(t, "点赞");
            Ui.Shows(t, "已点赞"); Ui.Shows(t, "· 1 赞");
            // Picks the Pill reading exactly 赞; the thread's own like button now reads 已点赞 and is
            // not matched.
            Ui.Click(Ui.OfType<Pill>(t).First(p => Ui.Call(() => p.Text) == "赞"));
            Ui.Shows(t, "已赞");
            // The author is a plain player and gets neither pin nor delete.
            Ui.Gone(t, "置顶"); Ui.Gone(t, "删帖");
        }

        [Test]
        public void EditOwnThreadOnly()
        {
            string title = Title("Edit"), edited = Title("Edited");
            As(Stub.Player("ff")); Post("zm", title);
            var t = OpenThread("生化感染区", title);
            Ui.Click(t, "编辑");
            var e = Ui.WaitForm("编辑");
            // "ab" has two characters, below the 4 to 40 title rule.
            Ui.Type(Box(e, false), "ab");
            Ui.Click(e, "保存");
            var msg = Ui.Find(e, "标题要 4-40 个字");
            Assert.IsFalse(Covered(msg), "the edit dialog's message lies under the body box");
            Ui.Type(Box(e, false), edited);
            Ui.Click(e, "保存");
            Ui.WaitGone(e);
            Ui.Shows(t, edited); Ui.Shows(t, "已保存");
            Down();
            As(Stub.Player("fg"));
            // Another player finds the thread under its new title, is offered 举报, but not 编辑.
            t = OpenThread("生化感染区", edited);
            Ui.Find(t, "举报");
            Ui.Gone(t, "编辑");
        }

        [Test]
        public void OwnerPinsDigestsLocksAndDeletes()
        {
            string title = Title("Mod");
            As(Stub.Player("fh")); Post("chat", title);
            As(Stub.Owner());
            var f = Forum("综合闲聊");
            var t = Open(f, title);
            Ui.Click(t, "置顶");
            // The pin shows in the thread window and, with the 【置顶】 prefix, in the forum list
            // still open behind it.
            Ui.Shows(t, "取消置顶"); Ui.Shows(f, "【置顶】" + title);
            Ui.Click(t, "加精");
            // The prefixes stack in a fixed order: pin first, then digest.
            Ui.Shows(t, "取消加精"); Ui.Shows(t, "【置顶】【精品】" + title);
            Ui.Click(t, "锁帖");
            Ui.Shows(t, "已锁帖，不能回复");
            // Even the owner cannot reply once the thread is locked; the refusal replaces the
            // reply.
            Ui.Type(Box(t, true), "too late");
            Ui.Click(t, "发送回复");
            Ui.Shows(t, "帖子已锁定，不能回复");
            Ui.Click(t, "删帖");
            var c = Ui.WaitForm("删除帖子");
            Ui.Click(c, "确认删除");
            // Deleting closes the thread window and removes the title from the list behind it.
            Ui.WaitGone(t);
            Ui.Gone(f, title);
        }

        [Test]
        public void AdminModeratesButNeitherDeletesNorBans()
        {
            string title = Title("Adm"), admin = Stub.Player("fi");
            As(admin); Post("chat", title);
            // The id is read from "me" while the token is still the author's; the owner then
            // promotes that id with role=super.
            string id = Jsn.S(Obj(Api("me", "")), "id");
            As(Stub.Owner()); Assert.AreEqual("true", Jsn.S(Obj(Api("admin_set", "id=" + id + "&role=super")), "ok"));
            As(admin);
            var f = Forum("综合闲聊");
            // A super admin gets the 举报 · 禁言 entry a plain player lacks.
            Ui.Find(f, "举报 · 禁言");
            var t = Open(f, title);
            Ui.Click(t, "锁帖");
            Ui.Shows(t, "解锁");
            // Locking works, but the owner-only delete and ban buttons stay hidden.
            Ui.Gone(t, "删帖"); Ui.Gone(t, "禁言作者");
        }

        [Test]
        public void OwnerBansAnAuthorWhosePostsAreRefusedThenUnbans()
        {
            string title = Title("Ban"), author = Stub.Player("fj");
            // game is read after the author's posts and is matched against the 已禁言 notice and the
            // mute row in Unban.
            As(author); Post("dis", title); string game = Stub.Game();
            As(Stub.Owner());
            var t = OpenThread("枪王竞赛区", title);
            Ui.Click(t, "禁言作者");
            var b = Ui.WaitForm("禁言");
            Ui.Click(b, "确认禁言");
            Ui.WaitGone(b);
            Ui.Shows(t, "已禁言 " + game);
            Down();
            As(author);
            var f = Forum("枪王竞赛区");
            Ui.Click(f, "＋ 发新帖");
            var c = Ui.WaitForm("发新帖");
            Ui.Type(Box(c, false), Title("Muted")); Ui.Type(Box(c, true), "muted body");
            Ui.Click(c, "发布");
            // The muted author's new thread is refused in the compose dialog itself.
            Ui.Shows(c, "你已被禁言");
            Down();
            As(Stub.Owner());
            // Lifting the mute lets the final Post succeed; Post asserts ok, so the unban is
            // checked there.
            Unban(game);
            Down();
            As(author);
            Post("dis", Title("Free"));
        }

        // Opens 举报 · 禁言 from the forum and lifts the mute of the named player there.
        static void Unban(string game)
        {
            Ui.Click(Forum(null), "举报 · 禁言");
            var m = Ui.WaitForm("论坛管理");
            // The mute row is found by its "game · 到" label prefix.
            var row = Ui.Find(m, game + " · 到");
            // 解除 is looked up inside that label's parent, so another muted player's button is
            // never pressed.
            Ui.Click(Ui.Find(Ui.Call(() => row.Parent), "解除"));
            Ui.Gone(m, game + " · 到");
        }

        [Test]
        public void ReportsAreHandledByDeletingBanningOrIgnoring()
        {
            // Three threads by one author, one for each way of handling a report.
            string t1 = Title("Rep"), t2 = Title("Rep"), t3 = Title("Rep"), author = Stub.Player("fk");
            As(author); Post("dis", t1); Post("dis", t2); Post("dis", t3); string game = Stub.Game();
            // Each reason is unique, so act can find the one card that carries it.
            string r1 = Stub.NewNick("why"), r2 = Stub.NewNick("why"), r3 = Stub.NewNick("why");
            As(Stub.Player("fl"));
            var t = OpenThread("枪王竞赛区", t1);
            Ui.Click(t, "举报");
            var r = Ui.WaitForm("举报");
            Ui.Type(Box(r, true), r1);
            Ui.Click(r, "提交举报");
            Ui.WaitGone(r);
            Ui.Shows(t, "已提交举报");
            // The second and third reports go straight through the API; only the first uses the
            // dialog.
            Api("forum_report", "tid=" + Tid("dis", t2) + "&pid=0&reason=" + r2);
            Api("forum_report", "tid=" + Tid("dis", t3) + "&pid=0&reason=" + r3);
            Down();
            As(Stub.Owner());
            Ui.Click(Forum(null), "举报 · 禁言");
            var m = Ui.WaitForm("论坛管理");
            // Presses a button on the card of the report with the given reason.
            Action<string, string> act = (reason, button) =>
            {
                // Finds the control whose text holds 理由：reason, presses the named button inside
                // its parent card, and expects that card to disappear.
                Ui.Click(Ui.Find(Ui.Call(() => Ui.All(m).First(c => c.Text.Contains("理由：" + reason)).Parent), button));
                Ui.Gone(m, "理由：" + reason);
            };
            act(r1, "忽略");
            act(r2, "删内容");
            act(r3, "禁言3天");
            // 禁言3天 mutes the author, whose row then shows in the same window's mute list.
            Ui.Shows(m, game + " · 到");
            // An ignored report leaves its thread viewable.
            Assert.AreEqual("true", Jsn.S(Obj(Api("forum_view", "id=" + Tid("dis", t1))), "ok"), "ignoring deleted the thread");
            // 删内容 removes the reported thread from listing even with filter=all.
            Assert.AreEqual(0, Jsn.A(Obj(Api("forum_list", "board=dis&filter=all&q=" + Uri.EscapeDataString(t2)))["threads"]).Count, "the reported thread is still listed");
            Down();
            As(Stub.Owner());
            // Lifts the mute the report handling added, so the author is not left muted.
            Unban(game);
        }
    }
}
