/*
 * Builds the modal dialogs for the player auction house, the theme picker and the changelog, and
 * runs the launcher's self-update check. Each dialog follows one pattern: build a form with
 * AcForm, wire button delegates that call an Api endpoint and report through Toast or an inline
 * label, then show the form modally and dispose it in finally. Changelog entries come from the
 * server's changelog.json, with a built-in JSON string used when the fetch fails.
 * MaybeShowChangelog shows the changelog once per version by storing the last seen version under
 * ApplicationData. CheckUpdates fetches version.json and compares it with AppVer. If the server
 * version is newer, it asks through AskUpdate on the form's thread, downloads with up to three
 * attempts, verifies size and SHA-1 when the manifest gives them, and passes the temp file to
 * ApplyUpdate.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

partial class Launcher {
    // ◆ 玩家拍卖所：挂上架 / 我的挂单
    static void AuctionSellDlg(Form parent, Action after) {
        // Lists the items returned by auction_inv, pre-fills the reserve and buyout boxes for the
        // chosen item, checks them against the shop price and posts auction_new. The after
        // callback runs only when the server answers ok.
        var f = AcForm("玩家拍卖所 · 上架道具", 480); MakeDraggable(f);
        var lb = AcLabel("选一件仓库里的道具（正在拍卖的不会重复出现）", 22, 56, 530, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var cb = new ComboBox(); cb.DropDownStyle = ComboBoxStyle.DropDownList;
        cb.BackColor = Color.FromArgb(16, 24, 34); cb.ForeColor = Color.FromArgb(226, 235, 246);
        cb.Font = new Font("Microsoft YaHei", 9.5f); cb.SetBounds(22, 78, 530, 26);
        // codes and durs stay index-aligned with the combo items because all three are appended
        // together, and skipped entries add to none of them. shopOf is keyed by "code|dur" because
        // one code can appear with several durations. pminOf is keyed by code alone.
        var codes = new System.Collections.Generic.List<string>();
        var durs = new System.Collections.Generic.List<string>();
        var shopOf = new System.Collections.Generic.Dictionary<string, int>(); // 商城价
        var pminOf = new System.Collections.Generic.Dictionary<string, int>(); // 系统起拍底价
        var d0 = Obj(Api("auction_inv", ""));
        var li0 = Jsn.A(d0 != null && d0.ContainsKey("items") ? d0["items"] : null);
        if (li0 != null) foreach (var x in li0) { var o = Jsn.D(x); if (o == null) continue;
            // "perm" shows as permanent and "d30" as 30 days. Any other value, including an empty
            // one, is labelled 7 days.
            string dr = Jsn.S(o, "dur"); string dn = dr == "perm" ? "永久" : dr == "d30" ? "30 天" : "7 天";
            cb.Items.Add(Jsn.S(o, "name") + " · " + dn + " ×" + Jsn.S(o, "cnt"));
            codes.Add(Jsn.S(o, "code")); durs.Add(dr);
            shopOf[Jsn.S(o, "code") + "|" + dr] = Jsn.I(o, "shop"); }
        // ——起拍价——系统底价是下限，可以往上加价，不能低于它
        var lb2 = AcLabel("最低成交价（起拍价）", 22, 108, 300, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var lShop = AcLabel("", 330, 108, 222, 18, 8.6f, true, Color.FromArgb(140, 200, 240)); // 商城价 / 底价
        var tP = AcInput(22, 128, 250, 32); tP.Text = "1000";
        var lb3 = AcLabel("最高一口价（不能高于商城价，可清空不设）", 22, 168, 530, 18, 8.4f, false, Color.FromArgb(139, 152, 177));
        var tB = AcInput(22, 188, 250, 32); tB.Text = "";
        // 选了道具就把起拍价填成它的底价，玩家从底价往上加
        var rl = d0 != null && d0.ContainsKey("rules") ? Jsn.D(d0["rules"]) : null;
        // The rules object is keyed by item code. Only each entry's pmin value is kept.
        if (rl != null) foreach (string rk in rl.Keys) { var r0 = Jsn.D(rl[rk]); if (r0 != null) pminOf[rk] = Jsn.I(r0, "pmin"); }
        Action fill = null;
        // Looks up the selected item's shop price and floor, with 0 when either is missing. A
        // floor of 0 or less becomes 100. The reserve box gets the floor; the buyout box gets the
        // shop price, or is cleared when that price is 0. Example: shop 5000 and no rule gives a
        // label of 5000 and 100, a reserve of 100 and a buyout of 5000.
        fill = delegate {
            if (cb.SelectedIndex < 0) return;
            string key = codes[cb.SelectedIndex] + "|" + durs[cb.SelectedIndex];
            int shop = shopOf.ContainsKey(key) ? shopOf[key] : 0;
            int pmin = pminOf.ContainsKey(codes[cb.SelectedIndex]) ? pminOf[codes[cb.SelectedIndex]] : 0;
            if (pmin <= 0) pmin = 100;
            lShop.Text = "商城价 " + shop + " · 最低可挂 " + pmin;
            tP.Text = pmin.ToString(); tB.Text = shop > 0 ? shop.ToString() : "";
        };
        cb.SelectedIndexChanged += delegate { fill(); };
        // Preselecting index 0 fills the boxes before the form appears. With an empty inventory,
        // SelectedIndex stays -1 and the defaults (1000 and blank) remain.
        if (cb.Items.Count > 0) { cb.SelectedIndex = 0; fill(); }
        var lb4 = AcLabel("挂单 1 小时：到点没人追加就自动下架；成交后扣 30% 手续费，你实收 70%", 22, 232, 530, 18, 8.2f, false, Color.FromArgb(226, 168, 120));
        var msg = AcLabel("", 22, 256, 530, 36, 8.8f, false, Color.FromArgb(255, 120, 120));
        var ok = new Pill(Accent2, Accent, false, BgDark); ok.Text = "挂到玩家拍卖所";
        ok.SetBounds(22, 296, 250, 42);
        var cancel = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        cancel.Text = "取消"; cancel.SetBounds(294, 296, 258, 42);
        ok.Click += delegate {
            if (cb.SelectedIndex < 0) { msg.Text = "你仓库里没有可上架的道具"; return; }
            // Non-numeric or overflowing text becomes 0 instead of throwing. A blank buyout box is
            // sent as 0, meaning no buyout.
            int pr = 0; try { pr = Convert.ToInt32(tP.Text.Trim()); } catch { pr = 0; }
            int bo = 0; try { if (tB.Text.Trim().Length > 0) bo = Convert.ToInt32(tB.Text.Trim()); } catch { bo = 0; }
            string key2 = codes[cb.SelectedIndex] + "|" + durs[cb.SelectedIndex];
            int shop2 = shopOf.ContainsKey(key2) ? shopOf[key2] : 0;
            // A shop price of 0 turns off both caps. Example with shop 5000 and reserve 1000: a
            // buyout of 1000 fails the second check, a buyout of 6000 fails the third, and 3000
            // passes.
            if (shop2 > 0 && pr > shop2) { msg.Text = "起拍价不能高于商城价 " + shop2 + " 币"; return; }
            if (bo > 0 && bo <= pr) { msg.Text = "一口价要高于最低成交价，或者留空"; return; }
            if (bo > 0 && shop2 > 0 && bo > shop2) { msg.Text = "一口价不能高于商城价 " + shop2 + " 币"; return; }
            // Code and duration are URL-escaped. Price and buyout are integers, so they go in as
            // they are.
            string ss = "code=" + Uri.EscapeDataString(codes[cb.SelectedIndex]) + "&dur=" + Uri.EscapeDataString(durs[cb.SelectedIndex])
                      + "&price=" + pr + "&buyout=" + bo;
            var d = Obj(Api("auction_new", ss));
            // On success the form closes before after runs. On failure the server message appears
            // inline and the dialog stays open for another try.
            if (Jsn.S(d, "ok") == "true") { Toast(f, Jsn.S(d, "msg"), true); f.Close(); if (after != null) after(); }
            else msg.Text = Jsn.S(d, "msg");
        };
        cancel.Click += delegate { f.Close(); };
        f.Controls.Add(lb); f.Controls.Add(cb); f.Controls.Add(lb2); f.Controls.Add(lShop); f.Controls.Add(tP);
        f.Controls.Add(lb3); f.Controls.Add(tB); f.Controls.Add(lb4); f.Controls.Add(msg);
        f.Controls.Add(ok); f.Controls.Add(cancel);
        // ShowDialog blocks until the form closes. Any exception from it is swallowed, and the
        // form is disposed either way.
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    /// <summary>
    /// Shows the player's active listings, each with a delist button, and a history section.
    /// Everything is drawn by load, which runs again after every successful delist.
    /// </summary>
    static void AuctionMyDlg(Form parent, Action after) {
        var f = AcForm("我的挂单 / 成交", 620); MakeDraggable(f);
        var list = new Panel(); list.SetBounds(16, 54, 544, 450); list.BackColor = Color.FromArgb(9, 14, 21);
        list.AutoScroll = true; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;
        // load is declared before it is assigned so that the delist delegates created inside it
        // can call load again.
        Action load = null;
        load = delegate {
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            var d = Obj(Api("auction_my", ""));
            var on = Jsn.A(d != null && d.ContainsKey("on") ? d["on"] : null);
            var hist = Jsn.A(d != null && d.ContainsKey("history") ? d["history"] : null);
            // y is the running vertical offset. Each listing row advances it by 62 and each label
            // line by 24.
            int y = 6;
            var h1 = AcLabel("正在卖", 8, y, 300, 20, 9f, true, Color.FromArgb(139, 168, 196)); list.Controls.Add(h1); y += 24;
            if (on == null || on.Count == 0) { var no = AcLabel("没有在卖的挂单", 12, y, 400, 18, 8.4f, false, Color.FromArgb(126, 146, 172)); list.Controls.Add(no); y += 24; }
            else foreach (var x in on) { var o = Jsn.D(x); if (o == null) continue;
                var row = new Panel(); row.SetBounds(4, y, 508, 56); row.BackColor = Color.FromArgb(15, 23, 33);
                int curb = Jsn.I(o, "cur_bid"); int bo = Jsn.I(o, "buyout");
                // Minutes left are measured from end_ts against local time and rounded up, so 12.2
                // minutes shows as 13. Zero or less shows as settling, and an unparsable end_ts
                // leaves no suffix.
                string left = ""; try { var end = DateTime.Parse(Jsn.S(o, "end_ts")); double mins = (end - DateTime.Now).TotalMinutes; left = mins <= 0 ? " · 到点结算中" : " · 剩 " + Math.Ceiling(mins) + " 分钟"; } catch { }
                var lb = AcLabel(Jsn.S(o, "name") + " · 最低 " + Jsn.I(o, "price") + " 币 · 当前 " + (curb > 0 ? curb + " 币" : "暂无追加") + (bo > 0 ? " · 一口价 " + bo : "") + left,
                                 12, 6, 390, 22, 8.6f, true, Color.FromArgb(214, 230, 246)); lb.BackColor = row.BackColor;
                var cb2 = new Pill(Color.FromArgb(60, 26, 30), Color.FromArgb(90, 32, 38), false, row.BackColor); cb2.Text = "下架"; cb2.SetBounds(408, 10, 92, 34);
                // The id is copied per iteration so each button cancels its own listing.
                int lid = Jsn.I(o, "id");
                cb2.Click += delegate {
                    var d2 = Obj(Api("auction_cancel", "id=" + lid));
                    // A successful delist rebuilds the whole list and then notifies the caller
                    // through after.
                    if (Jsn.S(d2, "ok") == "true") { Toast(f, "已下架", true); load(); if (after != null) after(); } else Toast(f, Jsn.S(d2, "msg"), false);
                };
                row.Controls.Add(lb); row.Controls.Add(cb2);
                list.Controls.Add(row); y += 62;
            }
            y += 8;
            var h2 = AcLabel("已成交 / 已下架", 8, y, 300, 20, 9f, true, Color.FromArgb(139, 168, 196)); list.Controls.Add(h2); y += 24;
            if (hist == null || hist.Count == 0) { var no2 = AcLabel("还没有成交记录", 12, y, 400, 18, 8.4f, false, Color.FromArgb(126, 146, 172)); list.Controls.Add(no2); }
            else foreach (var x in hist) { var o = Jsn.D(x); if (o == null) continue;
                // Any status other than "sold", including an empty one, is shown as delisted.
                string st = Jsn.S(o, "status") == "sold" ? "已成交" : "已下架";
                var lb = AcLabel(Jsn.S(o, "name") + " · " + Jsn.I(o, "price") + " 币 · " + st + " " + Jsn.S(o, "sold_ts"), 12, y, 500, 20, 8.4f, false, st == "已成交" ? Color.FromArgb(124, 247, 198) : Color.FromArgb(150, 168, 190));
                list.Controls.Add(lb); y += 24;
            }
            // The scroll height comes from the final y, so the panel can scroll over every row
            // just added.
            list.AutoScrollMinSize = new Size(0, y + 8);
        };
        var back = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        back.Text = "关闭"; back.SetBounds(22, 514, 530, 42);
        back.Click += delegate { f.Close(); };
        f.Controls.Add(list); f.Controls.Add(back);
        load();
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // 主题皮肤对话框
    static void SkinDlg(Form parent) {
        // Lays out one button per skin name in a two-column grid. A click saves the chosen index,
        // repaints the main window's colour-dependent controls, toasts on the parent and closes
        // the dialog.
        var f = AcForm("主题皮肤 · 选一套配色", 384); MakeDraggable(f);
        var lb = AcLabel("点一套立即生效，重启登录器后所有界面统一成这套配色", 22, 56, 530, 20, 8.6f, false, Color.FromArgb(150, 168, 190));
        var btns = new Pill[Skin.Names.Length];
        for (int i = 0; i < Skin.Names.Length; i++) {
            // Example: i = 3 gives column 1 and row 1, which places the button at x 288, y 146.
            int col = i % 2, row = i / 2;
            var b = new Pill(Skin.B[i], Skin.A[i], false, BgDark);
            b.Text = Skin.Names[i] + (Skin.Idx == i ? "  ✓" : "");
            b.SetBounds(22 + col * 266, 84 + row * 62, 250, 48);
            b.ForeColor = Color.White;
            // idx is a per-iteration copy so each click delegate keeps its own skin index rather
            // than the loop's final value.
            int idx = i;
            b.Click += delegate {
                Skin.Idx = idx; Skin.Save();
                try {
                    // The repaint runs inside try, so a failure here still lets the toast and
                    // close go ahead.
                    btnStart.C1 = Accent2; btnStart.C2 = Accent; btnStart.Invalidate();
                    lblStatus.ForeColor = Accent; live.Invalidate();
                    foreach (Control c2 in form.Controls) c2.Invalidate();
                    head.Invalidate();
                } catch { }
                Toast(parent, "已切换到主题：" + Skin.Names[idx], true);
                f.Close();
            };
            btns[i] = b;
        }
        var note = AcLabel("配色会记住，下次打开还是这套；想还原点「冰蓝（默认）」", 22, 276, 530, 20, 8.4f, false, Color.FromArgb(120, 138, 162));
        var close = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        close.Text = "关闭"; close.SetBounds(22, 310, 530, 42);
        close.Click += delegate { f.Close(); };
        f.Controls.Add(lb); f.Controls.Add(note); f.Controls.Add(close);
        foreach (var b in btns) f.Controls.Add(b);
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // 更新日志：先给内置清单兜底，能更新时再用服务器的替换（这样离线也有内容）
    static string ChangelogFallback() { return "{\"items\":[" +
        "{\"ver\":\"1.9.57\",\"date\":\"2026-12-05\",\"new\":[\"「我的状态」从资料页底部挪到头像和账号信息右侧，改状态不用再翻到最下面\",\"仓库「列表」改为一行三个、只显示文字不显示道具图\",\"仓库「大图」改为正方形卡片、一行三个，卡片里显示道具详情\"],\"opt\":[\"仓库「小图」样式保持不变\"]}" +
        ",{\"ver\":\"1.9.56\",\"date\":\"2026-12-05\",\"new\":[\"我的仓库支持「列表 / 小图 / 大图」三种显示方式，默认一行两个道具\",\"三个服务器列表整体上移，横幅上不再压大字标题\",\"玩家中心右上角的「玩家 ID」挪到返回按钮左边，不再遮住返回和关闭\"],\"fix\":[\"修复「我的消息」里回复按钮被正文压住\",\"修复好友列表、等级称号、用户管理三页右侧大片空白\"],\"opt\":[\"更新日志改为优先读服务器记录，以后发版不用重新编译登录器\"]}" +
        ",{\"ver\":\"1.9.55\",\"date\":\"2026-12-05\",\"new\":[\"主界面三个服务器改成大卡片列表，点一下即选服进服\",\"玩家论坛、玩家拍卖所按钮移到顶行\",\"右上角齿轮里收纳「选择目录 / 游戏设置」\"],\"fix\":[\"修复窄屏下底部按钮被窗口边缘切掉\"],\"opt\":[\"玩家中心放大到 900×720，和论坛一样宽\",\"枪王竞赛换成新的霓虹武器横幅\"]}" +
        ",{\"ver\":\"1.9.54\",\"date\":\"2026-12-04\",\"new\":[\"账号和游戏 ID 分开：登录用手机号，游戏里显示的是游戏 ID，登录后自动下发\"],\"fix\":[\"修复改名之后登录器还显示旧名字\"],\"opt\":[]}" +
        ",{\"ver\":\"1.6.24\",\"date\":\"2026-11-25\",\"new\":[\"右上角新增主题皮肤按钮，内置 6 套配色，点一下立即生效并记住\"],\"fix\":[\"修复聊天窗口顶部和底部各一条灰色长条\",\"修复聊天窗口拖不动，现在点空白处就能拖\",\"修复赠送数量填 10 却只送 1 件\"],\"opt\":[\"改名卡 / 地区更改卡改为按「张」显示，不再显示 7 天\",\"赠送数量改为下拉选择 1~99，并提示该道具库存\",\"地区数据改由自建服务器下发，修复地区下拉为空\"]}" +
        ",{\"ver\":\"1.6.21\",\"date\":\"2026-11-25\",\"new\":[\"商城上架「地区更改卡」，和改名卡一样永久有效\"],\"fix\":[\"修复地区更改卡被当成 7 天道具\",\"修复资料页地区被误改后无法恢复\"],\"opt\":[]}" +
        ",{\"ver\":\"1.6.19\",\"date\":\"2026-11-24\",\"new\":[\"仓库新增「地区卡改地区」入口，四级联动选到乡镇\",\"玩家资料页新增状态选择（在线 / 忙碌 / 隐身）\"],\"fix\":[\"修复头像上传报「参数无效」并显示红叉\",\"修复金币明细行出现黑色长条\"],\"opt\":[\"好友在线改为呼吸绿点，游戏中显示地图和玩了多久\"]}" +
        "]}"; }

    /// <summary>
    /// The server copy is fetched first; a failed fetch or text shorter than 20 characters switches
    /// to ChangelogFallback. The first 10 versions are rendered, and the more button refetches the
    /// file and renders 15 more each time.
    /// </summary>
    static void ChangelogDlg(Form parent) {
        // 服务器上有更完整的记录就用它；没有就用当前版本内置的一份
        string txt = null;
        try { txt = FetchText(Base + "/changelog.json"); } catch { }
        if (txt == null || txt.Length < 20) txt = ChangelogFallback();

        var root = Jsn.D(Jsn.P(txt));
        var its = Jsn.A(root != null && root.ContainsKey("items") ? root["items"] : null);

        var f = AcForm("更新日志 · 当前 v" + AppVer, 640); MakeDraggable(f);
        var lb = AcLabel("登录器每次更新改了什么、修了哪些问题，都在这里", 22, 54, 520, 20, 8.6f, false, Color.FromArgb(150, 168, 190));
        var list = new Panel(); list.SetBounds(16, 82, 544, 424); list.BackColor = Color.FromArgb(9, 14, 21);
        list.AutoScroll = true; list.HorizontalScroll.Enabled = false; list.HorizontalScroll.Visible = false;

        // y is a one-element array so that addOne and the more handler share one mutable offset
        // across delegates.
        int[] y = { 6 };
        Action<object> addOne = delegate(object rv) {
            var v = Jsn.D(rv); if (v == null) return;
            string vs = Jsn.S(v, "ver"); string ds = Jsn.S(v, "date");
            var vl = new Label(); vl.SetBounds(8, y[0], 506, 20);
            vl.Font = new Font("Microsoft YaHei", 9.4f, FontStyle.Bold);
            // The entry whose version equals AppVer is drawn in the accent colour and tagged as
            // the current version.
            vl.ForeColor = vs == AppVer ? Accent : Color.FromArgb(214, 230, 246);
            vl.BackColor = Color.Transparent; vl.Text = "v" + vs + (ds.Length > 0 ? "  ·  " + ds : "") + (vs == AppVer ? "  ·  当前版本" : "");
            list.Controls.Add(vl); y[0] += 22;
            // Each group holds the JSON key, its heading and its colour. Groups that are missing
            // or empty get no heading.
            var groups = new[] { new object[] { "new", "新增功能", Color.FromArgb(124, 247, 198) },
                                 new object[] { "fix", "修复问题", Color.FromArgb(160, 205, 245) },
                                 new object[] { "opt", "优化改进", Color.FromArgb(242, 201, 122) } };
            foreach (var g in groups) {
                var arr = Jsn.A(v.ContainsKey((string)g[0]) ? v[(string)g[0]] : null);
                if (arr == null || arr.Count == 0) continue;
                var gl = new Label(); gl.SetBounds(20, y[0], 494, 18);
                gl.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
                gl.ForeColor = (Color)g[2]; gl.BackColor = Color.Transparent; gl.Text = "◆ " + (string)g[1];
                list.Controls.Add(gl); y[0] += 18;
                foreach (var it in arr) {
                    // Entries that are not strings print as an empty bullet.
                    string line = it as string ?? "";
                    var il = new Label(); il.SetBounds(32, y[0], 482, 18);
                    il.Font = new Font("Microsoft YaHei", 8.2f); il.ForeColor = Color.FromArgb(150, 168, 190);
                    il.BackColor = Color.Transparent; il.Text = "· " + line;
                    list.Controls.Add(il); y[0] += 18;
                }
                y[0] += 2;
            }
            y[0] += 8;
        };

        // 默认先显示最近 10 条版本记录，不用一次性把整本加载进来
        int total = its == null ? 0 : its.Count;
        // Example: 25 versions gives 10 shown and a button promising 15 more.
        int shown = Math.Min(10, total);
        for (int i = 0; i < shown; i++) addOne(its[i]);

        var more = new Pill(Color.FromArgb(18, 34, 48), Color.FromArgb(40, 92, 128), true, list.BackColor);
        more.Font = new Font("Microsoft YaHei", 8.6f, FontStyle.Bold);
        more.Text = total > shown ? "查看更多（还有 " + (total - shown) + " 条，点我从服务器拉取）" : "更多版本记录 · 已显示全部 " + total + " 条";
        more.SetBounds(16, 514, 544, 36);
        // Every click refetches the file and rebuilds the list from the top, raising shown by 15
        // and capping it at the entry count. Example with 30 entries: 10 becomes 25, then 30.
        // Because shown is captured by the delegate, the count carries over between clicks.
        more.Click += delegate {
            string t2 = null;
            try { t2 = FetchText(Base + "/changelog.json"); } catch { }
            // On failure the current list stays as it is and only a toast appears.
            if (t2 == null || t2.Length < 20) { Toast(f, "网络不通，先显示当前记录", false); return; }
            var r2 = Jsn.D(Jsn.P(t2));
            var its2 = Jsn.A(r2 != null && r2.ContainsKey("items") ? r2["items"] : null);
            if (its2 == null) return;
            while (list.Controls.Count > 0) list.Controls[0].Dispose(); y[0] = 6; shown = Math.Min(shown + 15, its2.Count);
            for (int i = 0; i < shown; i++) addOne(its2[i]);
            list.AutoScrollMinSize = new Size(0, y[0] + 10);
            more.Text = shown >= its2.Count ? "已显示全部" : "继续查看更多（" + shown + " / " + its2.Count + " 条）";
        };

        // The scroll height covers only the initial entries; the more handler sets it again after
        // each rebuild.
        list.AutoScrollMinSize = new Size(0, y[0] + 10);

        var b1 = new Pill(Accent2, Accent, false, BgDark); b1.Text = "检查新版本"; b1.SetBounds(22, 566, 250, 42);
        var b2 = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(38, 52, 70), true, BgDark);
        b2.Text = "关闭"; b2.SetBounds(294, 566, 258, 42);
        // CheckUpdates runs on a pool thread so the network work and download do not block this
        // dialog. Its prompt is sent to the main form by AskUpdate.
        b1.Click += delegate { ThreadPool.QueueUserWorkItem(delegate { CheckUpdates(true); }); };
        b2.Click += delegate { f.Close(); };
        f.Controls.Add(lb); f.Controls.Add(list); f.Controls.Add(more); f.Controls.Add(b1); f.Controls.Add(b2);
        try { f.ShowDialog(parent); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // 升级后首次启动自动弹一次更新介绍：看过的版本号记在用户目录
    static void MaybeShowChangelog() {
        // The version is written only after the dialog closes. Read or write errors are ignored,
        // so if the write fails the changelog appears again at the next start.
        try {
            string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
            string flag = Path.Combine(cfgDir, "lastver.txt");
            string seen = "";
            try { if (File.Exists(flag)) seen = File.ReadAllText(flag, Encoding.UTF8).Trim(); } catch { }
            if (seen == AppVer) return;
            ChangelogDlg(form);
            try { Directory.CreateDirectory(cfgDir); File.WriteAllText(flag, AppVer, Encoding.UTF8); } catch { }
        } catch { }
    }

    // 询问要不要更新（有新版时弹）
    static bool AskUpdate(string rv) {
        // Invoke runs the prompt on the form's thread and waits for it, so go is set before it is
        // returned. If Invoke throws, the answer is taken as yes.
        bool go = true;
        MethodInvoker mi = delegate {
            var dr = Tip("发现新版本", "当前版本：v" + AppVer + "\n最新版本：v" + rv + "\n\n点【是】立即更新（约 1 分钟，会自动重启登录器）\n点【否】先继续用当前版本", MessageBoxButtons.YesNo);
            go = (dr == DialogResult.Yes);
        };
        try { form.Invoke(mi); } catch { return true; }
        return go;
    }

    // ======== 登录器自动更新 ========
    static void CheckUpdates(bool manual = false) {
        // 优先用稳定的 IP 源（域名解析偶尔会断），域名源作为备用
        string v = null;
        // The fallback source is tried only when the first fetch throws, not when it returns text.
        try { v = FetchText(Base + "/version.json"); }
        catch { try { v = FetchText("http://updates.example/version.json"); } catch { } }
        if (v == null) { Log("更新检查：版本清单读取失败，跳过"); if (manual) Status("检查更新失败：连不上服务器，稍后再试"); return; }
        var root = Jsn.D(Jsn.P(v));
        string rv = Jsn.S(root, "ver");
        // An empty version stops the check with a log line only, even for a manual check.
        if (rv.Length == 0) { Log("更新检查：版本清单无效"); return; }
        // A result of 0 or less means the server version is not newer, so nothing is downloaded.
        if (CmpVer(rv, AppVer) <= 0) { Log("更新检查：当前已是最新 v" + AppVer); if (manual) Status("已是最新版本 v" + AppVer + "，不用更新"); return; }
        if (manual) { Log("手动检查更新：发现新版本 v" + rv); Status("发现新版本 v" + rv + "，正在下载更新 ..."); }
        // 下载地址以清单为准，清单没写就用默认地址
        string url = Jsn.S(root, "url"); if (url.Length == 0) url = Base + "/download/CS15Launcher.exe";
        int size = Jsn.I(root, "size");
        // The hash is lowercased for comparison with Sha1File. An empty hash or a size of 0 skips
        // that check.
        string sha = Jsn.S(root, "sha1").ToLower();
        // 询问与下载拆开：只有真的要下载时才弹窗
        bool yes = AskUpdate(rv);
        if (!yes) { Log("本次跳过更新 v" + rv); Status("已跳过更新，继续用 v" + AppVer + "（下次启动再检查）"); return; }
        Log("发现新版本 v" + rv + "（当前 v" + AppVer + "），开始后台下载 ...");
        Status("正在下载新版本 v" + rv + " ...");

        Exception lastErr = null;
        bool ok = false;
        string tmp = "";
        // 顺手清一次临时目录里以前可能下失败留下的残留文件
        try { foreach (string old in Directory.GetFiles(Path.GetTempPath(), "cs15launcher_upd*.exe")) { try { File.Delete(old); } catch { } } } catch { }
        // 最多试 3 次
        for (int n = 1; n <= 3 && !ok; n++) {
            try {
                // The process id and tick count make each attempt's file name distinct.
                tmp = Path.Combine(Path.GetTempPath(), "cs15launcher_upd_" + Process.GetCurrentProcess().Id + "_" + DateTime.Now.Ticks + ".exe");
                if (File.Exists(tmp)) File.Delete(tmp);
                UI(delegate { updBar.Value = 0; updBar.Visible = true; });
                using (var wc = new WebClient()) {
                    wc.Headers["User-Agent"] = "Mozilla/5.0 CS15Launcher";
                    // 进度回报放到 UI 线程：别在下载回调里改窗口控件
                    wc.DownloadProgressChanged += delegate(object so, DownloadProgressChangedEventArgs ev) {
                        int pct = ev.ProgressPercentage;
                        UI(delegate { updBar.Value = pct; });
                    };
                    // 异步下载的出错（如中途断线）只在完成事件里报：等到完成事件，有错就抛出去重试，别把半截文件当成下好了
                    Exception dlErr = null; bool done = false;
                    // DownloadFileAsync returns at once. The loop below polls every 120 ms until
                    // the completed event sets done. A stored error is then rethrown so the catch
                    // logs it and the loop retries.
                    wc.DownloadFileCompleted += delegate(object so, System.ComponentModel.AsyncCompletedEventArgs ev) { dlErr = ev.Error; done = true; };
                    wc.DownloadFileAsync(new Uri(url), tmp);
                    while (!done) Thread.Sleep(120);
                    if (dlErr != null) throw dlErr;
                }
                // A missing or empty file is marked as failed without throwing, so the next
                // attempt starts without the backoff sleep.
                if (File.Exists(tmp) && new FileInfo(tmp).Length > 0) ok = true; else lastErr = new Exception("下载到的文件是空的");
                if (ok) UI(delegate { updBar.Value = 100; });
            } catch (Exception ex) { lastErr = ex; Log("新版本下载第 " + n + " 次失败：" + ex.Message); Thread.Sleep(1000 * n); }
        }
        if (!ok) { UI(delegate { updBar.Visible = false; }); Log("新版本下载失败（已重试 3 次）：" + (lastErr == null ? "未知错误" : lastErr.Message)); Status("自动更新失败，继续使用当前版本"); return; }
        long flen = 0; try { flen = new FileInfo(tmp).Length; } catch { }
        // Size and hash are checked once, after downloading. A mismatch cancels the update instead
        // of retrying.
        if (size > 0 && flen != size) { UI(delegate { updBar.Visible = false; }); Log("新版体积不符（" + flen + " / " + size + "），已取消"); Status("自动更新校验失败"); return; }
        if (sha.Length > 0 && Sha1File(tmp) != sha) { UI(delegate { updBar.Visible = false; }); Log("新版校验值不符，已取消"); Status("自动更新校验失败"); return; }
        UI(delegate { updBar.Visible = false; });
        Log("服务器版本 v" + rv + " 与本机 v" + AppVer + " 不一致，立即更新");
        Status("正在更新到 v" + rv + "，完成后自动重启 ...");
        // Only a downloaded, verified file reaches ApplyUpdate, which receives its temp path.
        ApplyUpdate(tmp);
    }
}
