// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsShop.cs: shop catalogue, buying, the warehouse (use / discard) and gifts between friends.
using System;
using System.Collections.Generic;
using System.Linq;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    // With a token, "trial" is 0 for the items this player has already tried (the trial is once per item).
    static JO ItemsAct(Req r)
    {
        return Ok("items", Db.Items.Select(i => O("code", i.Code, "name", i.Name, "price", i.Price, "kind", i.Kind,
                                                   "body", i.Body, "desc", i.Desc, "trial", r.U != null && r.U.Trials.Contains(i.Code) ? 0 : i.Trial)).ToList());
    }

    static JO Buy(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var it = ItemBy(r.S("code"));
        string dur = r.S("dur");
        if (it == null) return Fail("没有这件道具");
        if (!Durs.Contains(dur)) return Fail("时长不对");
        if (it.Flat)
        {
            if (dur == "trial") return Fail("卡类道具不能体验");
            dur = "perm";
        }
        else if (dur == "trial")
        {
            if (it.Trial == 0) return Fail("这件道具不提供体验");
            if (u.Trials.Contains(it.Code)) return Fail("每件道具只能体验一次，你已经体验过了");
        }
        long cost = ShopPrice(it, dur);
        if (u.Coins < cost) return Fail("游戏币不足，需要 " + cost + " 币");
        if (dur == "trial") u.Trials.Add(it.Code);
        Coin(u, -cost, "buy", it.Name + " · " + DurCn(dur));
        u.ExpSpend += cost;
        AddUnit(u, it, dur);
        return Ok("msg", "购买成功：" + it.Name + "（" + DurCn(dur) + "）" + (it.IsCard ? "，已放进「我的仓库」" : "，到「我的仓库」点使用才会在游戏内生效"));
    }

    static JO Use(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var s = FindStack(u, r.S("code"), r.S("dur"));
        if (s == null) return Fail("仓库里没有这件道具（可能已到期）");
        if (s.It.IsCard) return Fail("卡类道具不用启用，在对应的功能里直接使用");
        if (r.S("on") == "0")
        {
            u.On.Remove(s.Key);
            return Ok("msg", "已停用：" + s.It.Name);
        }
        var off = new List<string>();
        if (s.It.Slot.Length > 0)
            foreach (var o in Stacks(u))
                if (o.Key != s.Key && o.On && o.It.Slot == s.It.Slot)
                {
                    u.On.Remove(o.Key);
                    if (!off.Contains(o.It.Name)) off.Add(o.It.Name);
                }
        u.On.Add(s.Key);
        return Ok("msg", "已启用：" + s.It.Name + (off.Count > 0 ? "（同类的 " + string.Join("、", off) + " 已自动停用）" : ""));
    }

    // The launcher asks for the login password; the super password is accepted as well.
    static JO Discard(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var s = FindStack(u, r.S("code"), r.S("dur"));
        if (s == null) return Fail("仓库里没有这件道具（可能已到期）");
        string pass = r.S("pass");
        if (Hash(u.Salt, pass) != u.PassHash && Hash(u.Salt, pass.Trim()) != u.SkeyHash) return Fail("密码不对");
        int n = Math.Max(1, Math.Min(r.I("cnt", 1), s.Units.Count));
        Take(u, s, n);
        Coin(u, 0, "discard", "销毁 " + s.It.Name + " · " + DurCn(s.Dur) + " ×" + n);
        return Ok("msg", "已销毁 " + s.It.Name + " ×" + n);
    }

    // Trial units cannot be given away (a trial is once per player).
    static JO FrItems(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "items", Empty());
        return Ok("items", Stacks(u).Where(s => s.Dur != "trial")
                                     .Select(s => O("code", s.It.Code, "dur", s.Dur, "name", s.It.Name, "cnt", s.Units.Count)).ToList());
    }

    // A transfer: coins move from sender to friend, and the units move with the time they have left.
    static JO FrGift(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = ById(r.I("to", 0));
        if (t == null || !u.Friends.Contains(t.Id)) return Fail("只能赠送给好友");
        long coins = r.L("coins", -1);
        if (coins < 0) return Fail("游戏币数量不对");
        int cnt = r.I("cnt", 1);
        Stack s = null;
        if (r.S("code").Length > 0)
        {
            s = FindStack(u, r.S("code"), r.S("dur"));
            if (s == null) return Fail("仓库里没有这件道具（可能已到期）");
            if (s.Dur == "trial") return Fail("体验道具不能赠送");
            if (cnt < 1 || cnt > 99) return Fail("数量要 1-99");
            if (cnt > s.Units.Count) return Fail("数量超过库存（只有 " + s.Units.Count + " 件）");
        }
        if (coins == 0 && s == null) return Fail("至少要送游戏币或一件道具");
        if (coins > u.Coins) return Fail("游戏币不足");
        var parts = new List<string>();
        if (coins > 0)
        {
            Coin(u, -coins, "gift_out", "送给 " + t.Game);
            Coin(t, coins, "gift_in", "来自 " + u.Game);
            parts.Add(coins + " 游戏币");
        }
        if (s != null)
        {
            Prune(t);
            t.Units.AddRange(Take(u, s, cnt));
            parts.Add(s.It.Name + "（" + DurCn(s.Dur) + "）×" + cnt);
        }
        string what = string.Join(" + ", parts);
        var now = DateTime.Now;
        Db.GiftLog.Add(new GiftRow { Uid = u.Id, Kind = "gift_out", Note = "送给 " + t.Game + "：" + what, Ts = now });
        Db.GiftLog.Add(new GiftRow { Uid = t.Id, Kind = "gift_in", Note = u.Game + " 送来：" + what, Ts = now });
        return Ok("msg", "已送给 " + t.Game + "：" + what);
    }

    static JO GiftLogAct(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "logs", Empty());
        return Ok("logs", Db.GiftLog.Where(x => x.Uid == u.Id).Reverse().Take(50)
                                    .Select(x => O("kind", x.Kind, "note", x.Note, "ts", Ts(x.Ts))).ToList());
    }
}
