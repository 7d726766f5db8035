// Stand-in for the launcher's web API, for running and testing the launcher here.
// ActsSocial.cs: player search, friends, friend requests and private messages.
using System;
using System.Collections.Generic;
using System.Linq;
using JO = System.Collections.Generic.Dictionary<string, object>;

partial class Api
{
    static JO FindUser(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        string q = r.S("q").Trim();
        if (q.Length == 0) return Fail("请输入玩家 ID 或游戏昵称");
        int id;
        var t = (int.TryParse(q, out id) ? ById(id) : null) ?? ByGame(q);
        if (t == null) return Ok("msg", "没找到这个玩家");
        return Ok("user", O("id", t.Id, "game_nick", t.Game, "nick", t.Nick, "role", t.Role,
                            "is_me", B(t == u), "is_friend", B(u.Friends.Contains(t.Id))));
    }

    static JO FriendList(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "friends", Empty());
        var list = u.Friends.Select(ById).Where(f => f != null).OrderByDescending(f => Online(f)).ThenBy(f => f.Id)
            .Select(f => O("id", f.Id, "game_nick", f.Game, "nick", f.Nick, "avatar", f.Avatar,
                           "unread", Db.Msgs.Count(m => m.From == f.Id && m.To == u.Id && m.ReadAt == null),
                           "online", B(Online(f)), "pstatus", PStatus(f), "pmap", InGame(f) ? f.GameMap : "", "mins", PMins(f))).ToList();
        return Ok("friends", list);
    }

    static void Befriend(User a, User b)
    {
        a.Friends.Add(b.Id);
        b.Friends.Add(a.Id);
        Db.Reqs.RemoveAll(q => (q.From == a.Id && q.To == b.Id) || (q.From == b.Id && q.To == a.Id));
    }

    static JO FriendAdd(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = ById(r.I("user_id", 0));
        if (t == null) return Fail("玩家不存在");
        if (t == u) return Fail("不能加自己为好友");
        if (u.Friends.Contains(t.Id)) return Ok("msg", "你们已经是好友了", "already", 1, "pending", 0);
        if (Db.Reqs.Any(q => q.From == u.Id && q.To == t.Id)) return Ok("msg", "已经申请过了，等对方同意", "already", 0, "pending", 1);
        if (t.Policy == 1)
        {
            Befriend(u, t);
            return Ok("msg", "对方设置了免验证，你们已成为好友", "already", 0, "pending", 0);
        }
        Db.Reqs.Add(new FriendReq { Id = Db.NextReq++, From = u.Id, To = t.Id, Ts = DateTime.Now });
        return Ok("msg", "好友申请已发送，等对方同意", "already", 0, "pending", 0);
    }

    // The friendship ends on both sides; the chat history stays.
    static JO FriendDel(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = ById(r.I("id", 0));
        if (t == null || !u.Friends.Contains(t.Id)) return Fail("对方不是你的好友");
        u.Friends.Remove(t.Id);
        t.Friends.Remove(u.Id);
        return Ok("msg", "已删除好友 " + t.Game);
    }

    static JO FriendReqList(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "incoming", Empty(), "outgoing", Empty());
        return Ok("incoming", Db.Reqs.Where(q => q.To == u.Id).Select(q => O("id", q.Id, "game_nick", Name(q.From), "from_id", q.From.ToString(), "ts", Ts(q.Ts))).ToList(),
                  "outgoing", Db.Reqs.Where(q => q.From == u.Id).Select(q => O("game_nick", Name(q.To), "ts", Ts(q.Ts))).ToList());
    }

    static JO FriendReqRespond(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var q = Db.Reqs.FirstOrDefault(x => x.Id == r.I("id", 0) && x.To == u.Id);
        if (q == null) return Fail("这条好友申请不存在或已处理");
        Db.Reqs.Remove(q);
        var from = ById(q.From);
        if (r.S("accept") != "1") return Ok("msg", "已拒绝 " + Name(q.From) + " 的好友申请");
        if (from == null) return Fail("对方账号已注销");
        Befriend(u, from);
        return Ok("msg", "已同意，你和 " + from.Game + " 现在是好友了");
    }

    static JO FriendSet(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        if (r.Has("policy"))
        {
            u.Policy = r.S("policy") == "1" ? 1 : 0;
            return Ok("msg", u.Policy == 1 ? "已设置：加好友免验证" : "已设置：加好友需要你同意", "policy", u.Policy);
        }
        return Ok("policy", u.Policy);
    }

    static JO MsgSend(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        var t = ById(r.I("to", 0));
        if (t == null || !u.Friends.Contains(t.Id)) return Fail("对方不是你的好友，要重新加好友才能发消息");
        string body = r.S("body").Trim();
        if (body.Length < 1 || body.Length > 200) return Fail("消息要 1-200 个字");
        Db.Msgs.Add(new Msg { Id = Db.NextMsg++, From = u.Id, To = t.Id, Body = body, Ts = DateTime.Now });
        return Ok("msg", "已发送");
    }

    static JO MsgList(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "msgs", Empty());
        return Ok("msgs", Db.Msgs.Where(m => m.To == u.Id).Reverse().Take(100).Select(m =>
        {
            var f = ById(m.From);
            return O("fgame", f == null ? "" : f.Game, "fnick", f == null ? "已注销" : f.Nick, "body", m.Body, "ts", Ts(m.Ts),
                     "read_at", m.ReadAt.HasValue ? Ts(m.ReadAt.Value) : "", "from_id", m.From);
        }).ToList());
    }

    static JO MsgRead(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        foreach (var m in Db.Msgs.Where(m => m.To == u.Id && m.ReadAt == null)) m.ReadAt = DateTime.Now;
        return Ok("msg", "已全部标记为已读");
    }

    // Both directions, oldest first; reading the thread marks that friend's messages read.
    static JO MsgThread(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg, "msgs", Empty());
        int other = r.I("id", 0);
        var t = ById(other);
        var list = Db.Msgs.Where(m => (m.From == u.Id && m.To == other) || (m.From == other && m.To == u.Id)).ToList();
        foreach (var m in list) if (m.To == u.Id && m.ReadAt == null) m.ReadAt = DateTime.Now;
        return Ok("me", u.Id, "avatar", t == null ? "" : t.Avatar,
                  "msgs", list.Skip(Math.Max(0, list.Count - 200)).Select(m => O("from_id", m.From, "ts", Ts(m.Ts), "body", m.Body)).ToList());
    }

    static JO MsgUnread(Req r)
    {
        var u = r.U;
        if (u == null) return Fail(NoLoginMsg);
        return Ok("unread", Db.Msgs.Count(m => m.To == u.Id && m.ReadAt == null), "reqs", Db.Reqs.Count(q => q.To == u.Id));
    }
}
