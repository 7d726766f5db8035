// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsAccount.cs: account and session acts, profile, config blob, coins, levels, rank and server status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    static JO Captcha(Req r)
    {
        var now = DateTime.Now;
        foreach (string k in Db.Captchas.Where(p => p.Value.Expire < now).Select(p => p.Key).ToList()) Db.Captchas.Remove(k);
        int a = Rnd.Next(1, 10), b = Rnd.Next(1, 10);
        bool plus = a < b || Rnd.Next(2) == 0;
        string id = RandHex(8);
        Db.Captchas[id] = new Captcha { Answer = plus ? a + b : a - b, Expire = now.AddMinutes(10) };
        return Ok("id", id, "q", a + (plus ? " + " : " - ") + b + " = ?");
    }

    static JO Register(Req r)
    {
        string nick = r.S("nick").Trim(), game = r.S("game").Trim(), pass = r.S("pass"), skey = r.S("skey").Trim();
        string secQ = r.S("sec_q").Trim(), secA = r.S("sec_a").Trim();
        if (!Regex.IsMatch(nick, "^[A-Za-z0-9_]{2,16}$")) return Fail("账号要 2-16 位英文或数字");
        string why = GameNameError(game);
        if (why != null) return Fail(why);
        if (pass.Length < 6 || pass.Length > 32) return Fail("密码要 6-32 位");
        if (skey.Length == 0) return Fail("超级密码不能为空");
        if (secQ.Length > 40 || secA.Length > 40) return Fail("密保问题和答案最多 40 字");
        if (ByNick(nick) != null) return Fail("这个账号已被注册");
        if (ByGame(game) != null) return Fail("这个游戏昵称已被使用");
        // the captcha is checked once: right or wrong, its id is used up
        string cid = r.S("cap_id");
        Captcha c;
        bool known = Db.Captchas.TryGetValue(cid, out c);
        Db.Captchas.Remove(cid);
        if (!known || c.Expire < DateTime.Now) return Fail("验证码已过期，请点「换一题」");
        int ans;
        if (!int.TryParse(r.S("cap_a").Trim(), out ans) || ans != c.Answer) return Fail("验证码答案不对，请点「换一题」再试");
        var u = new User { Id = Db.NextUser++, Nick = nick, Game = game, Salt = RandHex(16), SecQ = secQ, Created = DateTime.Now };
        u.Role = Db.Users.Count == 0 ? "owner" : "user";
        u.PassHash = Hash(u.Salt, pass);
        u.SkeyHash = Hash(u.Salt, skey);
        u.SecAHash = Hash(u.Salt, secA);
        Db.Users.Add(u);
        Coin(u, 500, "bonus", "注册赠送");
        return Ok("msg", "注册成功，送你 500 游戏币", "token", NewToken(u));
    }

    static JO Login(Req r)
    {
        string nick = r.S("nick").Trim();
        var u = ByNick(nick) ?? Db.Users.FirstOrDefault(x => x.Phone.Length > 0 && x.Phone == nick);
        if (u == null || Hash(u.Salt, r.S("pass")) != u.PassHash) return Fail("账号或密码错误");
        return Ok("msg", "登录成功", "token", NewToken(u));
    }

    static JO Me(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var lv = Lv(u);
        return Ok("id", u.Id, "nick", u.Nick, "game", u.Game, "role", u.Role,
                  "level", lv.Lv, "level_title", lv.Title, "level_color", lv.Color,
                  "region", u.Region, "coins", u.Coins, "created", Ts(u.Created), "avatar", u.Avatar,
                  "rank", RankOf(u).ToString(), "active_items", Stacks(u).Select(StackJson).ToList());
    }

    static JO Ping(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var now = DateTime.Now;
        if (r.S("status") == "game")
        {
            if (InGame(u)) u.PlaySec += (now - u.LastGamePing).TotalSeconds;
            else u.GameStart = now;
            u.LastGamePing = now;
            u.GameMap = r.S("map");
        }
        else u.LastGamePing = DateTime.MinValue;
        u.LastPing = now;
        return Ok();
    }

    static JO PresenceSet(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string s = r.S("status");
        if (s != "online" && s != "busy" && s != "off") return Fail("状态只能是 在线 / 忙碌 / 隐身");
        u.Manual = s;
        return Ok("msg", "状态已改为「" + (s == "online" ? "在线" : s == "busy" ? "忙碌" : "隐身") + "」");
    }

    static JO ProfileGet(Req r)
    {
        var me = r.U;
        if (r.Has("uid"))
        {
            var t = ById(r.I("uid", 0));
            if (t == null) return Fail("玩家不存在");
            bool see = me != null && (me.Id == t.Id || me.Role == "owner");
            bool fr = me != null && me.Friends.Contains(t.Id);
            bool showB = see || (t.BirthVis == 1 && fr), showP = see || (t.PhoneVis == 1 && fr);
            var lv = Lv(t);
            var nx = Next(lv);
            return Ok("id", t.Id, "game", t.Game, "nick", t.Nick, "avatar", t.Avatar, "role", t.Role,
                      "online", B(Online(t)), "pstatus", PStatus(t),
                      "lv", lv.Lv, "lv_title", lv.Title, "lv_color", lv.Color, "lv_exp", Exp(t),
                      "lv_next_need", nx == null ? 0 : nx.Need, "lv_next_title", nx == null ? "" : nx.Title,
                      "sign", t.Sign, "coins", t.Coins, "kills", t.Kills, "deaths", t.Deaths, "rank", RankOf(t).ToString(),
                      "items_cnt", ItemsCnt(t), "birth", showB ? t.Birth : "", "phone", showP ? t.Phone : "",
                      "birth_hid", B(!showB), "phone_hid", B(!showP),
                      "play_time", t.PlayTime, "fav_mode", t.FavMode, "region", t.Region);
        }
        var u = me;
        if (u == null) return Fail(NoLoginMsg);
        return Ok("id", u.Id, "game", u.Game, "nick", u.Nick, "avatar", u.Avatar, "birth", u.Birth, "phone", u.Phone,
                  "sign", u.Sign, "created", Ts(u.Created), "role", u.Role, "coins", u.Coins, "kills", u.Kills, "deaths", u.Deaths,
                  "play_min", (int)(u.PlaySec / 60), "rank", RankOf(u).ToString(), "items_cnt", ItemsCnt(u),
                  "manual", u.Manual, "pstatus", PStatus(u), "pmap", InGame(u) ? u.GameMap : "", "pmins", PMins(u),
                  "birth_cards", CardCount(u, "birth"), "birth_vis", u.BirthVis, "phone_vis", u.PhoneVis,
                  "play_time", u.PlayTime, "fav_mode", u.FavMode, "region", u.Region, "region_cards", CardCount(u, "region"));
    }

    // Partial update: only the fields present change. Everything is checked before anything is stored.
    static JO ProfileSet(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string reg = r.S("region").Trim();
        if (r.Has("region"))
        {
            if (u.Region.Length > 0) return Fail("地区已登记，要改需先用地区卡");
            if (reg.Length == 0 || reg.Length > 40) return Fail("地区要填 1-40 个字");
        }
        string birth = null;
        if (r.S("birth").Trim().Length > 0)
        {
            DateTime bd;
            if (!DateTime.TryParseExact(r.S("birth").Trim(), new[] { "yyyy-MM-dd", "yyyy-M-d" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out bd) || bd > DateTime.Now)
                return Fail("出生日期格式不对");
            birth = bd.ToString("yyyy-MM-dd");
            if (u.Birth.Length > 0 && u.Birth != birth) return Fail("出生日期已登记，要改需先用出生日期修改卡");
        }
        if (r.S("sign").Trim().Length > 40) return Fail("个性签名最多 40 字");
        byte[] img = null;
        if (r.Has("avatar_b64"))
        {
            try { img = Convert.FromBase64String(r.S("avatar_b64")); } catch { return Fail("头像数据无效"); }
            if (img.Length < 100 || img.Length > 2 * 1024 * 1024) return Fail("头像数据无效");
        }
        else if (r.Has("avatar"))
        {
            string av = r.S("avatar");
            if (av != u.Avatar && !Regex.IsMatch(av, "^d[1-8]$")) return Fail("头像参数无效");
        }
        if (birth != null) u.Birth = birth;
        if (r.Has("phone")) u.Phone = r.S("phone").Trim();
        if (r.Has("sign")) u.Sign = r.S("sign").Trim();
        if (r.Has("birth_vis")) u.BirthVis = r.S("birth_vis") == "1" ? 1 : 0;
        if (r.Has("phone_vis")) u.PhoneVis = r.S("phone_vis") == "1" ? 1 : 0;
        if (r.Has("play_time")) u.PlayTime = r.S("play_time").Trim();
        if (r.Has("fav_mode")) u.FavMode = r.S("fav_mode").Trim();
        if (img != null)
        {
            string name = "u" + u.Id + "_" + RandHex(4) + ".jpg";
            File.WriteAllBytes(Path.Combine(Program.AvatarDir, name), img);
            u.Avatar = "/avatar/" + name;
        }
        else if (r.Has("avatar")) u.Avatar = r.S("avatar");
        if (r.Has("region")) u.Region = reg;
        return Ok("msg", r.P.Count(p => p.Key != "act" && p.Key != "token") == 1 && r.Has("region") ? "地区已登记" : "资料已保存");
    }

    static JO BirthUnlock(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        if (u.Birth.Length == 0) return Fail("还没登记出生日期，直接在资料里选就行");
        if (!UseCard(u, "birth")) return Fail("你没有出生日期修改卡，先去商城买一张");
        u.Birth = "";
        return Ok("msg", "已用掉 1 张出生日期修改卡，现在可以重新选择生日");
    }

    static JO RegionUnlock(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        if (u.Region.Length == 0) return Fail("还没登记地区，直接登记就行");
        if (!UseCard(u, "region")) return Fail("你没有地区卡，先去商城买一张");
        u.Region = "";
        return Ok("msg", "已用掉 1 张地区卡，现在可以重新登记地区");
    }

    static JO ChPass(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string skey = r.S("skey").Trim(), nw = r.S("new");
        if (skey.Length == 0 || nw.Length == 0) return Fail("超级密码和新密码都要填");
        if (Hash(u.Salt, skey) != u.SkeyHash) return Fail("超级密码不对");
        if (nw.Length < 6 || nw.Length > 32) return Fail("新密码要 6-32 位");
        u.PassHash = Hash(u.Salt, nw);
        return Ok("msg", "登录密码已修改");
    }

    static JO Rename(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string g = r.S("game_nick").Trim();
        if (CardCount(u, "rename") == 0) return Fail("你没有改名卡，先去商城买一张");
        string why = GameNameError(g);
        if (why != null) return Fail(why);
        var other = ByGame(g);
        if (other != null && other != u) return Fail("这个游戏昵称已被使用");
        if (u.Game == g) return Fail("新昵称和现在的一样");
        UseCard(u, "rename");
        Coin(u, 0, "rename", "改名：" + u.Game + " → " + g);
        u.Game = g;
        return Ok("msg", "改名成功，新昵称 " + g);
    }

    static JO CfgSave(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        if (u.Cfg == null) u.Cfg = new JO();
        foreach (string k in new[] { "name", "sens", "res", "render", "card", "amxx", "rcon" })
            if (r.Has(k)) u.Cfg[k] = r.S(k);
        if (r.Has("win")) u.Cfg["win"] = r.S("win") == "1" ? 1 : 0;
        return Ok("msg", "设置已同步到账号");
    }

    static JO CfgGet(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        return Ok("cfg", u.Cfg ?? new JO());
    }

    static JO Redeem(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string code = r.S("code").Trim().ToUpperInvariant();
        var c = Db.Codes.FirstOrDefault(x => x.Code == code);
        if (code.Length == 0 || c == null) return Fail("卡密不存在");
        if (c.Used == 1) return Fail("这张卡密已经用过了");
        if (c.Used == 2) return Fail("这张卡密已作废");
        c.Used = 1;
        c.UsedNick = u.Game;
        Coin(u, c.Coins, "recharge", "卡密 " + c.Code);
        return Ok("msg", "兑换成功，到账 " + c.Coins + " 游戏币");
    }

    static JO CoinLogAct(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        int n = Math.Max(1, Math.Min(r.I("n", 200), 1000)), y = r.I("y", 0), m = r.I("m", 0), d = r.I("d", 0);
        string flt = r.S("flt");
        var rows = Db.CoinLog.Where(x => x.Uid == u.Id && (flt != "out" || x.Delta < 0) && (flt != "in" || x.Delta > 0)
                                         && (y == 0 || x.Ts.Year == y) && (m == 0 || x.Ts.Month == m) && (d == 0 || x.Ts.Day == d)).Reverse().ToList();
        return Ok("coins", u.Coins, "sum_in", rows.Where(x => x.Delta > 0).Sum(x => x.Delta), "sum_out", -rows.Where(x => x.Delta < 0).Sum(x => x.Delta),
                  "cnt", rows.Count, "rows", rows.Take(n).Select(x => O("delta", x.Delta, "kind", x.Kind, "note", x.Note, "ts", Ts(x.Ts))).ToList());
    }

    static List<Level> Claimable(User u)
    {
        int cur = Lv(u).Lv;
        return Db.Levels.Where(l => l.Lv > 1 && l.Lv <= cur && (l.Coins > 0 || l.ItemCode.Length > 0) && !u.Claimed.Contains(l.Lv)).ToList();
    }

    static JO LevelGet(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "list", Empty());
        var lv = Lv(u);
        var nx = Next(lv);
        return Ok("lv", lv.Lv, "title", lv.Title, "color", lv.Color, "exp", Exp(u), "next_need", nx == null ? 0 : nx.Need,
                  "pending", Claimable(u).Count, "exp_spend", u.ExpSpend, "exp_game", ExpGame(u),
                  "g_kills", u.Kills, "g_hs", 0, "g_mins", (int)(u.PlaySec / 60), "avatar", u.Avatar,
                  "list", Db.Levels.Select(l => O("lv", l.Lv, "title", l.Title, "color", l.Color, "need", l.Need, "coins", l.Coins,
                                                  "item_code", l.ItemCode, "item_dur", l.ItemDur,
                                                  "got", B(u.Claimed.Contains(l.Lv)), "reach", B(l.Lv <= lv.Lv))).ToList());
    }

    static JO LevelClaim(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "granted", Empty());
        var list = Claimable(u);
        if (list.Count == 0) return Ok("msg", "暂时没有可领取的奖励", "granted", Empty());
        var granted = new List<object>();
        foreach (var l in list)
        {
            u.Claimed.Add(l.Lv);
            if (l.Coins > 0) Coin(u, l.Coins, "level", "LV" + l.Lv + " 升级奖励");
            var it = ItemBy(l.ItemCode);
            if (it != null) AddUnit(u, it, l.ItemDur);
            granted.Add(O("lv", l.Lv, "title", l.Title, "color", l.Color, "coins", l.Coins, "item", it == null ? "" : it.Name,
                          "item_dur", l.ItemDur == "perm" ? "perm" : l.ItemDur == "d30" ? "30" : "7"));
        }
        return Ok("msg", "已领取 " + list.Count + " 份升级奖励", "granted", granted);
    }

    static JO Rank(Req r)
    {
        int n = Math.Max(1, Math.Min(r.I("n", 20), 100));
        return Ok("top", Ranked().Take(n).Select(x => O("nick", x.Game, "kills", x.Kills, "deaths", x.Deaths)).ToList());
    }

    // A real probe: the "details" query to each game port of our address, 800 ms each, all three at once.
    static JO Status(Req r)
    {
        var t = new Task<int>[3];
        for (int i = 0; i < 3; i++)
        {
            int port = 27015 + i;
            t[i] = Task.Run(() => Probe(port));
        }
        Task.WaitAll(t);
        return Ok("servers", O("kz", O("on", t[0].Result), "zm", O("on", t[1].Result), "dis", O("on", t[2].Result)));
    }

    static int Probe(int port)
    {
        try
        {
            using (var u = new UdpClient(new IPEndPoint(Program.Ip, 0)))
            {
                u.Client.ReceiveTimeout = 800;
                u.Send(Program.Query, Program.Query.Length, new IPEndPoint(Program.Ip, port));
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] b = u.Receive(ref from);
                return b.Length > 4 && (b[4] == 0x6D || b[4] == 0x49) ? 1 : 0;
            }
        }
        catch { return 0; }
    }
}
