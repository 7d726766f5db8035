// Stand-in for the launcher's web API, for running and testing the launcher here.
// Data.cs: the state kept in memory while the process runs, plus the fixed shop catalogue, level table and forum boards.
using System;
using System.Collections.Generic;

/// <summary>
/// Plain data classes for accounts, owned units, shop items, levels, forum posts, messages, auction
/// lots and redeem codes. The static Db lists hold them with no lock and no saving, and the Next*
/// fields hand out ids. Items, Levels and Boards are fixed tables built once, and the other
/// collections start empty.
/// </summary>
class User
{
    public int Id, Kills, Deaths, BirthVis, PhoneVis, Policy, LvLock;
    public string Nick, Game, Salt, PassHash, SkeyHash, SecQ, SecAHash, Role = "user";
    public long Coins, ExpSpend;
    public double PlaySec;
    public DateTime Created;
    public string Avatar = "d1", Birth = "", Phone = "", Sign = "", PlayTime = "", FavMode = "", Region = "";
    public string Manual = "online", GameMap = "";
    public DateTime LastPing = DateTime.MinValue, LastGamePing = DateTime.MinValue, GameStart;
    public Dictionary<string, object> Cfg;
    public List<Unit> Units = new List<Unit>();      // one entry per owned unit; a stack is all units of one (code, dur)
    public HashSet<string> On = new HashSet<string>(); // enabled stacks, "code|dur"
    public HashSet<string> Trials = new HashSet<string>();
    public HashSet<int> Friends = new HashSet<int>();
    public HashSet<int> Claimed = new HashSet<int>();  // level rewards taken
    public DateTime MuteUntil = DateTime.MinValue;
    public string MuteReason = "";
}

class Unit
{
    public string Code, Dur;
    public DateTime? Exp;   // null = never expires (perm and cards)
    public string Key { get { return Code + "|" + Dur; } }
}

class Item
{
    public string Code, Name, Kind, Body, Desc;
    public int Price, Trial;
    public bool IsCard { get { return Kind == "rename" || Kind == "region" || Kind == "birth"; } }
    // The shop prices rename and region cards per card and keeps them for good; every other item (the birth card too) by duration.
    public bool Flat { get { return Kind == "rename" || Kind == "region"; } }
    // Decorations of one slot (wing, trail, halo, aura, foot: the code's prefix) are enabled one at a time.
    public string Slot { get { return Kind == "deco" ? Code.Split('_')[0] : ""; } }
}

class Level
{
    public int Lv, Need, Coins;
    public string Title, Color, ItemCode, ItemDur;
}

class Board { public string Code, Name, Rules; }
class CoinRow { public int Uid; public long Delta; public string Kind, Note; public DateTime Ts; }
class GiftRow { public int Uid; public string Kind, Note; public DateTime Ts; }
class FriendReq { public int Id, From, To; public DateTime Ts; }
class Msg { public int Id, From, To; public string Body; public DateTime Ts; public DateTime? ReadAt; }
class Captcha { public int Answer; public DateTime Expire; }

class ForumThread
{
    public int Id, Uid, Views, Replies;
    public string Board, Title, Body;
    public DateTime Ts, LastTs;
    public bool Pinned, Digest, Locked, Deleted;
    public HashSet<int> Likes = new HashSet<int>();
}

class Post
{
    public int Id, Tid, Uid;
    public string Body;
    public DateTime Ts;
    public bool Deleted;
    public HashSet<int> Likes = new HashSet<int>();
}

class Report { public int Id, Uid, Tid, Pid; public string Reason; public DateTime Ts; public bool Handled; }

class Lot
{
    public long Id;
    public int Seller, Bidder, MinPrice, BuyPrice, Shop, Bid, NBid, Final;
    public Unit Unit;       // the unit held in escrow, with its own expiry
    public DateTime End;
    public DateTime? SoldTs;
    public string State = "open";   // open | sold | unsold | cancelled
}

class RedeemCode { public int Id, Coins, Used; public string Code, UsedNick = ""; public DateTime Created; }

static class Db
{
    public static readonly List<User> Users = new List<User>();
    public static readonly Dictionary<string, int> Tokens = new Dictionary<string, int>();
    public static readonly Dictionary<string, Captcha> Captchas = new Dictionary<string, Captcha>();
    public static readonly List<CoinRow> CoinLog = new List<CoinRow>();
    public static readonly List<GiftRow> GiftLog = new List<GiftRow>();
    public static readonly List<FriendReq> Reqs = new List<FriendReq>();
    public static readonly List<Msg> Msgs = new List<Msg>();
    public static readonly List<ForumThread> Threads = new List<ForumThread>();
    public static readonly List<Post> Posts = new List<Post>();
    public static readonly List<Report> Reports = new List<Report>();
    public static readonly List<Lot> Lots = new List<Lot>();
    public static readonly List<RedeemCode> Codes = new List<RedeemCode>();
    public static int NextUser = 1, NextReq = 1, NextMsg = 1, NextThread = 1, NextPost = 1, NextReport = 1, NextCode = 1;
    public static long NextLot = 1;

    // price = 7-day price (d30 ×3, perm ×10), or the flat price of a card
    public static readonly List<Item> Items = new List<Item>
    {
        new Item { Code = "gold_m4", Name = "黄金 M4A1", Kind = "m4", Body = "", Price = 300, Trial = 1, Desc = "金色 M4A1 皮肤，进服后手里的 M4A1 变成黄金外观" },
        new Item { Code = "gold_ak", Name = "黄金 AK47", Kind = "ak", Body = "", Price = 300, Trial = 1, Desc = "金色 AK47 皮肤，进服后手里的 AK47 变成黄金外观" },
        new Item { Code = "vip_armor", Name = "护甲包", Kind = "armor", Body = "", Price = 150, Trial = 1, Desc = "每回合出生自带 100 护甲 + 头盔" },
        new Item { Code = "vip_hp", Name = "生命强化", Kind = "hp", Body = "", Price = 200, Trial = 1, Desc = "每回合出生生命值 +20" },
        new Item { Code = "vip_speed", Name = "疾风卡", Kind = "speed", Body = "", Price = 200, Trial = 1, Desc = "移动速度小幅提升" },
        new Item { Code = "kz_jump", Name = "跳跃强化", Kind = "jump", Body = "", Price = 250, Trial = 1, Desc = "KZ 服专用，起跳更轻快" },
        new Item { Code = "tag_pro", Name = "专属称号", Kind = "tag", Body = "", Price = 100, Trial = 1, Desc = "聊天和计分板上显示专属称号前缀" },
        new Item { Code = "rename_card", Name = "改名卡", Kind = "rename", Body = "", Price = 1000, Trial = 0, Desc = "修改一次游戏昵称" },
        new Item { Code = "region_card", Name = "地区卡", Kind = "region", Body = "", Price = 5000, Trial = 0, Desc = "修改一次已登记的地区" },
        new Item { Code = "birth_card", Name = "出生日期修改卡", Kind = "birth", Body = "", Price = 5000, Trial = 0, Desc = "修改一次已登记的出生日期" },
        new Item { Code = "halo_gold", Name = "黄金光晕", Kind = "deco", Body = "头顶", Price = 400, Trial = 1, Desc = "头顶一圈金色光晕" },
        new Item { Code = "aura_ice", Name = "冰霜气场", Kind = "deco", Body = "脚下", Price = 350, Trial = 1, Desc = "脚下环绕的冰霜气场" },
        new Item { Code = "wing_angel", Name = "天使之翼", Kind = "deco", Body = "背部", Price = 600, Trial = 1, Desc = "背后展开一对白色羽翼" },
        new Item { Code = "wing_flame", Name = "烈焰之翼", Kind = "deco", Body = "背部", Price = 700, Trial = 1, Desc = "燃烧着火焰的翅膀" },
        new Item { Code = "wing_dark", Name = "暗影之翼", Kind = "deco", Body = "背部", Price = 800, Trial = 1, Desc = "暗紫色的影子翅膀" },
        new Item { Code = "trail_fire", Name = "烈焰拖尾", Kind = "deco", Body = "身后", Price = 300, Trial = 1, Desc = "跑动时身后留下一道火焰" },
    };

    // need = cumulative exp; rewards use only d7 and perm, the two durations every client screen names correctly
    public static readonly List<Level> Levels = new List<Level>
    {
        new Level { Lv = 1, Title = "新兵", Color = "#9AA9BC", Need = 0, Coins = 0, ItemCode = "", ItemDur = "" },
        new Level { Lv = 2, Title = "列兵", Color = "#7CF7C6", Need = 300, Coins = 100, ItemCode = "", ItemDur = "" },
        new Level { Lv = 3, Title = "下士", Color = "#55D6FF", Need = 800, Coins = 200, ItemCode = "tag_pro", ItemDur = "d7" },
        new Level { Lv = 4, Title = "中士", Color = "#4FA3FF", Need = 1500, Coins = 300, ItemCode = "", ItemDur = "" },
        new Level { Lv = 5, Title = "上士", Color = "#B48CFF", Need = 3000, Coins = 500, ItemCode = "vip_hp", ItemDur = "d7" },
        new Level { Lv = 6, Title = "少尉", Color = "#FF9F43", Need = 5000, Coins = 800, ItemCode = "", ItemDur = "" },
        new Level { Lv = 7, Title = "中尉", Color = "#FF7A7A", Need = 8000, Coins = 1000, ItemCode = "wing_angel", ItemDur = "d7" },
        new Level { Lv = 8, Title = "上尉", Color = "#E9A23B", Need = 12000, Coins = 1500, ItemCode = "", ItemDur = "" },
        new Level { Lv = 9, Title = "少校", Color = "#FFD04A", Need = 20000, Coins = 2000, ItemCode = "gold_m4", ItemDur = "perm" },
        new Level { Lv = 10, Title = "将军", Color = "#FF4D6D", Need = 35000, Coins = 5000, ItemCode = "halo_gold", ItemDur = "perm" },
    };

    public static readonly List<Board> Boards = new List<Board>
    {
        new Board { Code = "kz", Name = "KZ 跳跃区", Rules = "交流 KZ 地图、路线和技巧；晒记录请附上地图名和用时。" },
        new Board { Code = "zm", Name = "生化感染区", Rules = "生化模式讨论区；反馈 BUG 请写清地图和复现步骤。" },
        new Board { Code = "dis", Name = "枪王竞赛区", Rules = "枪王竞赛讨论区；禁止发布外挂、刷分相关内容。" },
        new Board { Code = "chat", Name = "综合闲聊", Rules = "友善交流，禁止人身攻击、广告和刷屏。" },
    };
}
