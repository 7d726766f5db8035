// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsAdmin.cs: the admin panel (owner and super only; only the owner grants or revokes super/owner) and redeem codes.
using System;
using System.Collections.Generic;
using System.Linq;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    static readonly string[] Roles = { "user", "vip", "super", "owner" };

    static JO Deny(Req r)
    {
        if (r.U == null) return Fail(NoLoginMsg);
        return IsStaff(r.U) ? null : Fail("没有管理权限");
    }

    // A super may not touch the owner's account.
    static JO Target(Req r, out User t)
    {
        t = ById(r.I("id", 0));
        if (t == null) return Fail("玩家不存在");
        if (t.Role == "owner" && r.U.Role != "owner") return Fail("管理员不能修改服主");
        return null;
    }

    static JO AdminList(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        return Ok("users", Db.Users.Select(x =>
        {
            var lv = Lv(x);
            return O("id", x.Id, "nick", x.Nick, "game_nick", x.Game, "role", x.Role, "lv", lv.Lv, "lv_title", lv.Title, "lv_color", lv.Color,
                     "coins", x.Coins, "kills", x.Kills, "deaths", x.Deaths, "items_cnt", ItemsCnt(x), "created", Ts(x.Created));
        }).ToList(),
        "levels", Db.Levels.Select(l => O("lv", l.Lv, "title", l.Title, "need", l.Need, "coins", l.Coins, "item_code", l.ItemCode, "item_dur", l.ItemDur)).ToList());
    }

    // One entry per stack; the name carries duration and count so the admin can tell stacks of one item apart.
    static JO AdminGet(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        var t = ById(r.I("id", 0));
        if (t == null) return Fail("玩家不存在");
        return Ok("items", Stacks(t).Select(s => O("code", s.It.Code, "name", s.It.Name + " · " + DurCn(s.Dur) + " ×" + s.Units.Count, "mg_img", "",
                                                   "icon", "http://www.launcher.example/img/items/" + s.It.Code + ".png", "durable", s.Dur)).ToList());
    }

    static JO AdminSet(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        var me = r.U;
        User t;
        deny = Target(r, out t);
        if (deny != null) return deny;
        if (r.S("delete") == "1")
        {
            if (t == me) return Fail("不能删除自己");
            if (t.Role == "super" && me.Role != "owner") return Fail("只有服主能删除管理员");
            DeleteUser(t);
            return Ok("msg", "已删除玩家 " + t.Game);
        }
        if (r.Has("delitem"))
        {
            string code = r.S("delitem"), dur = r.S("dur");
            Prune(t);
            int n = t.Units.RemoveAll(x => x.Code == code && (!r.Has("dur") || x.Dur == dur));
            Prune(t);
            if (n == 0) return Fail("他没有这件道具");
            return Ok("msg", "道具已删除（" + n + " 件）");
        }
        string role = r.Has("role") ? r.S("role") : t.Role;
        if (!Roles.Contains(role)) return Fail("身份不对");
        if (role != t.Role)
        {
            if (t == me) return Fail("不能修改自己的身份");
            if (me.Role != "owner" && (role == "super" || role == "owner" || t.Role == "super")) return Fail("只有服主能授予或取消管理员");
        }
        long coins = t.Coins;
        int kills = t.Kills, deaths = t.Deaths;
        if (r.Has("coins") && (!long.TryParse(r.S("coins").Trim(), out coins) || coins < 0)) return Fail("游戏币要填不小于 0 的整数");
        if (r.Has("kills") && (!int.TryParse(r.S("kills").Trim(), out kills) || kills < 0)) return Fail("击杀要填不小于 0 的整数");
        if (r.Has("deaths") && (!int.TryParse(r.S("deaths").Trim(), out deaths) || deaths < 0)) return Fail("死亡要填不小于 0 的整数");
        t.Role = role;
        if (coins != t.Coins) Coin(t, coins - t.Coins, "admin", "管理员 " + me.Game + " 调整");
        t.Kills = kills;
        t.Deaths = deaths;
        return Ok("msg", "已保存");
    }

    static void DeleteUser(User t)
    {
        var now = DateTime.Now;
        foreach (var l in Db.Lots.Where(x => x.State == "open"))
        {
            if (l.Seller == t.Id)
            {
                Refund(l, "卖家账号已删除");
                l.State = "cancelled";
                l.SoldTs = now;
            }
            else if (l.Bidder == t.Id)
            {
                l.Bidder = 0;
                l.Bid = 0;
            }
        }
        Db.Users.Remove(t);
        foreach (string k in Db.Tokens.Where(p => p.Value == t.Id).Select(p => p.Key).ToList()) Db.Tokens.Remove(k);
        foreach (var x in Db.Users) x.Friends.Remove(t.Id);
        Db.Reqs.RemoveAll(q => q.From == t.Id || q.To == t.Id);
    }

    // lv = 0: follow exp again; lv = k: lock to the k-th entry of the level table (LV k).
    static JO AdminLvSet(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        User t;
        deny = Target(r, out t);
        if (deny != null) return deny;
        int lv = r.I("lv", -1);
        if (lv < 0 || lv > Db.Levels.Count) return Fail("等级不对");
        t.LvLock = lv;
        return Ok("msg", lv == 0 ? "等级跟随经验" : "等级锁定为 LV" + Db.Levels[lv - 1].Lv);
    }

    static JO AdminAddItem(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        var t = ById(r.I("id", 0));
        if (t == null) return Fail("玩家不存在");
        var it = ItemBy(r.S("code"));
        if (it == null) return Fail("没有这件道具");
        string dur = r.S("dur");
        if (dur != "d7" && dur != "d30" && dur != "perm") return Fail("时长不对");
        int cnt = r.I("cnt", 1);
        if (cnt < 1 || cnt > 50) return Fail("数量要 1-50");
        for (int i = 0; i < cnt; i++) AddUnit(t, it, dur, true);
        return Ok("msg", "已赠送 " + t.Game + "：" + it.Name + "（" + DurCn(it.Flat ? "perm" : dur) + "）×" + cnt);
    }

    static JO AdminCodes(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        return Ok("free", Db.Codes.Count(c => c.Used == 0),
                  "codes", Db.Codes.AsEnumerable().Reverse().Select(c => O("id", c.Id, "code", c.Code, "coins", c.Coins, "used", c.Used,
                                                                           "used_nick", c.UsedNick, "created", Ts(c.Created))).ToList());
    }

    static JO AdminCodeGen(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        int count = r.I("count", 0), coins = r.I("coins", 0);
        if (count < 1 || count > 100) return Fail("一次生成 1-100 张");
        if (coins < 1 || coins > 10000000) return Fail("面值要 1-10000000 币");
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        for (int i = 0; i < count; i++)
        {
            string code;
            do
            {
                var c = new char[14];
                for (int k = 0; k < c.Length; k++) c[k] = k == 4 || k == 9 ? '-' : abc[Rnd.Next(abc.Length)];
                code = new string(c);
            } while (Db.Codes.Any(x => x.Code == code));
            Db.Codes.Add(new RedeemCode { Id = Db.NextCode++, Code = code, Coins = coins, Created = DateTime.Now });
        }
        return Ok("msg", "已生成 " + count + " 张卡密，每张 " + coins + " 币");
    }

    static JO AdminCodeDel(Req r)
    {
        var deny = Deny(r);
        if (deny != null) return deny;
        var c = Db.Codes.FirstOrDefault(x => x.Id == r.I("id", 0));
        if (c == null) return Fail("卡密不存在");
        if (c.Used != 0) return Fail("只能作废未使用的卡密");
        c.Used = 2;
        return Ok("msg", "已作废卡密 " + c.Code);
    }
}
