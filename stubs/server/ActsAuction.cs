// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsAuction.cs: the player auction house (the acts the live dialogs call). Lots whose time is up are
// settled whenever any auction act runs: the highest bid wins and the seller gets 70%.
using System;
using System.Collections.Generic;
using System.Linq;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    // lowest start price the house allows for an item
    static int PMin(Item it) { return Math.Max(50, it.Price / 2); }

    static void Settle()
    {
        var now = DateTime.Now;
        foreach (var l in Db.Lots.Where(x => x.State == "open" && x.End <= now).ToList()) Close(l);
    }

    static void Close(Lot l)
    {
        var seller = ById(l.Seller);
        var buyer = l.Bidder > 0 ? ById(l.Bidder) : null;
        string name = ItemBy(l.Unit.Code).Name;
        l.SoldTs = DateTime.Now;
        if (buyer != null)
        {
            l.State = "sold";
            l.Final = l.Bid;
            buyer.Units.Add(l.Unit);
            if (seller != null) Coin(seller, l.Bid * 70 / 100, "auction", "拍卖成交：" + name + "（成交价 " + l.Bid + "，扣 30% 手续费）");
        }
        else
        {
            l.State = "unsold";
            if (seller != null) seller.Units.Add(l.Unit);
        }
    }

    static void Refund(Lot l, string why)
    {
        var b = l.Bidder > 0 ? ById(l.Bidder) : null;
        if (b != null && l.Bid > 0) Coin(b, l.Bid, "auction", why + "，退回出价：" + ItemBy(l.Unit.Code).Name);
        l.Bidder = 0;
        l.Bid = 0;
    }

    static JO AuctionCfg(Req r)
    {
        Settle();
        return Ok("open", true, "msg", "");
    }

    static JO AuctionList(Req r)
    {
        Settle();
        string kw = r.S("kw").Trim();
        var now = DateTime.Now;
        return Ok("items", Db.Lots.Where(l => l.State == "open" && (kw.Length == 0 || Has(ItemBy(l.Unit.Code).Name, kw) || Has(l.Unit.Code, kw)))
            .OrderBy(l => l.End).Select(l =>
            {
                var it = ItemBy(l.Unit.Code);
                return O("lot", l.Id, "code", it.Code, "kind", it.Kind, "display", it.Name, "dur", l.Unit.Dur,
                         "min_price", l.MinPrice, "buy_price", l.BuyPrice, "price", l.Shop, "nbid", l.NBid,
                         "leftmin", (int)Math.Ceiling((l.End - now).TotalMinutes), "seller", Name(l.Seller));
            }).ToList());
    }

    // Each bid raises the lot by 50 (the first bid is the start price); reaching the buy-out price sells at once.
    // The bid is held from the bidder's coins and handed back when someone bids higher.
    static JO AuctionBid(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        Settle();
        long id = r.L("lot", 0);
        var l = Db.Lots.FirstOrDefault(x => x.Id == id);
        if (l == null || l.State != "open") return Fail("这个挂单已经结束了");
        if (l.Seller == u.Id) return Fail("不能竞拍自己的挂单");
        string name = ItemBy(l.Unit.Code).Name;
        int next = l.Bid == 0 ? l.MinPrice : l.Bid + 50;
        if (l.BuyPrice > 0 && next >= l.BuyPrice) next = l.BuyPrice;
        long need = l.Bidder == u.Id ? next - l.Bid : next;
        if (u.Coins < need) return Fail("游戏币不足，这次出价要 " + need + " 币");
        if (l.Bidder == u.Id) Coin(u, -need, "auction", "拍卖加价：" + name + "（" + next + " 币）");
        else
        {
            Refund(l, "拍卖被超价");
            Coin(u, -next, "auction", "拍卖出价：" + name + "（" + next + " 币）");
        }
        l.Bid = next;
        l.Bidder = u.Id;
        l.NBid++;
        if (l.BuyPrice > 0 && next >= l.BuyPrice)
        {
            Close(l);
            return Ok("msg", "一口价成交，" + name + " 已放进你的仓库");
        }
        return Ok("msg", "出价成功，当前最高 " + next + " 币");
    }

    static JO AuctionInv(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "items", Empty(), "rules", new JO());
        Settle();
        var stacks = Stacks(u).Where(s => s.Dur != "trial").ToList();
        var rules = new JO();
        foreach (var s in stacks) rules[s.It.Code] = O("pmin", PMin(s.It));
        return Ok("items", stacks.Select(s => O("name", s.It.Name, "dur", s.Dur, "cnt", s.Units.Count, "code", s.It.Code, "shop", ShopPrice(s.It, s.Dur))).ToList(),
                  "rules", rules);
    }

    static JO AuctionNew(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        Settle();
        var s = FindStack(u, r.S("code"), r.S("dur"));
        if (s == null || s.Dur == "trial") return Fail("仓库里没有这件可上架的道具");
        int shop = (int)ShopPrice(s.It, s.Dur), pmin = PMin(s.It), price = r.I("price", 0), bo = r.I("buyout", 0);
        if (price < pmin) return Fail("起拍价不能低于 " + pmin + " 币");
        if (price > shop) return Fail("起拍价不能高于商城价 " + shop + " 币");
        if (bo != 0 && (bo <= price || bo > shop)) return Fail("一口价要高于起拍价，且不超过商城价 " + shop + " 币");
        var l = new Lot { Id = Db.NextLot++, Seller = u.Id, Unit = Take(u, s, 1)[0], MinPrice = price, BuyPrice = bo, Shop = shop,
                          End = DateTime.Now.AddMinutes(Program.LotMinutes) };
        Db.Lots.Add(l);
        return Ok("msg", "已上架：" + s.It.Name + "，挂单 " + Program.LotMinutes + " 分钟");
    }

    static JO AuctionMy(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "on", Empty(), "history", Empty());
        Settle();
        var mine = Db.Lots.Where(l => l.Seller == u.Id).OrderByDescending(l => l.Id).ToList();
        return Ok("on", mine.Where(l => l.State == "open").Select(l => O("id", l.Id, "name", ItemBy(l.Unit.Code).Name, "price", l.MinPrice,
                                                                         "cur_bid", l.Bid, "buyout", l.BuyPrice, "end_ts", Ts(l.End))).ToList(),
                  "history", mine.Where(l => l.State != "open").Take(50).Select(l => O("status", l.State, "name", ItemBy(l.Unit.Code).Name,
                                                                                     "price", l.State == "sold" ? l.Final : l.MinPrice, "sold_ts", Ts(l.SoldTs.Value))).ToList());
    }

    static JO AuctionCancel(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        Settle();
        long id = r.L("id", 0);
        var l = Db.Lots.FirstOrDefault(x => x.Id == id && x.Seller == u.Id);
        if (l == null || l.State != "open") return Fail("这个挂单已经结束了");
        Refund(l, "卖家下架");
        l.State = "cancelled";
        l.SoldTs = DateTime.Now;
        u.Units.Add(l.Unit);
        return Ok("msg", "已下架，道具已退回仓库");
    }
}
