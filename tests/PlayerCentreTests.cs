// The player centre (账户 / 商城 → ShowWallet): header chips, shop, warehouse, levels, KDA rank,
// security, server status, the friends badge and logging out, driven through OpenAccount as the
// button opens it, against the stand-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Each test makes a fresh account through Stub, opens the player centre with OpenAccount as
    /// the button does, acts on it through Ui, and checks both the window and the server's own
    /// record via Stub.As(tok, "me"). The finally blocks close the window and reset the Launcher
    /// statics the centre leaves behind.
    /// </summary>
    [TestFixture]
    public class PlayerCentreTests
    {
        // A new account (game name in game); coins and kills are set through the owner's admin act.
        static string Account(out string game, long coins = -1, int kills = -1)
        {
            Ui.Start();
            string tok = Stub.Player("pc", out game);
            // -1 leaves a value untouched. Whenever kills is set, deaths is set to 3, which the
            // KDA test relies on (99999 / 3 = 33333.00).
            if (coins >= 0 || kills >= 0)
                Stub.Set(tok, (coins >= 0 ? "coins=" + coins : "") + (kills >= 0 ? "&kills=" + kills + "&deaths=3" : ""));
            return tok;
        }

        /// <summary>
        /// Reads the coins from the server's reply, not from the window, so purchases are checked
        /// where they are stored.
        /// </summary>
        static long Coins(string tok) { return Jsn.L(Stub.As(tok, "me"), "coins"); }

        // The warehouse as the server has it: "code/dur×cnt(on)" joined by spaces.
        static string Stock(string tok)
        {
            // For example "vip_armor/d7×1 vip_armor/d30×1", in the order the server lists them.
            // "(on)" is added when on_cnt is above zero.
            return string.Join(" ", Jsn.A(Stub.As(tok, "me")["active_items"]).Select(o => Jsn.D(o)).Select(d => Jsn.S(d, "code") + "/" + Jsn.S(d, "dur") + "×" + Jsn.S(d, "cnt") + (Jsn.I(d, "on_cnt") > 0 ? "(on)" : "")));
        }

        // 账户 / 商城 with this token: OpenAccount asks for me and opens ShowWallet.
        static Form Open(string tok, string game)
        {
            // OpenAccount reads the static token, so the token must be set before the call is
            // posted to the UI thread.
            token = tok;
            Ui.Post(OpenAccount);
            // The title joins the two parts with two spaces on each side of the dot. The login
            // form's title uses single spaces.
            return Ui.WaitForm("玩家中心  ·  " + game);
        }

        static void Close(Form f)
        {
            // The form may already be closed, as after logging out, so f.Close is only posted
            // while the form is still listed.
            if (Ui.Forms().Contains(f)) Ui.Post(() => f.Close());
            Ui.WaitGone(f);
            // These statics outlive the window, so they are reset here to put the next test back
            // on the shop's default category and bag view 1.
            token = ""; g_catShop = ""; g_catBag = ""; g_bagView = 1;
        }



        // A dialog's button: the confirm / text prompt / reward popup opened from the centre.
        static void Answer(string title, string button, string typed = null)
        {
            Form d = Ui.WaitForm(title);
            if (typed != null) Ui.Type(Ui.OfType<TextBox>(d)[0], typed);
            Ui.Press(d, button);
            // Waiting for the dialog to close keeps the next step from racing it.
            Ui.WaitGone(d);
        }

        static string Chips(Form f)
        {
            // Runs on the UI thread. Avatar chips give only their value (the game name) and stat
            // chips give caption=value, all joined by "|".
            return Ui.Call(() => string.Join("|", Ui.All(f).OfType<AvatarChip>().Select(c => c.Val)
                .Concat(Ui.All(f).OfType<StatChip>().Select(c => c.Cap + "=" + c.Val))));
        }

        static ItemCard Card(Form f, string name) { return Ui.OfType<ItemCard>(f).FirstOrDefault(c => c.NM == name); }
        static InvCard[] Bag(Form f) { return Ui.OfType<InvCard>(f); }
        static string BagText(Form f) { return string.Join(" ", Bag(f).Select(c => c.NM + (c.ON > 0 ? "(on)" : ""))); }

        // The card's 启用/停用 button: a left-button release inside its toggle area.
        static void Toggle(InvCard c)
        {
            Ui.Post(() =>
            {
                // ToggleRect is private and OnMouseUp protected, so both are reached by
                // reflection. The release at the rect's centre stands in for a real click, posted
                // so it runs on the UI thread.
                var r = (Rectangle)typeof(InvCard).GetProperty("ToggleRect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
            });
        }

        [Test]
        public void HeaderChipsShowTheAccount()
        {
            string game, tok = Account(out game);
            Form f = Open(tok, game);
            try
            {
                // A new account starts at LV1 with 500 coins, and its registration date is
                // today's.
                Assert.AreEqual(game + "|等级=LV1 新兵|地区=未登记地区|游戏币=500|身份=普通玩家|注册=" + DateTime.Now.ToString("yyyy-MM-dd"), Chips(f));
                // The selected pill is found as the one whose Tag is the bool true.
                Assert.AreEqual("道具商城", Ui.Call(() => Ui.All(f).OfType<Pill>().First(p => p.Tag is bool && (bool)p.Tag).Text), "the shop is the page shown first");
            }
            finally { Close(f); }
        }

        [Test]
        public void ShopBuysEachDurationAtItsPriceIntoTheWarehouse()
        {
            string game, tok = Account(out game, 20000);
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "护甲");
                Assert.IsTrue(T.WaitFor(() => Ui.OfType<ItemCard>(f).Select(c => c.NM).SequenceEqual(new[] { "护甲包" }), 10000), "the armour category shows the armour only");
                StringAssert.Contains("7 天 150 币 · 30 天 450 币 · 永久 1500 币", Ui.Texts(f));
                // The duration buttons are looked up by part of their text. The 7-day one is
                // preselected and carries the ✓.
                Assert.AreEqual(new[] { "体验2小时", "✓ 7天·150币", "30天·450币", "永久·1500币" }, new[] { "体验", "✓", "30天", "永久" }.Select(t => Ui.Btn(f, t).Text).ToArray());
                long left = 20000; int own = 0;
                // The empty chip buys the preselected 7 days. Running totals: 20000 − 150 = 19850,
                // − 450 = 19400, − 1500 = 17900, with 1, 2 and 3 owned.
                foreach (var d in new[] { new { chip = "", cost = 150 }, new { chip = "30天", cost = 450 }, new { chip = "永久", cost = 1500 } })
                {
                    if (d.chip.Length > 0) Ui.Press(f, d.chip);
                    Ui.Press(f, "立即购买");
                    Answer("确认购买", "确认购买");
                    left -= d.cost; own++;
                    Assert.IsTrue(T.WaitFor(() => Card(f, "护甲包").OWN == own, 10000), "the card shows " + own + " owned");
                    Assert.AreEqual(left, Coins(tok), d.chip);
                    // The header shows the balance through CoinShort, so the expectation uses the
                    // same formatting.
                    StringAssert.Contains("游戏币=" + CoinShort(left.ToString()), Chips(f), "the header follows the coins");
                }
                Assert.AreEqual("vip_armor/d7×1 vip_armor/d30×1 vip_armor/perm×1", Stock(tok));
                // A rename card is one flat price, permanent.
                Ui.Press(f, "改名");
                Assert.IsTrue(T.WaitFor(() => Card(f, "改名卡") != null && Card(f, "改名卡").Sel, 10000));
                Assert.AreEqual("✓ 永久·1000币", Ui.Btn(f, "✓").Text);
                Ui.Press(f, "立即购买");
                Answer("确认购买", "确认购买");
                Assert.IsTrue(T.WaitFor(() => Card(f, "改名卡").OWN == 1, 10000));
                // 17900 − 1000 = 16900 left.
                Assert.AreEqual(left - 1000, Coins(tok));
            }
            finally { Close(f); }
        }

        [Test]
        public void TrialWorksOnceAndShortCoinsAreRefused()
        {
            string game, tok = Account(out game);
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "枪械");
                Assert.IsTrue(T.WaitFor(() => Card(f, "黄金 M4A1") != null && Card(f, "黄金 M4A1").Sel, 10000));
                Ui.Press(f, "免费体验");
                // The trial goes through the same 确认购买 dialog, but its button reads 确认体验.
                Answer("确认购买", "确认体验");
                Assert.IsTrue(T.WaitFor(() => Card(f, "黄金 M4A1").OWN == 1, 10000));
                Assert.AreEqual("gold_m4/trial×1", Stock(tok));
                Assert.AreEqual(500, Coins(tok), "the trial is free");
                // Once used, no trial pill stays visible, whichever wording it carries.
                Assert.IsFalse(Ui.OfType<Pill>(f).Any(p => p.Visible && (p.Text.StartsWith("免费体验") || p.Text.StartsWith("体验"))), "the trial is offered once");
                // 10 × 300 is more than the 500 coins: refused before any confirm.
                Ui.Press(f, "永久");
                Ui.Press(f, "立即购买");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("游戏币不足，需要 3000 币"), 10000), Ui.Texts(f));
                // No 确认购买 dialog may open, and the coins stay at 500.
                Assert.IsFalse(Ui.Forms().Any(x => Ui.Call(() => x.Text) == "确认购买"));
                Assert.AreEqual(500, Coins(tok));
            }
            finally { Close(f); }
        }

        [Test]
        public void WarehouseViewsCategoriesAndSwitchingOnAndOff()
        {
            string game, tok = Account(out game, 5000);
            // The items are bought through Stub directly, not the shop, so the warehouse is the
            // only view under test.
            foreach (string c in new[] { "wing_angel", "wing_flame", "gold_ak" }) Stub.As(tok, "buy", "code=" + c + "&dur=d7");
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "我的仓库");
                // The gun comes first although it was bought last, so the order comes from the
                // window, not from purchase order.
                Assert.IsTrue(T.WaitFor(() => BagText(f) == "黄金 AK47 天使之翼 烈焰之翼", 10000), BagText(f));
                // 列表, 大图 and 小图 map to modes 0, 2 and 1. 小图 comes last, so the view ends on 1, the
                // value Close resets to.
                foreach (var v in new[] { new { pill = "列表", mode = 0 }, new { pill = "大图", mode = 2 }, new { pill = "小图", mode = 1 } })
                {
                    Ui.Press(f, v.pill);
                    Assert.IsTrue(T.WaitFor(() => Bag(f).Length == 3 && Bag(f).All(c => c.Mode == v.mode), 10000), v.pill);
                }
                Ui.Press(f, "装饰");
                Assert.IsTrue(T.WaitFor(() => BagText(f) == "天使之翼 烈焰之翼", 10000), BagText(f));
                Ui.Press(f, "全部");
                Assert.IsTrue(T.WaitFor(() => Bag(f).Length == 3, 10000));
                // One wing at a time; a gun with them.
                string[] steps = { "天使之翼", "烈焰之翼", "黄金 AK47", "黄金 AK47" };
                string[] after = { "黄金 AK47 天使之翼(on) 烈焰之翼", "黄金 AK47 天使之翼 烈焰之翼(on)", "黄金 AK47(on) 天使之翼 烈焰之翼(on)", "黄金 AK47 天使之翼 烈焰之翼(on)" };
                for (int i = 0; i < steps.Length; i++)
                {
                    Toggle(Bag(f).First(c => c.NM == steps[i]));
                    Assert.IsTrue(T.WaitFor(() => BagText(f) == after[i], 10000), "after switching " + steps[i] + ": " + BagText(f));
                }
                // The server records the final state too: only the flame wing is on.
                Assert.AreEqual("gold_ak/d7×1 wing_angel/d7×1 wing_flame/d7×1(on)", Stock(tok));
            }
            finally { Close(f); }
        }

        [Test]
        public void DiscardingNeedsTheLoginPassword()
        {
            string game, tok = Account(out game);
            Stub.As(tok, "buy", "code=tag_pro&dur=d7"); Stub.As(tok, "buy", "code=vip_hp&dur=d7");
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "我的仓库");
                Assert.IsTrue(T.WaitFor(() => Bag(f).Length == 2, 10000));
                // The card is clicked again before each 销毁 so that the same item is the one
                // chosen.
                Ui.Click(Bag(f).First(c => c.NM == "专属称号"));
                Ui.Press(f, "销毁");
                Answer("销毁道具", "确定", "wrong-pass");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("密码不对"), 10000), Ui.Texts(f));
                // A wrong password leaves both items on the server.
                Assert.AreEqual("vip_hp/d7×1 tag_pro/d7×1", Stock(tok));
                Ui.Click(Bag(f).First(c => c.NM == "专属称号"));
                Ui.Press(f, "销毁");
                Answer("销毁道具", "确定", Stub.Pass);
                Assert.IsTrue(T.WaitFor(() => BagText(f) == "生命强化", 10000), BagText(f));
                Assert.AreEqual("vip_hp/d7×1", Stock(tok));
            }
            finally { Close(f); }
        }

        [Test]
        public void RenameCardRenamesAndTheTitleFollows()
        {
            string game, tok = Account(out game, 1000);
            // Keeps the name's length by replacing only its first two characters.
            string nw = "N_" + game.Substring(2);
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "我的仓库");
                Ui.Press(f, "改名卡改名");
                Answer("改名卡改名", "确定", nw);
                // With no card the rename is refused and the server keeps the old game name.
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("你没有改名卡"), 10000), "no card, no rename: " + Ui.Texts(f));
                Assert.AreEqual(game, Jsn.S(Stub.As(tok, "me"), "game"));
                // The 1000 coins given are not spent by this purchase, which goes through Stub.
                Stub.As(tok, "buy", "code=rename_card&dur=perm");
                Ui.Press(f, "改名卡改名");
                Answer("改名卡改名", "确定", nw);
                Assert.IsTrue(T.WaitFor(() => Ui.Call(() => f.Text) == "玩家中心  ·  " + nw, 10000));
                // The topmost Label is the title drawn in the window, checked apart from the
                // form's Text.
                Assert.AreEqual("玩家中心  ·  " + nw, Ui.Call(() => f.Controls.OfType<Label>().OrderBy(l => l.Top).First().Text), "the title drawn on the window");
                Assert.IsTrue(T.WaitFor(() => Chips(f).StartsWith(nw + "|"), 10000), Chips(f));
                Assert.AreEqual(nw, Jsn.S(Stub.As(tok, "me"), "game"));
                // Renaming consumes the permanent card, so the warehouse is empty.
                Assert.AreEqual("", Stock(tok), "the card is used up");
            }
            finally { Close(f); }
        }

        [Test]
        public void LevelsPageClaimsTheReachedRewards()
        {
            // 30 kills × 15 = 450 exp: LV2 (100 coins) reached, LV3 not.
            string game, tok = Account(out game, -1, 30);
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "等级 · 称号");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("LV 2"), 10000));
                StringAssert.Contains("可领取\n", Ui.Texts(f) + "\n");
                Ui.Press(f, "领取奖励 1 份");
                Answer("升级奖励", "收下奖励");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("暂无可领奖励") && Ui.Texts(f).Contains("已领取"), 10000), Ui.Texts(f));
                // 500 starting coins + 100 for LV2 = 600.
                Assert.AreEqual(600, Coins(tok));
                Assert.IsFalse(Ui.Texts(f).Contains("可领取"));
                // The last level row scrolls into the part of the list the page shows.
                Control list = Ui.Find(f, "LV2").Parent.Parent, last = Ui.Call(() => list.Controls[list.Controls.Count - 1]);
                Ui.Do(() => ((Panel)list).ScrollControlIntoView(last));
                // The row must lie inside the parent's client height once the list's own offset is
                // added.
                Assert.That(Ui.Call(() => last.Top >= 0 && list.Top + last.Bottom <= list.Parent.ClientSize.Height), "the last level row is out of sight");
            }
            finally { Close(f); }
        }

        [Test]
        public void KdaRankListsTheTop20()
        {
            // 99999 kills over 3 deaths puts this account first. Players are registered until the
            // server's ranking holds at least 21, so the page must cut the list to 20.
            string game, tok = Account(out game, -1, 99999);
            while (Jsn.A(Obj(Post("act=rank&n=100"))["top"]).Count < 21) Stub.Register(Stub.NewNick("rk"), "R_" + Stub.NewNick("r"));
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "KDA排行");
                Assert.IsTrue(T.WaitFor(() => Ui.OfType<RankCard>(f).Length == 20, 10000), "rows: " + Ui.OfType<RankCard>(f).Length);
                RankCard top = Ui.OfType<RankCard>(f)[0];
                Assert.AreEqual(new object[] { 1, game, "99999", "3", "33333.00" }, new object[] { top.Rank, top.Nick, top.Kills, top.Deaths, top.Kda });
            }
            finally { Close(f); }
        }

        [Test]
        public void ServerStatusShowsEachZoneOnlineOrOffline()
        {
            string game, tok = Account(out game);
            Form f = Open(tok, game);
            // ip2 shares the first three parts of the address. Its last part is 250, or 251 when
            // ip already ends in .250, so the two servers never collide.
            string ip = Environment.GetEnvironmentVariable("LAUNCHER_SERVER_IP"), ip2 = ip.Substring(0, ip.LastIndexOf('.') + 1) + (ip.EndsWith(".250") ? "251" : "250");
            var off = T.Run("mono", "stubs/server/bin/Debug/net48/StubServer.exe " + Path.GetTempPath(), new Dictionary<string, string> { { "LAUNCHER_SERVER_IP", ip2 }, { "STUB_OFFLINE", "27016" } });
            try
            {
                Ui.Press(f, "服务器状态");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("KZ 跳跃服 27015：在线\n生化感染服 27016：在线\n枪王竞赛服 27017：在线"), 15000), Ui.Texts(f));
                // The same page against a server whose zombie zone does not answer.
                Assert.IsTrue(T.WaitFor(() => Jsn.S(Obj(new System.Net.WebClient().UploadString("http://" + ip2 + "/api/v1.php", "act=captcha")), "id").Length > 0, 20000));
                // The refresh below is expected to query the address in LAUNCHER_SERVER_IP, which
                // is why only the variable changes. finally restores it and stops the second
                // server.
                Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", ip2);
                Ui.Press(f, "刷新状态");
                Assert.IsTrue(T.WaitFor(() => Ui.Texts(f).Contains("KZ 跳跃服 27015：在线\n生化感染服 27016：离线\n枪王竞赛服 27017：在线"), 15000), Ui.Texts(f));
            }
            finally { Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", ip); T.KillGroup(off); Close(f); }
        }

        [Test]
        public void SecurityChangesThePasswordWithTheSuperPassword()
        {
            string game, tok = Account(out game);
            string nick = Jsn.S(Stub.As(tok, "me"), "nick");
            Form f = Open(tok, game);
            try
            {
                Ui.Press(f, "安全设置");
                // The page answers in the footer label (ShowWallet's lblFootMsg, the scope's msg).
                Label foot = Ui.Call(() => f.Controls.OfType<Label>().OrderBy(l => l.Top).Last());
                Func<string, string, string> change = (skey, nw) =>
                {
                    // The footer is cleared first so that an old message is not read as the answer
                    // to this attempt.
                    Ui.Do(() => foot.Text = "");
                    TextBox[] t = Ui.OfType<TextBox>(f);
                    Ui.Type(t[0], skey); Ui.Type(t[1], nw);
                    Ui.Press(f, "更换登录密码");
                    string seen = "";
                    // If nothing appears within 10 s, the attempt returns "".
                    T.WaitFor(() => (seen = Ui.Call(() => foot.Text)).Length > 0, 10000);
                    return seen;
                };
                Assert.AreEqual("两个密码都要填", change("", "newpass77"));
                Assert.AreEqual("两个密码都要填", change(Stub.Skey, ""));
                Assert.AreEqual("超级密码不对", change("badkey", "newpass77"));
                // After the three refusals, logging in with the new password must give no token.
                Assert.AreEqual("", Jsn.S(Obj(Post("act=login&nick=" + nick + "&pass=newpass77")), "token"), "refused changes change nothing");
                Assert.AreEqual("登录密码已修改", change(Stub.Skey, "newpass77"));
                Assert.AreEqual(new[] { "", "" }, Ui.OfType<TextBox>(f).Select(t => Ui.Call(() => t.Text)).ToArray(), "the fields are cleared");
                Assert.AreNotEqual("", Jsn.S(Obj(Post("act=login&nick=" + nick + "&pass=newpass77")), "token"));
            }
            finally { Close(f); }
        }

        [Test]
        public void FriendsNavShowsTheUnreadCountAndLogoutShowsTheLogin()
        {
            string game, tok = Account(out game), other;
            string tok2 = Account(out other);
            // The second account sends a friend request to the first one's id, giving the single
            // unread item counted on the nav button.
            Stub.As(tok2, "friend_add", "user_id=" + Jsn.S(Stub.As(tok, "me"), "id"));
            File.WriteAllText(TokenFile(), tok);   // as the login saved it
            Form f = Open(tok, game);
            try
            {
                Assert.AreEqual("好友 · 消息 (1)", Ui.Btn(f, "好友").Text);
                Ui.Press(f, "退出登录");
                Ui.WaitGone(f);
                Form login = Ui.WaitForm("玩家中心 · 登录 / 注册");
                // Logging out must clear the static token and delete the saved token file.
                Assert.AreEqual("", token);
                Assert.IsFalse(File.Exists(TokenFile()), "the saved token is cleared too");
                Ui.Press(login, "关闭");
                // After the logout the centre is already gone, so Close in finally only waits and
                // resets the statics.
                Ui.WaitGone(login);
            }
            finally { Close(f); }
        }
    }
}
