// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsForum.cs: boards, threads, replies, likes, reports, moderation and mutes.
using System;
using System.Collections.Generic;
using System.Linq;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    static JO WithAuthor(JO o, int uid)
    {
        var a = ById(uid);
        o["game_nick"] = a == null ? "" : a.Game;
        o["nick"] = a == null ? "已注销" : a.Nick;
        o["role"] = a == null ? "user" : a.Role;
        return o;
    }

    static ForumThread LiveThread(int id) { return Db.Threads.FirstOrDefault(t => t.Id == id && !t.Deleted); }

    static string MuteMsg(User u)
    {
        if (u.MuteUntil <= DateTime.Now) return null;
        return "你已被禁言到 " + Ts(u.MuteUntil) + "（" + u.MuteReason + "）";
    }

    static void Mute(User u, int hours, string reason)
    {
        u.MuteUntil = DateTime.Now.AddHours(hours);
        u.MuteReason = reason;
    }

    static List<object> BoardsJson()
    {
        return Db.Boards.Select(b => (object)O("code", b.Code, "name", b.Name, "cnt", Db.Threads.Count(t => t.Board == b.Code && !t.Deleted), "rules", b.Rules)).ToList();
    }

    static JO ForumList(Req r)
    {
        var u = r.U;
        string board = r.Has("board") ? r.S("board") : "kz", filter = r.S("filter"), q = r.S("q").Trim();
        if (!Db.Boards.Any(b => b.Code == board)) return Fail("没有这个分区", "boards", BoardsJson(), "threads", Empty());
        var list = Db.Threads.Where(t => t.Board == board && !t.Deleted && (filter != "mine" || (u != null && t.Uid == u.Id))
                                         && (filter != "digest" || t.Digest) && (q.Length == 0 || Has(t.Title, q) || Has(t.Body, q)))
            .OrderByDescending(t => t.Pinned).ThenByDescending(t => t.Digest).ThenByDescending(t => t.LastTs).ThenByDescending(t => t.Id)
            .Select(t => WithAuthor(O("id", t.Id, "title", t.Title, "pinned", B(t.Pinned), "digest", B(t.Digest), "locked", B(t.Locked),
                                      "last_ts", Ts(t.LastTs), "replies", t.Replies, "views", t.Views, "body", t.Body), t.Uid)).ToList();
        return Ok("me_role", u == null ? "" : u.Role, "boards", BoardsJson(), "threads", list);
    }

    static JO ForumView(Req r)
    {
        var u = r.U;
        var t = LiveThread(r.I("id", 0));
        if (t == null) return Fail("帖子不存在或已被删除", "thread", new JO(), "posts", Empty());
        t.Views++;
        int me = u == null ? 0 : u.Id;
        var th = WithAuthor(O("id", t.Id, "title", t.Title, "pinned", B(t.Pinned), "digest", B(t.Digest), "locked", B(t.Locked),
                              "ts", Ts(t.Ts), "views", t.Views, "likes", t.Likes.Count, "uid", t.Uid,
                              "mine", B(t.Uid == me), "liked", B(t.Likes.Contains(me)), "body", t.Body), t.Uid);
        var posts = Db.Posts.Where(p => p.Tid == t.Id && !p.Deleted)
            .Select(p => WithAuthor(O("id", p.Id, "uid", p.Uid, "ts", Ts(p.Ts), "likes", p.Likes.Count, "body", p.Body,
                                      "mine", B(p.Uid == me), "liked", B(p.Likes.Contains(me))), p.Uid)).ToList();
        return Ok("board_name", Db.Boards.First(b => b.Code == t.Board).Name, "me_role", u == null ? "" : u.Role, "thread", th, "posts", posts);
    }

    static JO ForumNew(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string mute = MuteMsg(u);
        if (mute != null) return Fail(mute);
        string board = r.S("board"), title = r.S("title").Trim(), body = r.S("body").Trim();
        if (!Db.Boards.Any(b => b.Code == board)) return Fail("没有这个分区");
        if (title.Length < 4 || title.Length > 40) return Fail("标题要 4-40 个字");
        if (body.Length < 4 || body.Length > 4000) return Fail("正文要 4-4000 个字");
        var now = DateTime.Now;
        var t = new ForumThread { Id = Db.NextThread++, Board = board, Uid = u.Id, Title = title, Body = body, Ts = now, LastTs = now };
        Db.Threads.Add(t);
        return Ok("msg", "发帖成功", "id", t.Id);
    }

    static JO ForumReply(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = LiveThread(r.I("id", 0));
        if (t == null) return Fail("帖子不存在或已被删除");
        if (t.Locked) return Fail("帖子已锁定，不能回复");
        string mute = MuteMsg(u);
        if (mute != null) return Fail(mute);
        string body = r.S("body").Trim();
        if (body.Length == 0) return Fail("回复内容不能为空");
        if (body.Length > 4000) return Fail("回复最多 4000 字");
        var now = DateTime.Now;
        Db.Posts.Add(new Post { Id = Db.NextPost++, Tid = t.Id, Uid = u.Id, Body = body, Ts = now });
        t.Replies++;
        t.LastTs = now;
        return Ok("msg", "回复成功");
    }

    static JO ForumEdit(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string body = r.S("body").Trim();
        if (r.S("kind") == "post")
        {
            var p = Db.Posts.FirstOrDefault(x => x.Id == r.I("id", 0) && !x.Deleted);
            if (p == null) return Fail("回复不存在或已被删除");
            if (p.Uid != u.Id && !IsStaff(u)) return Fail("只能编辑自己的回复");
            if (body.Length == 0 || body.Length > 4000) return Fail("回复要 1-4000 个字");
            p.Body = body;
            return Ok("msg", "已保存");
        }
        var t = LiveThread(r.I("id", 0));
        if (t == null) return Fail("帖子不存在或已被删除");
        if (t.Uid != u.Id && !IsStaff(u)) return Fail("只能编辑自己的帖子");
        string title = r.Has("title") ? r.S("title").Trim() : t.Title;
        if (title.Length < 4 || title.Length > 40) return Fail("标题要 4-40 个字");
        if (body.Length < 4 || body.Length > 4000) return Fail("正文要 4-4000 个字");
        t.Title = title;
        t.Body = body;
        return Ok("msg", "已保存");
    }

    static JO ForumLike(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        HashSet<int> likes;
        if (r.S("kind") == "post")
        {
            var p = Db.Posts.FirstOrDefault(x => x.Id == r.I("id", 0) && !x.Deleted);
            if (p == null) return Fail("回复不存在或已被删除");
            likes = p.Likes;
        }
        else
        {
            var t = LiveThread(r.I("id", 0));
            if (t == null) return Fail("帖子不存在或已被删除");
            likes = t.Likes;
        }
        bool liked = likes.Add(u.Id);
        if (!liked) likes.Remove(u.Id);
        return Ok("msg", liked ? "已点赞" : "已取消点赞", "liked", B(liked), "likes", likes.Count);
    }

    static JO ForumReport(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = LiveThread(r.I("tid", 0));
        if (t == null) return Fail("帖子不存在或已被删除");
        int pid = r.I("pid", 0);
        if (pid > 0 && !Db.Posts.Any(p => p.Id == pid && p.Tid == t.Id && !p.Deleted)) return Fail("回复不存在或已被删除");
        string reason = r.S("reason").Trim();
        if (reason.Length > 200) return Fail("举报理由最多 200 字");
        Db.Reports.Add(new Report { Id = Db.NextReport++, Uid = u.Id, Tid = t.Id, Pid = Math.Max(0, pid), Reason = reason.Length == 0 ? "未填写理由" : reason, Ts = DateTime.Now });
        return Ok("msg", "已提交举报，管理员会尽快处理");
    }

    // pin/digest/lock for owner and super; del (a soft delete) for the owner only.
    static JO ForumMod(Req r)
    {
        var u = r.U;
        if (!IsStaff(u)) return Fail("没有管理权限");
        var t = LiveThread(r.I("id", 0));
        if (t == null) return Fail("帖子不存在或已被删除");
        switch (r.S("op"))
        {
            case "pin": t.Pinned = true; return Ok("msg", "已置顶");
            case "unpin": t.Pinned = false; return Ok("msg", "已取消置顶");
            case "digest": t.Digest = true; return Ok("msg", "已加精");
            case "undigest": t.Digest = false; return Ok("msg", "已取消加精");
            case "lock": t.Locked = true; return Ok("msg", "已锁帖");
            case "unlock": t.Locked = false; return Ok("msg", "已解锁");
            case "del":
                if (u.Role != "owner") return Fail("只有服主能删帖");
                t.Deleted = true;
                return Ok("msg", "已删除");
        }
        return Fail("未知的管理操作");
    }

    static JO ForumBan(Req r)
    {
        var u = r.U;
        if (u == null || u.Role != "owner") return Fail("只有服主能禁言");
        var t = ById(r.I("uid", 0));
        if (t == null) return Fail("玩家不存在");
        if (t == u) return Fail("不能禁言自己");
        int hours = r.I("hours", 0);
        if (hours < 1 || hours > 8760) return Fail("禁言时长不对");
        string reason = r.S("reason").Trim();
        Mute(t, hours, reason.Length == 0 ? "违反论坛分区规则" : reason);
        return Ok("msg", "已禁言 " + t.Game + " 到 " + Ts(t.MuteUntil));
    }

    static JO ForumReports(Req r)
    {
        if (!IsStaff(r.U)) return Fail("没有管理权限", "reports", Empty());
        return Ok("reports", Db.Reports.Where(x => !x.Handled).Reverse().Select(x =>
        {
            var t = Db.Threads.FirstOrDefault(y => y.Id == x.Tid);
            var p = Db.Posts.FirstOrDefault(y => y.Id == x.Pid);
            var o = WithAuthor(O("id", x.Id, "ts", Ts(x.Ts), "pid", x.Pid, "pbody", p == null ? "" : p.Body,
                                 "title", t == null ? "" : t.Title, "reason", x.Reason), x.Uid);
            o.Remove("role");
            return o;
        }).ToList());
    }

    // The request carries act twice: the first routed here, the second is the operation (del | ban | ignore).
    static JO ForumHandleReport(Req r)
    {
        var u = r.U;
        if (!IsStaff(u)) return Fail("没有管理权限");
        var acts = r.All("act");
        string op = acts.Count > 1 ? acts[1] : "";
        var rep = Db.Reports.FirstOrDefault(x => x.Id == r.I("id", 0));
        if (rep == null || rep.Handled) return Fail("这条举报不存在或已处理");
        var t = Db.Threads.FirstOrDefault(x => x.Id == rep.Tid);
        var p = rep.Pid > 0 ? Db.Posts.FirstOrDefault(x => x.Id == rep.Pid) : null;
        string msg;
        if (op == "del")
        {
            if (p != null) { if (!p.Deleted && t != null) t.Replies--; p.Deleted = true; }
            else if (t != null) t.Deleted = true;
            msg = "已删除被举报的内容";
        }
        else if (op == "ban")
        {
            var author = ById(p != null ? p.Uid : t != null ? t.Uid : 0);
            if (author == null) return Fail("作者账号已注销");
            Mute(author, 72, "被举报：" + rep.Reason);
            msg = "已禁言 " + author.Game + " 3 天";
        }
        else if (op == "ignore") msg = "已忽略";
        else return Fail("未知的处理方式");
        rep.Handled = true;
        return Ok("msg", msg);
    }

    static JO ForumBanlist(Req r)
    {
        if (!IsStaff(r.U)) return Fail("没有管理权限", "bans", Empty());
        var now = DateTime.Now;
        return Ok("bans", Db.Users.Where(x => x.MuteUntil > now).Select(x => O("uid", x.Id, "game_nick", x.Game, "nick", x.Nick,
                                                                               "until", Ts(x.MuteUntil), "reason", x.MuteReason)).ToList());
    }

    static JO ForumUnban(Req r)
    {
        if (!IsStaff(r.U)) return Fail("没有管理权限");
        var t = ById(r.I("uid", 0));
        if (t == null) return Fail("玩家不存在");
        t.MuteUntil = DateTime.MinValue;
        t.MuteReason = "";
        return Ok("msg", "已解除 " + t.Game + " 的禁言");
    }
}
