// The admin panel (管理中心, BuildAdmin) as the role chip of the player centre opens it, with GiftItem
// and 卡密管理 (CodeDlg) reached from it, and a code redeemed through the coins chip; driven as the
// owner, a super and a plain player against the stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Unlike AuctionTests this fixture has no base class, so each test begins with Account, which
    /// calls Ui.Start before it makes a fresh player. Shut runs after every test and is also called
    /// partway through a test to switch accounts.
    /// </summary>
    [TestFixture]
    public class AdminTests
    {


        // A new plain account: its token, id and game name.
        static string Account(out int id, out string game)
        {
            Ui.Start();
            string tok = Stub.Player("ad", out game);
            // The id comes from the account's own "me" reply. Later steps match it against
            // admin_list rows and against the "#id   " text of the panel's list rows.
            id = Jsn.I(Stub.As(tok, "me"), "id");
            return tok;
        }

        // The player as the owner's admin_list has it.
        static Dictionary<string, object> Row(int id)
        {
            // Fetched again with the owner's token on every call, so it shows the server after the
            // last save. First throws when the id is missing from admin_list, which fails the
            // test.
            return Jsn.A(Stub.As(Stub.Owner(), "admin_list")["users"]).Select(o => Jsn.D(o)).First(u => Jsn.I(u, "id") == id);
        }

        static string Stock(string tok)
        {
            // Formats the me reply's active_items as "code/dur×cnt" joined by spaces, in the order
            // the server returns them, for example "vip_armor/d7×1 vip_armor/d30×2". An account
            // with no items gives "", which the assertion at the end of the plain-player test
            // relies on.
            return string.Join(" ", Jsn.A(Stub.As(tok, "me")["active_items"]).Select(o => Jsn.D(o)).Select(d => Jsn.S(d, "code") + "/" + Jsn.S(d, "dur") + "×" + Jsn.S(d, "cnt")));
        }

        // 账户 / 商城 with this token, then a click on one of the centre's header chips (身份, 游戏币).
        static Form Chip(string tok, string cap)
        {
            // The launcher's static token must be set before OpenAccount is posted, so the centre
            // opens as this account. The title waited for carries that account's game name from
            // me.
            token = tok;
            Ui.Post(OpenAccount);
            Form f = Ui.WaitForm("玩家中心  ·  " + Jsn.S(Stub.As(tok, "me"), "game"));
            StatChip c = null;
            T.WaitFor(() => (c = Ui.OfType<StatChip>(f).FirstOrDefault(x => x.Cap == cap)) != null, 10000);
            Ui.Click(c);
            return f;
        }

        // The panel opened with the role chip, with the player searched by game name and picked.
        static Form Pick(string tok, int id, string game)
        {
            // The role chip opens 管理中心 only for an owner or super. A plain player's press opens
            // nothing, as PlainPlayersRoleChipOpensNothingAndTheServerRefusesThem checks.
            Chip(tok, "身份");
            Form d = Ui.WaitForm("管理中心");
            // Waiting for the count line makes sure the list has loaded before the search text is
            // typed.
            Ui.Shows(d, " 人 · 显示 ");
            Ui.Type(Ui.OfType<TextBox>(d)[0], game);
            Press(d, "搜索");
            Assert.IsTrue(T.WaitFor(() => Ui.Texts(d).Contains("显示 1 人"), 10000), "the search shows the one player");
            // List rows are found by their text prefix: "#", the id, then three spaces.
            Ui.Click(d, "#" + id + "   ");
            // The header line has to confirm the pick before any action, because every panel
            // action works on the picked player.
            Assert.IsTrue(T.WaitFor(() => Ui.Texts(d).Contains("已选中  ·  ID #" + id + "   " + game), 10000));
            return d;
        }

        static void Press(Control root, string text)
        {
            Pill p = null;
            // Only visible pills with exactly this text count, and the wait lasts up to 10
            // seconds. The assert below turns a pill that never appears into a named failure.
            T.WaitFor(() => (p = Ui.OfType<Pill>(root).FirstOrDefault(x => x.Visible && x.Text == text)) != null, 10000);
            Assert.IsNotNull(p, "no pill " + text);
            Ui.Click(p);
        }


        // Inside its parents' visible areas, with no sibling above it covering it.
        static bool Seen(Control c)
        {
            // Runs on the UI thread. It walks up from the control and, at each level, requires the
            // control to lie wholly inside its parent's client area. It also requires that no
            // visible sibling with a lower child index overlaps it; in WinForms a lower index in
            // Controls sits higher in the z-order, so such a sibling would be drawn on top.
            return Ui.Call(() =>
            {
                // The loop reuses the parameter c to climb the parent chain. The check stops at
                // the top-level form, which has no parent.
                for (; c.Parent != null; c = c.Parent)
                {
                    Control p = c.Parent;
                    if (!p.ClientRectangle.Contains(c.Bounds)) return false;
                    for (int i = 0; i < p.Controls.GetChildIndex(c); i++) if (p.Controls[i].Visible && p.Controls[i].Bounds.IntersectsWith(c.Bounds)) return false;
                }
                return true;
            });
        }

        // A click on a button of the panel that the user can see.
        static void Use(Control root, string text)
        {
            Control b = Ui.Find(root, text);
            // The Seen check catches a button laid out outside the panel's visible area or covered
            // by another control, which a direct click on the control would not notice.
            Assert.IsTrue(Seen(b), text + " is hidden");
            Ui.Click(b);
        }

        // The panel's message line, where the user can see it.
        static void Says(Control root, string text)
        {
            Label m = null;
            // The label text is read on the UI thread. On a timeout the assert prints the panel's
            // whole text dump.
            T.WaitFor(() => (m = Ui.OfType<Label>(root).FirstOrDefault(l => Ui.Call(() => l.Text) == text)) != null, 10000);
            Assert.IsNotNull(m, "not shown: " + text + "\n" + Ui.Texts(root));
            Assert.IsTrue(Seen(m), text + " is hidden");
        }

        /// <summary>
        /// Captions of the ItemTile controls, one tile per stack of the picked player's items.
        /// </summary>
        static string[] Strip(Form d) { return Ui.Call(() => Ui.OfType<ItemTile>(d).Select(b => b.Cap).ToArray()); }

        // The code's row in 卡密管理.
        static string CodeRow(Form cd, string code)
        {
            Label l = null;
            // Matches the first label whose text starts with the code. After 10 seconds with no
            // match it returns "" rather than null, so the callers' Contains assertions fail with
            // a message.
            T.WaitFor(() => (l = Ui.OfType<Label>(cd).FirstOrDefault(x => x.Text.StartsWith(code))) != null, 10000);
            return l == null ? "" : Ui.Call(() => l.Text);
        }

        // Closes what the test opened, innermost first, and logs out.
        [TearDown]
        public void Shut()
        {
            // Forms are closed last-opened first, and each one must be gone before the next is
            // closed. The launcher's main form is left open. Clearing the token leaves the next
            // step logged out.
            foreach (Form f in Ui.Forms().Reverse().Where(x => x != form)) { Ui.Post(() => f.Close()); Ui.WaitGone(f); }
            token = "";
        }

        [Test]
        public void OwnerSetsRoleCoinsKillsDeathsAndLevel()
        {
            int id; string game, tok = Account(out id, out game);
            Form d = Pick(Stub.Owner(), id, game);
            // By their order in the panel, t[0] is the search box, t[1], t[2] and t[3] are the
            // coins, kills and deaths boxes, and c[0] and c[1] are the role and level combos.
            TextBox[] t = Ui.OfType<TextBox>(d);
            ComboBox[] c = Ui.OfType<ComboBox>(d);
            Assert.AreEqual("500", Ui.Call(() => t[1].Text), "the coins box shows the picked player's coins");
            // Kills saved with the level combo left alone: the level still follows experience (100 kills, LV4).
            Ui.Do(() => t[2].Text = "100");
            Use(d, "保存");
            Ui.Shows(d, "杀 100 / 死 0");
            Assert.AreEqual(4, Jsn.I(Row(id), "lv"), "the level follows experience");
            // Role index 1 gives "vip". Level index 0 is 跟随经验, so index n pins LVn; index 3
            // therefore gives LV3, whatever experience the 12 kills and 4 deaths earn.
            Ui.Do(() => { c[0].SelectedIndex = 1; c[1].SelectedIndex = 3; t[1].Text = "4321"; t[2].Text = "12"; t[3].Text = "4"; });
            Use(d, "保存");
            Ui.Shows(d, "4321 币");
            var u = Row(id);
            Assert.AreEqual("vip|4321|12|4|3", string.Join("|", new[] { "role", "coins", "kills", "deaths", "lv" }.Select(k => Jsn.S(u, k))));
            StringAssert.Contains("杀 12 / 死 4", Ui.Texts(d));
            StringAssert.Contains("LV3 " + Jsn.S(u, "lv_title"), Ui.Texts(d));
            // 3821 is 4321 minus the 500 coins a new account starts with, as the assertion at the
            // start of this test shows.
            Assert.IsTrue(Jsn.A(Stub.As(tok, "coin_log")["rows"]).Select(o => Jsn.D(o)).Any(r => Jsn.S(r, "kind") == "admin" && Jsn.L(r, "delta") == 3821), "the change is in the coin log");
            // 管理员 is super; the level's first entry (跟随经验) lets the level follow experience again.
            Ui.Do(() => { c[0].SelectedIndex = 2; c[1].SelectedIndex = 0; });
            Use(d, "保存");
            Ui.Shows(d, "已保存 · 等级跟随经验");
            Assert.IsTrue(T.WaitFor(() => Jsn.S(Row(id), "role") == "super", 10000));
            // With the level following experience again, it drops from the pinned LV3 to the LV1
            // that 12 kills and 4 deaths earn.
            Assert.AreEqual(1, Jsn.I(Row(id), "lv"));
        }

        [Test]
        public void OwnerGivesItemsAndDeletesOneStack()
        {
            int id; string game, tok = Account(out id, out game);
            Form d = Pick(Stub.Owner(), id, game);
            // The same item is given at two durations. A stack is keyed by code and duration, so
            // this makes two stacks rather than one.
            foreach (var g in new[] { new { dur = "30 天", cnt = "2" }, new { dur = "7 天", cnt = "1" } })
            {
                Use(d, "送道具");
                Form gd = Ui.WaitForm("赠送道具  ·  #" + id);
                ComboBox cb = Ui.OfType<ComboBox>(gd)[0];
                // Chooses the combo entry whose text begins with the code followed by a space.
                Ui.Do(() => cb.SelectedIndex = cb.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith("vip_armor ")));
                Press(gd, g.dur);
                TextBox n = Ui.OfType<TextBox>(gd)[0];
                // The count box must lie inside the dialog's visible area once a duration has been
                // pressed.
                Assert.IsTrue(Seen(n), "the count box is hidden");
                Ui.Type(n, g.cnt);
                Press(gd, "确定赠送");
                Ui.WaitGone(gd);
            }
            Assert.IsTrue(T.WaitFor(() => Strip(d).Length == 2, 10000), "the strip shows both stacks: " + string.Join(",", Strip(d)));
            Assert.AreEqual("vip_armor/d7×1 vip_armor/d30×2", Stock(tok));
            // Deleting the 30-day stack leaves the 7-day one.
            Ui.Click(Ui.OfType<ItemTile>(d).First(b => b.Cap.Contains("30 天")));
            // The selection line has to appear before 删除所选 can act on the chosen tile.
            Ui.Shows(d, "（选中：");
            Use(d, "删除所选");
            Assert.IsTrue(T.WaitFor(() => Strip(d).Length == 1, 10000));
            StringAssert.Contains("7 天", Strip(d)[0]);
            Assert.AreEqual("vip_armor/d7×1", Stock(tok));
        }

        [Test]
        public void CodesAreGeneratedListedDeletedAndShowUsedOnceRedeemed()
        {
            int id; string game, tok = Account(out id, out game);
            string owner = Stub.Owner();
            var before = Jsn.A(Stub.As(owner, "admin_codes")["codes"]).Select(o => Jsn.S(Jsn.D(o), "code")).ToList();
            Chip(owner, "身份");
            Form d = Ui.WaitForm("管理中心");
            Use(d, "卡密管理");
            Form cd = Ui.WaitForm("卡密管理");
            TextBox[] t = Ui.OfType<TextBox>(cd);
            // t[0] holds the number of codes to make and t[1] the coins on each code.
            Ui.Do(() => { t[0].Text = "2"; t[1].Text = "300"; });
            Press(cd, "生成卡密");
            List<string> fresh = null;
            Assert.IsTrue(T.WaitFor(() => (fresh = Jsn.A(Stub.As(owner, "admin_codes")["codes"]).Select(o => Jsn.S(Jsn.D(o), "code")).Except(before).ToList()).Count == 2, 10000));
            foreach (string code in fresh) StringAssert.Contains("300 币   ｜   未使用", CodeRow(cd, code));
            Ui.Shows(cd, "未使用 " + Jsn.I(Stub.As(owner, "admin_codes"), "free") + " 张");
            // Delete the first: confirm, and the row shows 已删除 with no delete button.
            Ui.Click(Ui.Call(() => Ui.OfType<Label>(cd).First(x => x.Text.StartsWith(fresh[0])).Parent.Controls.OfType<Pill>().First()));
            Form cf = Ui.WaitForm("删除卡密");
            Press(cf, "删除");
            Ui.WaitGone(cf);
            Assert.IsTrue(T.WaitFor(() => CodeRow(cd, fresh[0]).Contains("已删除"), 10000));
            // Once the code is deleted, its row has no Pill left.
            Assert.IsFalse(Ui.Call(() => Ui.OfType<Label>(cd).First(x => x.Text.StartsWith(fresh[0])).Parent.Controls.OfType<Pill>().Any()));
            // Closes the panel and the code dialog and logs out before the player takes over.
            Shut();
            // The player redeems the other one with the coins chip's 卡密兑换.
            Chip(tok, "游戏币");
            Form coin = Ui.WaitForm("游戏币明细");
            Press(coin, "卡密兑换");
            Form pr = Ui.WaitForm("卡密兑换");
            Ui.Type(Ui.OfType<TextBox>(pr)[0], fresh[1]);
            Press(pr, "确定");
            Ui.WaitGone(pr);
            // 800 is the 500 starting coins plus the code's 300.
            Assert.IsTrue(T.WaitFor(() => Jsn.L(Stub.As(tok, "me"), "coins") == 800, 10000));
            Ui.Shows(coin, "卡密 " + fresh[1]);
            Shut();
            Chip(owner, "身份");
            Use(Ui.WaitForm("管理中心"), "卡密管理");
            // Reopened as the owner, the redeemed code's row now names the player's game name.
            StringAssert.Contains("已使用 · " + game, CodeRow(Ui.WaitForm("卡密管理"), fresh[1]));
        }

        [Test]
        public void PlainPlayersRoleChipOpensNothingAndTheServerRefusesThem()
        {
            int id; string game, tok = Account(out id, out game);
            Form f = Chip(tok, "身份");
            // A fixed pause is used because nothing is expected to open, so waiting for a form
            // would only time out.
            System.Threading.Thread.Sleep(1500);
            // Besides the main form, only the player centre may be open.
            Assert.AreEqual(1, Ui.Forms().Count(x => x != form), "only the centre is open: " + string.Join(" | ", Ui.Forms().Select(x => Ui.Call(() => x.Text))));
            foreach (string a in new[] { "admin_list", "admin_get&id=1", "admin_set&id=" + id + "&coins=99999", "admin_lvset&id=" + id + "&lv=5",
                                         "admin_additem&id=" + id + "&code=vip_armor&dur=perm&cnt=1", "admin_codes", "admin_codegen&count=1&coins=9", "admin_codedel&id=1" })
            {
                // Splits "act&args" at the first '&'. The appended "&" gives a bare act a split
                // point: "admin_list" gives amp = 10, its length, and Math.Min makes args "".
                // "admin_get&id=1" gives amp = 9, act "admin_get" and args "id=1".
                int amp = (a + "&").IndexOf('&');
                // Calls the API directly with the token Chip set, bypassing the panel.
                var r = Obj(Api(a.Substring(0, amp), a.Substring(Math.Min(amp + 1, a.Length))));
                Assert.AreEqual("false|没有管理权限", Jsn.S(r, "ok") + "|" + Jsn.S(r, "msg"), a);
            }
            // No refused call changed anything: the account still has 500 coins, LV1 and no items.
            Assert.AreEqual("500|1|", Jsn.S(Row(id), "coins") + "|" + Jsn.S(Row(id), "lv") + "|" + Stock(tok));
        }

        [Test]
        public void SuperOpensThePanelButOnlyTheOwnerGrantsSuper()
        {
            int sid, pid; string sgame, pgame, stok = Account(out sid, out sgame);
            Account(out pid, out pgame);
            // The owner grants super through the API, so only the super's use of the panel is
            // under test.
            Assert.AreEqual("true", Jsn.S(Stub.As(Stub.Owner(), "admin_set", "id=" + sid + "&role=super"), "ok"));
            Form d = Pick(stok, pid, pgame);
            ComboBox role = Ui.OfType<ComboBox>(d)[0];
            // Index 2 is 管理员, which is the super role.
            Ui.Do(() => role.SelectedIndex = 2);
            Use(d, "保存");
            Says(d, "只有服主能授予或取消管理员");
            Assert.AreEqual("user", Jsn.S(Row(pid), "role"));
            // Index 1 is VIP, which a super may grant.
            Ui.Do(() => role.SelectedIndex = 1);
            Use(d, "保存");
            Assert.IsTrue(T.WaitFor(() => Jsn.S(Row(pid), "role") == "vip", 10000), "a super may make a VIP");
        }

        [Test]
        public void PanelActsNeedAPickedPlayerAndItemAndCodeCountsInRange()
        {
            int id; string game, tok = Account(out id, out game);
            string owner = Stub.Owner();
            Chip(owner, "身份");
            Form d = Ui.WaitForm("管理中心");
            Control old = Ui.Find(d, "#" + id + "   ");
            foreach (string b in new[] { "保存", "删除所选", "送道具" })
            {
                // Clears any earlier "先在…" message, so Says only passes if this press sets the
                // message again.
                Ui.Do(() => Ui.All(d).OfType<Label>().Where(l => l.Text.StartsWith("先在")).ToList().ForEach(l => l.Text = ""));
                Use(d, b);
                Says(d, "先在列表里点一个玩家");
            }
            // The two forms are the centre and the panel, so 送道具 opened no gift dialog without a
            // picked player.
            Assert.AreEqual(2, Ui.Forms().Count(x => x != form), "送道具 opened nothing");
            Use(d, "刷新");
            // The row captured before 刷新 must be disposed, which shows the list rebuilds its rows
            // rather than reusing them.
            Assert.IsTrue(T.WaitFor(() => old.IsDisposed, 10000), "the list's old rows are disposed");
            // The owner's row, then the player's: only the player's keeps the check mark.
            Ui.Click(d, "#" + Jsn.S(Stub.As(owner, "me"), "id") + "   ");
            Ui.Click(d, "#" + id + "   ");
            Ui.Shows(d, "已选中  ·  ID #" + id + " ");
            // Counts the lines of the text dump that start with the check mark.
            Assert.AreEqual(1, Ui.Texts(d).Split('\n').Count(x => x.StartsWith("✓")), "only the picked row has the check mark");
            Use(d, "删除所选");
            // A player is picked now, but no item tile is, so the panel asks for a tile.
            Says(d, "先在「他的道具」里点一条要删的道具");
            Use(d, "卡密管理");
            Form cd = Ui.WaitForm("卡密管理");
            // The code count is taken before the invalid attempts, and no attempt may change it.
            int n = Jsn.A(Stub.As(owner, "admin_codes")["codes"]).Count;
            TextBox[] t = Ui.OfType<TextBox>(cd);
            // The three cases: counts of 0 and 101 fall outside 1-100, and 0 coins is below 1.
            foreach (var c in new[] { new { cnt = "0", co = "5", say = "数量请填 1-100" }, new { cnt = "101", co = "5", say = "数量请填 1-100" }, new { cnt = "1", co = "0", say = "每张币数请填 ≥1" } })
            {
                Ui.Do(() => { t[0].Text = c.cnt; t[1].Text = c.co; });
                Press(cd, "生成卡密");
                Ui.Shows(cd, c.say);
                // Clears the message so the next case cannot pass on the old text.
                Ui.Do(() => Ui.All(cd).OfType<Label>().Where(l => l.Text == c.say).ToList().ForEach(l => l.Text = ""));
            }
            Assert.AreEqual(n, Jsn.A(Stub.As(owner, "admin_codes")["codes"]).Count, "no code was made");
        }
    }
}
