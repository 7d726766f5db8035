// The player auction: 玩家拍卖所 on the main window, its list, search and category filter, and the dialogs its
// buttons open (我要卖, 我的挂单 / 成交), driven through their own controls against the stand-in with two or more accounts.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Each test switches accounts through As. The API helpers below call as whichever account is
    /// current. Tests call Down between accounts and then reopen the auction.
    /// </summary>
    [TestFixture]
    public class AuctionTests : UiFixture
    {
        /// <summary>
        /// The token is set on the UI thread. An empty string browses logged out.
        /// </summary>
        static void As(string tok) { Ui.Do(() => token = tok); }
        static long Coins() { return Jsn.L(Obj(Api("me", "")), "coins"); }
        static bool Owns(string code) { return Jsn.A(Obj(Api("me", ""))["active_items"]).Any(o => Jsn.S(Jsn.D(o), "code") == code); }
        static void Ok(string act, string args) { var r = Obj(Api(act, args)); Assert.AreEqual("true", Jsn.S(r, "ok"), act + ": " + Jsn.S(r, "msg")); }
        // Buys a 7-day item in the shop and lists it, as the sell dialog's call does.
        static void Sell(string code, int price, int buyout) { Ok("buy", "code=" + code + "&dur=d7"); Ok("auction_new", "code=" + code + "&dur=d7&price=" + price + "&buyout=" + buyout); }
        static long Lot(string seller, string code)
        {
            // An empty kw lists every open lot. First throws when this seller has no lot of that
            // code.
            return Jsn.A(Obj(Api("auction_list", "kw="))["items"]).Select(Jsn.D).Where(o => Jsn.S(o, "seller") == seller && Jsn.S(o, "code") == code).Select(o => Jsn.L(o, "lot")).First();
        }


        static Form Auction()
        {
            var b = Ui.Find(form, "玩家拍卖所");
            // The button is found by its text, and that text is read again on the UI thread.
            Assert.AreEqual("玩家拍卖所", Ui.Call(() => b.Text), "the auction is open");
            Ui.Click(b);
            return Ui.WaitForm("玩家拍卖所");
        }
        // The list row of a seller's lot of the named item (rows are rebuilt on every reload).
        static Control Row(Form f, string name, string seller)
        {
            Control row = null;
            // A lot row is a Panel with one child starting with the item name and one ending with
            // " " plus the seller's game name. The search polls because rows are rebuilt on every
            // reload.
            T.WaitFor(() => (row = Ui.Call(() => Ui.All(f).FirstOrDefault(p => p is Panel && p.Controls.Cast<Control>().Any(c => c.Text.StartsWith(name))
                && p.Controls.Cast<Control>().Any(c => c.Text.EndsWith(" " + seller))))) != null, 10000);
            Assert.IsNotNull(row, "no lot of " + name + " by " + seller);
            return row;
        }
        /// <summary>
        /// Presses the first Pill in the row. The first press bids, and a second press on a lot
        /// that already has a bid closes it at the buy-it-now price.
        /// </summary>
        static void Bid(Form f, string name, string seller) { Ui.Click(Ui.OfType<Pill>(Row(f, name, seller))[0]); }
        /// <summary>
        /// Picks the category by its display text.
        /// </summary>
        static void Category(Form f, string cat) { var cb = Ui.OfType<ComboBox>(f)[0]; Ui.Do(() => cb.SelectedItem = cat); }
        // The text of the open message box (Mono draws it; the form keeps it in msgbox_text), then presses OK.
        static string Box()
        {
            string s = null;
            // Reads the private msgbox_text field of Mono's MessageBoxForm by reflection on the UI
            // thread, waiting up to 15 seconds.
            T.WaitFor(() => (s = Ui.Call(() => Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm")
                .Select(x => (string)x.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(x)).FirstOrDefault())) != null, 15000);
            Ui.Answer("OK");
            return s;
        }

        [Test]
        public void ListSearchAndCategoryFilter()
        {
            string seller = Stub.Player("aa");
            // Sell buys each item for 7 days and then lists it, giving this seller two lots.
            As(seller); string game = Stub.Game(); Sell("gold_ak", 150, 300); Sell("tag_pro", 50, 0);
            As("");
            var f = Auction();
            Row(f, "黄金 AK47", game); Row(f, "专属称号", game);
            Category(f, "枪械");
            Ui.Gone(f, "专属称号"); Row(f, "黄金 AK47", game);
            Category(f, "称号");
            Ui.Gone(f, "黄金 AK47"); Row(f, "专属称号", game);
            Category(f, "全部分类");
            Row(f, "黄金 AK47", game);
            Ui.Type(Ui.OfType<TextBox>(f)[0], "AK47");
            Ui.Click(f, "搜索道具");
            Ui.Gone(f, "专属称号"); Row(f, "黄金 AK47", game);
        }

        [Test]
        public void CategoryOfAnItem()
        {
            // A code containing "region" still gives 称号 because its kind is tag.
            Assert.AreEqual("称号", AuctionCat("region_tag", "tag"), "kind comes before code");
            Assert.AreEqual("装饰", AuctionCat("wing_angel", "deco"));
            Assert.AreEqual("枪械", AuctionCat("gold_m4", "m4"));
            Assert.AreEqual("卡券", AuctionCat("birth_card", ""));
            Assert.AreEqual("其他", AuctionCat("vip_hp", "hp"));
        }

        [Test]
        public void ListAnItemRefusingAPriceAboveTheShopPrice()
        {
            string seller = Stub.Player("ab");
            As(seller); string game = Stub.Game(); Ok("buy", "code=gold_ak&dur=d7");
            var f = Auction();
            Ui.Click(f, "我要卖");
            var s = Ui.WaitForm("上架道具");
            // 150 is half of the 300 shop price that gold_ak has for 7 days.
            Ui.Shows(s, "黄金 AK47 · 7 天 ×1"); Ui.Shows(s, "商城价 300 · 最低可挂 150");
            var boxes = Ui.OfType<TextBox>(s);
            Ui.Type(boxes[0], "400");
            Ui.Click(s, "挂到玩家拍卖所");
            Ui.Shows(s, "起拍价不能高于商城价 300 币");
            Ui.Type(boxes[0], "200");
            Ui.Click(s, "挂到玩家拍卖所");
            Ui.WaitGone(s);
            Row(f, "黄金 AK47", game);
            // Listing moves the item out of the seller's items and into the lot.
            Assert.IsFalse(Owns("gold_ak"), "the item is still in the warehouse");
        }

        [Test]
        public void BidsRefusedOnOwnLotOrShortOfCoinsAndTheBuyItNowPriceEndsTheLot()
        {
            string seller = Stub.Player("ac");
            As(seller); string game = Stub.Game(); Sell("tag_pro", 50, 100);
            var f = Auction();
            Bid(f, "专属称号", game);
            Assert.AreEqual("不能竞拍自己的挂单", Box());
            Down();
            // 300 + 200 spends all 500 coins of the new account, so a 50-coin bid is refused.
            As(Stub.Player("ad")); Ok("buy", "code=gold_m4&dur=d7"); Ok("buy", "code=vip_hp&dur=d7");
            f = Auction();
            Bid(f, "专属称号", game);
            Assert.AreEqual("游戏币不足，这次出价要 50 币", Box());
            Down();
            string buyer = Stub.Player("ae");
            As(buyer);
            f = Auction();
            Bid(f, "专属称号", game);
            Ui.Shows(f, "出价成功，当前最高 50 币");
            Bid(f, "专属称号", game);
            Ui.Shows(f, "一口价成交，专属称号 已放进你的仓库");
            Ui.Gone(f, " " + game);
            Assert.IsTrue(Owns("tag_pro"), "the buyer did not get the item");
            // 400 is 500 minus the 100 buy-it-now price, which is the whole payment, the 50 bid
            // included.
            Assert.AreEqual(400, Coins(), "the buyer pays the buy-it-now price");
            As(seller);
            // The seller started with 500, paid 100 for tag_pro for 7 days, and received 70.
            Assert.AreEqual(500 - 100 + 70, Coins(), "the seller gets 70%");
        }

        [Test]
        public void MyLotsShowSellingSoldAndWithdrawnAndWithdrawingReturnsTheItem()
        {
            string seller = Stub.Player("af");
            As(seller); string game = Stub.Game(); Sell("gold_ak", 150, 300); Sell("tag_pro", 50, 100);
            As(Stub.Player("ag"));
            long lot = Lot(game, "tag_pro");
            // The first bid opens at 50 and the second closes the lot at 100, so tag_pro shows as
            // sold below.
            Ok("auction_bid", "lot=" + lot); Ok("auction_bid", "lot=" + lot);
            As(seller);
            var f = Auction();
            Ui.Click(f, "我的挂单 / 成交");
            var m = Ui.WaitForm("我的挂单 / 成交");
            Ui.Shows(m, "黄金 AK47 · 最低 150 币 · 当前 暂无追加 · 一口价 300 · 剩 ");
            Ui.Shows(m, "专属称号 · 100 币 · 已成交 ");
            // The only lot still selling is the gold_ak one.
            Ui.Click(m, "下架");
            Ui.Shows(m, "已下架");
            Ui.Shows(m, "没有在卖的挂单"); Ui.Shows(m, "黄金 AK47 · 150 币 · 已下架 ");
            Ui.Gone(f, " " + game);
            Assert.IsTrue(Owns("gold_ak"), "the withdrawn item did not come back");
        }
    }
}
