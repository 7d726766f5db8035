// Stand-in for the launcher's web API, for running and testing the launcher here.
// Api.cs: parses the form body, routes on the first act, writes the JSON reply, and holds the helpers the acts share.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    static readonly object Gate = new object();
    static readonly Random Rnd = new Random();
    static readonly string[] Durs = { "trial", "d7", "d30", "perm" };
    const string NoLoginMsg = "请先登录（登录状态已失效）";

    static readonly Dictionary<string, Func<Req, JO>> Acts = new Dictionary<string, Func<Req, JO>>
    {
        { "captcha", Captcha }, { "register", Register }, { "login", Login }, { "me", Me }, { "ping", Ping },
        { "presence_set", PresenceSet }, { "profile_get", ProfileGet }, { "profile_set", ProfileSet },
        { "birth_unlock", BirthUnlock }, { "region_unlock", RegionUnlock }, { "chpass", ChPass }, { "rename", Rename },
        { "cfgsave", CfgSave }, { "cfgget", CfgGet }, { "redeem", Redeem }, { "coin_log", CoinLogAct },
        { "level_get", LevelGet }, { "level_claim", LevelClaim }, { "rank", Rank },
        { "items", ItemsAct }, { "buy", Buy }, { "use", Use }, { "discard", Discard },
        { "fr_items", FrItems }, { "fr_gift", FrGift }, { "gift_log", GiftLogAct },
        { "find_user", FindUser }, { "friend_list", FriendList }, { "friend_add", FriendAdd }, { "friend_del", FriendDel },
        { "friend_req_list", FriendReqList }, { "friend_req_respond", FriendReqRespond }, { "friend_set", FriendSet },
        { "msg_send", MsgSend }, { "msg_list", MsgList }, { "msg_read", MsgRead }, { "msg_thread", MsgThread }, { "msg_unread", MsgUnread },
        { "forum_list", ForumList }, { "forum_view", ForumView }, { "forum_new", ForumNew }, { "forum_reply", ForumReply },
        { "forum_edit", ForumEdit }, { "forum_like", ForumLike }, { "forum_report", ForumReport }, { "forum_mod", ForumMod },
        { "forum_ban", ForumBan }, { "forum_reports", ForumReports }, { "forum_handle_report", ForumHandleReport },
        { "forum_banlist", ForumBanlist }, { "forum_unban", ForumUnban },
        { "auction_cfg", AuctionCfg }, { "auction_list", AuctionList }, { "auction_bid", AuctionBid }, { "auction_inv", AuctionInv },
        { "auction_new", AuctionNew }, { "auction_my", AuctionMy }, { "auction_cancel", AuctionCancel },
        { "admin_list", AdminList }, { "admin_get", AdminGet }, { "admin_set", AdminSet }, { "admin_lvset", AdminLvSet },
        { "admin_additem", AdminAddItem }, { "admin_codes", AdminCodes }, { "admin_codegen", AdminCodeGen }, { "admin_codedel", AdminCodeDel },
    };

    public static string Call(string body)
    {
        var r = new Req(body);
        string act = r.S("act");
        Console.WriteLine("POST act=" + act);
        if (act == "status") return Json(Status(r));   // probes the game servers, so it runs outside the lock
        lock (Gate)
        {
            int uid;
            if (Db.Tokens.TryGetValue(r.S("token"), out uid)) r.U = ById(uid);
            Func<Req, JO> h;
            return Json(Acts.TryGetValue(act, out h) ? h(r) : Fail("未知的操作：" + act));
        }
    }

    // The form body: key=value pairs joined by '&', %XX-escaped UTF-8. Keys may repeat; S() gives the first.
    class Req
    {
        public readonly List<KeyValuePair<string, string>> P = new List<KeyValuePair<string, string>>();
        public User U;
        public Req(string body)
        {
            foreach (string part in body.Split('&'))
            {
                if (part.Length == 0) continue;
                int i = part.IndexOf('=');
                P.Add(new KeyValuePair<string, string>(Un(i < 0 ? part : part.Substring(0, i)), Un(i < 0 ? "" : part.Substring(i + 1))));
            }
        }
        static string Un(string s) { try { return Uri.UnescapeDataString(s); } catch { return s; } }
        public bool Has(string k) { return P.Any(p => p.Key == k); }
        public string S(string k) { foreach (var p in P) if (p.Key == k) return p.Value; return ""; }
        public List<string> All(string k) { return P.Where(p => p.Key == k).Select(p => p.Value).ToList(); }
        public int I(string k, int def) { int v; return int.TryParse(S(k).Trim(), out v) ? v : def; }
        public long L(string k, long def) { long v; return long.TryParse(S(k).Trim(), out v) ? v : def; }
    }

    // ---------- JSON out ----------
    static string Json(object v) { var sb = new StringBuilder(); W(sb, v); return sb.ToString(); }

    static void W(StringBuilder sb, object v)
    {
        if (v == null) sb.Append("null");
        else if (v is string) Str(sb, (string)v);
        else if (v is bool) sb.Append((bool)v ? "true" : "false");
        else if (v is int || v is long) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        else if (v is IDictionary<string, object>)
        {
            sb.Append('{');
            bool first = true;
            foreach (var p in (IDictionary<string, object>)v)
            {
                if (!first) sb.Append(',');
                first = false;
                Str(sb, p.Key);
                sb.Append(':');
                W(sb, p.Value);
            }
            sb.Append('}');
        }
        else if (v is IEnumerable)
        {
            sb.Append('[');
            bool first = true;
            foreach (object x in (IEnumerable)v)
            {
                if (!first) sb.Append(',');
                first = false;
                W(sb, x);
            }
            sb.Append(']');
        }
        else Str(sb, v.ToString());
    }

    static void Str(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            if (c == '"') sb.Append("\\\"");
            else if (c == '\\') sb.Append("\\\\");
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
    }

    static JO O(params object[] kv)
    {
        var o = new JO();
        for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
        return o;
    }

    static JO Ok(params object[] kv)
    {
        var o = new JO { { "ok", true } };
        for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
        return o;
    }

    static JO Fail(string msg, params object[] kv)
    {
        var o = new JO { { "ok", false }, { "msg", msg } };
        for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
        return o;
    }

    static List<object> Empty() { return new List<object>(); }
    static int B(bool b) { return b ? 1 : 0; }
    static string Ts(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
    static bool Has(string text, string kw) { return text.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0; }

    // ---------- users ----------
    static User ById(int id) { return Db.Users.FirstOrDefault(x => x.Id == id); }
    static User ByNick(string n) { return Db.Users.FirstOrDefault(x => string.Equals(x.Nick, n, StringComparison.OrdinalIgnoreCase)); }
    static User ByGame(string g) { return Db.Users.FirstOrDefault(x => string.Equals(x.Game, g, StringComparison.OrdinalIgnoreCase)); }
    static bool IsStaff(User u) { return u != null && (u.Role == "owner" || u.Role == "super"); }
    static string Name(int uid) { var u = ById(uid); return u == null ? "已注销" : u.Game; }

    static string RandHex(int bytes)
    {
        var b = new byte[bytes];
        using (var g = RandomNumberGenerator.Create()) g.GetBytes(b);
        return string.Concat(b.Select(x => x.ToString("x2")));
    }

    static string Hash(string salt, string s)
    {
        using (var h = SHA256.Create())
            return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(salt + "\n" + s)).Select(x => x.ToString("x2")));
    }

    static string NewToken(User u)
    {
        string t = RandHex(24);
        Db.Tokens[t] = u.Id;
        return t;
    }

    static string GameNameError(string g)
    {
        if (g.Length < 2 || g.Length > 16) return "游戏昵称要 2-16 位";
        if (!Regex.IsMatch(g, @"^[A-Za-z0-9_()\[\]{}]+$")) return "游戏昵称只能用英文大小写、数字、括号、下划线";
        return null;
    }

    static void Coin(User u, long delta, string kind, string note)
    {
        u.Coins += delta;
        Db.CoinLog.Add(new CoinRow { Uid = u.Id, Delta = delta, Kind = kind, Note = note, Ts = DateTime.Now });
    }

    static List<User> Ranked() { return Db.Users.OrderByDescending(x => x.Kills).ThenBy(x => x.Deaths).ThenBy(x => x.Id).ToList(); }
    static int RankOf(User u) { return Ranked().IndexOf(u) + 1; }

    // ---------- presence: a ping every 60 s; 150 s without one means offline ----------
    static bool Pinged(User u) { return (DateTime.Now - u.LastPing).TotalSeconds < 150; }
    static bool InGame(User u) { return Pinged(u) && (DateTime.Now - u.LastGamePing).TotalSeconds < 150; }
    static bool Online(User u) { return InGame(u) || (Pinged(u) && u.Manual != "off"); }
    static string PStatus(User u) { return InGame(u) ? "game" : Online(u) ? u.Manual : "off"; }
    static int PMins(User u) { return InGame(u) ? (int)(DateTime.Now - u.GameStart).TotalMinutes : 0; }

    // ---------- levels: exp = spent coins + kills×15 + headshots×25 + 3 per 10 minutes played ----------
    // (nothing here reports headshots, so that part is always 0)
    static int ExpGame(User u) { return u.Kills * 15 + (int)(u.PlaySec / 600) * 3; }
    static long Exp(User u) { return u.ExpSpend + ExpGame(u); }

    static Level Lv(User u)
    {
        if (u.LvLock > 0) return Db.Levels[Math.Min(u.LvLock, Db.Levels.Count) - 1];
        Level cur = Db.Levels[0];
        foreach (var l in Db.Levels) if (Exp(u) >= l.Need) cur = l;
        return cur;
    }

    static Level Next(Level l)
    {
        int i = Db.Levels.IndexOf(l);
        return i + 1 < Db.Levels.Count ? Db.Levels[i + 1] : null;
    }

    // ---------- warehouse ----------
    class Stack
    {
        public Item It;
        public string Dur;
        public List<Unit> Units;
        public bool On;
        public string Key { get { return It.Code + "|" + Dur; } }
    }

    static Item ItemBy(string code) { return Db.Items.FirstOrDefault(i => i.Code == code); }
    static string DurCn(string d) { return d == "trial" ? "体验 2 小时" : d == "d30" ? "30 天" : d == "perm" ? "永久" : "7 天"; }
    static long ShopPrice(Item it, string dur) { return it.Flat ? it.Price : dur == "d30" ? it.Price * 3 : dur == "perm" ? it.Price * 10 : dur == "trial" ? 0 : it.Price; }

    static void Prune(User u)
    {
        var now = DateTime.Now;
        u.Units.RemoveAll(x => x.Exp.HasValue && x.Exp.Value <= now);
        u.On.RemoveWhere(k => !u.Units.Any(x => x.Key == k));
    }

    // Owned, unexpired stacks in catalogue order, then trial, d7, d30, perm.
    static List<Stack> Stacks(User u)
    {
        Prune(u);
        var res = new List<Stack>();
        foreach (var it in Db.Items)
            foreach (string d in Durs)
            {
                var us = u.Units.Where(x => x.Code == it.Code && x.Dur == d).ToList();
                if (us.Count > 0) res.Add(new Stack { It = it, Dur = d, Units = us, On = u.On.Contains(it.Code + "|" + d) });
            }
        return res;
    }

    static Stack FindStack(User u, string code, string dur) { return Stacks(u).FirstOrDefault(s => s.It.Code == code && s.Dur == dur); }
    static int ItemsCnt(User u) { Prune(u); return u.Units.Count; }
    static int CardCount(User u, string kind) { return Stacks(u).Where(s => s.It.Kind == kind).Sum(s => s.Units.Count); }

    static string ExpireOf(Stack s)
    {
        if (s.Units.Any(x => !x.Exp.HasValue)) return "";
        return Ts(s.Units.Max(x => x.Exp.Value));
    }

    static JO StackJson(Stack s)
    {
        return O("code", s.It.Code, "name", s.It.Name, "kind", s.It.Kind, "dur", s.Dur, "cnt", s.Units.Count,
                 "on_cnt", s.On ? s.Units.Count : 0, "expire", ExpireOf(s));
    }

    // A new unit's time starts where the stack's latest unit ends (or now), so buying again extends the stack;
    // fromToday (admin gifts) starts it now.
    static void AddUnit(User u, Item it, string dur, bool fromToday = false)
    {
        Prune(u);
        if (it.Flat) dur = "perm";
        DateTime? exp = null;
        if (dur != "perm")
        {
            DateTime start = DateTime.Now;
            if (!fromToday)
                foreach (var x in u.Units) if (x.Code == it.Code && x.Dur == dur && x.Exp.HasValue && x.Exp.Value > start) start = x.Exp.Value;
            exp = start + (dur == "trial" ? TimeSpan.FromHours(2) : dur == "d30" ? TimeSpan.FromDays(30) : TimeSpan.FromDays(7));
        }
        u.Units.Add(new Unit { Code = it.Code, Dur = dur, Exp = exp });
    }

    // Removes n units of a stack, those with the most time left first, and returns them.
    static List<Unit> Take(User u, Stack s, int n)
    {
        var taken = s.Units.OrderByDescending(x => x.Exp ?? DateTime.MaxValue).Take(n).ToList();
        foreach (var x in taken) u.Units.Remove(x);
        Prune(u);
        return taken;
    }

    static bool UseCard(User u, string kind)
    {
        var s = Stacks(u).FirstOrDefault(x => x.It.Kind == kind);
        if (s == null) return false;
        Take(u, s, 1);
        return true;
    }
}
