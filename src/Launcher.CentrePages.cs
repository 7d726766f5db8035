/*
 * Builds the player-centre window's body panel for one page index: the shop (0), the warehouse
 * (1), friends (2) and levels (3) through their own builders, the KDA ranking (4), security
 * settings (5) and server status (6). CenterScope carries the window, body, status label,
 * catalogue and inventory lists and the callbacks each page needs. Pages are never updated in
 * place: category bars, refresh buttons and successful actions call go(n) to rebuild from scratch,
 * so anything that must survive lives in g_catShop, g_catBag and g_bagView. In the shop,
 * ShowDescription refills the combo box and its parallel durs code list for the selected item,
 * then RestyleDur lays out the duration chips and buy label from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

partial class Launcher {
    // 玩家中心的共享状态：由 ShowWallet 用它的局部变量填好
    sealed partial class CenterScope {
        /// <summary>
        /// f owns the dialogs and toasts, body receives every page's controls, and msg is the
        /// shared result line under the page.
        /// </summary>
        public Form f; public Panel body; public Label msg;
        /// <summary>
        /// items is the shop catalogue and mine the player's inventory; each entry is a key/value
        /// map read through Jsn by keys such as code, kind, cnt, dur and price.
        /// </summary>
        public List<Dictionary<string, object>> items, mine;
        /// <summary>
        /// go(n) rebuilds page n, which is how every page refreshes after an action.
        /// </summary>
        public Action<int> go; public Action refreshHead, refreshBadge;
        /// <summary>
        /// BuildPage and UpdateBadge only use navs[2], the friends/messages tab.
        /// </summary>
        public Pill[] navs;
        /// <summary>
        /// DurCn turns a duration code into display text and LeftText turns an expiry value into
        /// remaining-time text.
        /// </summary>
        public Func<string, string> DurCn, LeftText; public Func<string, int, int> BuyCost;
    }

    sealed partial class CenterScope {
        public void BuildPage(int page) {
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            // Clearing here keeps one page's result message from showing on the next page.
            msg.Text = "";
            int rowW = 704;
            // The body is 716 wide (the 704 row plus 12) and is reset on every build, since some
            // page builders receive it directly.
            body.SetBounds(162, 118, rowW + 12, 592);

            if (page == 0) {
                // A new ShopScope per build means selection and chip state start fresh each time
                // the shop is redrawn.
                var shop = new ShopScope(); shop.center = this;
                refreshHead();
                Panel bar = new Panel(); bar.SetBounds(4, 0, 712, 20); bar.BackColor = Color.FromArgb(9, 14, 21);
                // The chosen category goes into g_catShop before the rebuild, so the filter
                // survives the page being recreated.
                BuildCatBar(bar, g_catShop, delegate(string k) { g_catShop = k; go(0); });

                Panel scroll = new Panel(); scroll.SetBounds(4, 24, 712, 404); scroll.BackColor = Color.FromArgb(9, 14, 21); scroll.AutoScroll = true;

                shop.desc = AcLabel("", 6, 432, 704, 28, 8.8f, false, Color.FromArgb(158,176,198));
                shop.desc.AutoEllipsis = true;
                shop.cb = new ComboBox(); shop.cb.DropDownStyle = ComboBoxStyle.DropDownList; shop.cb.Font = new Font("Microsoft YaHei", 9f);
                // These entries are placeholders; ShowDescription replaces them once an item is
                // selected.
                shop.cb.Items.AddRange(new object[]{"体验 2 小时（免费，限一次）","7 天","30 天","永久"}); shop.cb.SelectedIndex = 1;

                shop.cards = new List<ItemCard>();
                // sel is a one-element array so every handler holding this ShopScope reads and
                // writes the same selected catalogue index; -1 means nothing selected.
                shop.sel = new int[1];
                shop.durs = new List<string>();

                shop.buy = new Pill(Accent2, Accent, false, BgDark); shop.buy.Text = "立即购买"; shop.buy.SetBounds(6, 544, 190, 38);
                shop.trial = new Pill(Color.FromArgb(23, 33, 45), Color.FromArgb(23, 33, 45), true, BgDark); shop.trial.Text = "免费体验 2 小时"; shop.trial.SetBounds(362, 544, 346, 38);

                // The four chips get no bounds or text here; RestyleDur positions them and hides
                // any chip beyond the combo box's entry count.
                shop.durBtn = new Pill[4];
                shop.restyleDur = shop.RestyleDur;
                for (int i = 0; i < 4; i++) {
                    var ds = new DurationChip(); ds.shop = shop; ds.center = this; ds.index = i;
                    var b = new Pill(Color.FromArgb(22,31,43), Color.FromArgb(33,46,62), false, BgDark);
                    b.Radius = 15;
                    b.Click += ds.OnClick;
                    shop.durBtn[ds.index] = b;
                }
                Label g = AcLabel("购买后到「我的仓库」点使用才会在游戏内生效；翅膀/拖尾/光环/气场/脚步同类型只能启用 1 件，枪械护甲可同时生效。",6, 464, 704, 40,8.6f,false,Color.FromArgb(110,126,150));

                shop.showDesc = shop.ShowDescription;
                // Starting at -1 makes the first showDesc call clear the description before a real
                // item is picked below.
                shop.sel[0] = -1;

                // Three columns of 228x72 cards with 10/6 gaps; for example the fifth shown card
                // (i = 4) lands at column 1, row 1, x = 4 + 238 = 242, y = 4 + 78 = 82.
                int C = 3; int CW = 228; int CGX = 10, CGY = 6;
                var shown = new List<int>();
                // shown stores catalogue indexes, so cards[k] belongs to items[shown[k]].
                for (int i = 0; i < items.Count; i++) { if (InCat(items[i], g_catShop)) shown.Add(i); }
                for (int i = 0; i < shown.Count; i++) {
                    var cs = new ItemPick(); cs.shop = shop; cs.center = this; cs.idx = shown[i];
                    var it = items[cs.idx];
                    string code = Jsn.S(it,"code");
                    // Counts are summed across every inventory entry with this code, so an item
                    // held in several entries shows one total.
                    int have = 0; foreach (var m in mine) { if (Jsn.S(m,"code")==code) have += Jsn.I(m,"cnt"); }
                    // Rename and region cards are priced per card; every other kind shows its base
                    // 7-day price.
                    string kk = Jsn.S(it, "kind"); string pinfo = (kk=="rename" || kk=="region") ? (Jsn.S(it,"price")+" 币 / 张 · 永久有效") : (Jsn.S(it,"price")+" 币 / 7 天");
                    var card = new ItemCard(LoadIcon(code), Jsn.S(it,"name"), pinfo, have, cs.idx, Jsn.S(it,"body"));
                    card.SetBounds(4 + (i%C)*(CW+CGX), 4 + (i/C)*(72+CGY), CW, 72);
                    card.Click += cs.OnClick;
                    shop.cards.Add(card);
                    scroll.Controls.Add(card);
                }
                foreach (var c in shop.cards) { if (c.IDX==shop.sel[0]) c.Sel = true; }
                shop.showDesc();

                shop.doBuy = shop.Buy;
                shop.buy.Click += shop.OnBuyClick;
                shop.trial.Click += shop.OnTrialClick;
                if (shown.Count == 0) {
                    Label empty = AcLabel("这个分类下暂时没有道具", 12, 60, 700, 24, 9.3f, false, Color.FromArgb(126,146,172));
                    scroll.Controls.Add(empty);
                } else {
                    // Preselecting the first visible card and calling showDesc again fills the
                    // combo box, chips and buy button for it.
                    shop.sel[0] = shown[0]; shop.cards[0].Sel = true; shop.showDesc();
                }

                body.Controls.Add(bar);
                body.Controls.Add(scroll);
                body.Controls.Add(shop.desc);
                // All four chips are added even when RestyleDur has hidden some.
                for (int i = 0; i < 4; i++) body.Controls.Add(shop.durBtn[i]);
                body.Controls.Add(shop.buy);
                body.Controls.Add(shop.trial);
                body.Controls.Add(g);

            } else if (page == 1) {
                var bag = new BagScope(); bag.center = this;
                refreshHead();
                Panel bar = new Panel(); bar.SetBounds(4, 0, 712, 20); bar.BackColor = Color.FromArgb(9, 14, 21);
                BuildCatBar(bar, g_catBag, delegate(string k) { g_catBag = k; go(1); });
                // The view index is kept in g_bagView: 0 list, 1 small tiles, 2 large tiles.
                string[] vw = {"列表","小图","大图"};
                for (int vi = 0; vi < 3; vi++) {
                    var vs = new BagViewSwitch(); vs.bag = bag; vs.center = this; vs.vv = vi;
                    bool on = g_bagView == vs.vv;
                    // The active view gets solid accent colours; the others are drawn as ghost
                    // pills.
                    var p = new Pill(on ? Color.FromArgb(0,132,168) : Color.FromArgb(20,28,38), on ? Color.FromArgb(0,178,210) : Color.FromArgb(20,28,38), !on, Color.FromArgb(9,14,21));
                    p.Text = vw[vs.vv];
                    p.Font = new Font("Microsoft YaHei", 8.2f, FontStyle.Bold); p.Radius = 8;
                    // Buttons sit right-aligned in the bar: view 0 at x 524, view 1 at 582, view 2
                    // at 640.
                    p.SetBounds(698 - (3-vs.vv)*58, 0, 54, 20);
                    p.Click += vs.OnClick;
                    bar.Controls.Add(p);
                }

                Panel scroll = new Panel(); scroll.SetBounds(4, 26, 712, 470); scroll.BackColor = Color.FromArgb(9, 14, 21); scroll.AutoScroll = true;
                // The selection is an index into mine, not a position among shown cards, so under
                // a category filter the initial 0 may match no visible card.
                bag.selw = new int[]{ mine.Count > 0 ? 0 : -1 };
                bag.wcards = new List<InvCard>();
                int cols = g_bagView == 1 ? 2 : 3;
                int CGX = 10, CGY = 8;
                int CW = 217, CH = 76;
                // List view is 3 columns of 217x76, small tiles 2 columns of 331x88 and large
                // tiles 3 columns of 217x217, all fitting inside the 712-wide scroll panel.
                if (g_bagView == 0) { CW = 217; CH = 76; } else if (g_bagView == 1) { CW = 331; CH = 88; } else { CW = 217; CH = 217; }
                var shown = new List<int>(); for (int i = 0; i < mine.Count; i++) { if (InCat(mine[i], g_catBag)) shown.Add(i); }
                for (int i = 0; i < shown.Count; i++) {
                    var ic = new BagCardHandlers(); ic.bag = bag; ic.center = this; ic.index = shown[i];
                    var it = mine[ic.index];
                    int on_cnt = Jsn.I(it,"on_cnt");
                    string kk = Jsn.S(it, "kind");
                    // One-time cards show only their count; timed items show duration, count and
                    // remaining time.
                    string line2 = (kk=="rename" || kk=="region") ? ("永久有效   ×"+Jsn.S(it,"cnt")+" 张") : (DurCn(Jsn.S(it,"dur"))+"   ×"+Jsn.S(it,"cnt")+"   "+LeftText(Jsn.S(it,"expire")));
                    ic.c = new InvCard(LoadIcon(Jsn.S(it,"code")), Jsn.S(it,"name"), line2, on_cnt, Jsn.I(it,"cnt"), ic.index);
                    ic.c.Mode = g_bagView;
                    ic.c.Sel = (ic.index == bag.selw[0]);
                    // Grid position uses the card's place among shown entries so filtered-out
                    // items leave no gaps.
                    int i2 = i % cols;
                    int j2 = i / cols;
                    ic.c.SetBounds(4 + i2*(CW+CGX), 4 + j2*(CH+CGY), CW, CH);
                    ic.c.Click += ic.OnSelect;
                    ic.c.Toggle += ic.OnToggle;
                    bag.wcards.Add(ic.c);
                    scroll.Controls.Add(ic.c);
                }
                // An empty inventory and an empty category get different hints.
                if (mine.Count == 0) {
                    Label empty = AcLabel("仓库还是空的 · 先去商城挑一件，启用后游戏内生效", 12, 66, 700, 24, 9.3f, false, Color.FromArgb(126,146,172));
                    scroll.Controls.Add(empty);
                } else if (shown.Count == 0) {
                    Label empty = AcLabel("这个分类下没有道具", 12, 66, 700, 24, 9.3f, false, Color.FromArgb(126,146,172));
                    scroll.Controls.Add(empty);
                }

                bag.dele = new Pill(Color.FromArgb(60,26,30), Color.FromArgb(90,32,38), false, BgDark); bag.dele.Text = "销毁"; bag.dele.SetBounds(4, 548, 232, 40);
                bag.ren = new Pill(Color.FromArgb(24,32,44), Color.FromArgb(24,32,44), true, BgDark); bag.ren.Text = "改名卡改名"; bag.ren.SetBounds(244, 548, 232, 40);
                Pill reg = new Pill(Color.FromArgb(24,32,44), Color.FromArgb(24,32,44), true, BgDark); reg.Text = "地区卡改地区"; reg.SetBounds(484, 548, 228, 40);
                // Enabling is a toggle: an entry with any enabled copy is switched off, otherwise
                // on, and success rebuilds the page to show the new state.
                ToggleItem = delegate(int idx, Control ac) {
                    if (idx<0 || idx>=mine.Count) { msg.ForeColor = Color.FromArgb(255,199,110); msg.Text = "请先点一张道具卡片选中"; return; }
                    var it = mine[idx]; int on_cnt = Jsn.I(it,"on_cnt");
                    // code and dur together identify the inventory entry; on is 0 when on_cnt is
                    // above zero and 1 otherwise.
                    var r = Api("use", "code=" + Uri.EscapeDataString(Jsn.S(it,"code")) + "&dur=" + Uri.EscapeDataString(Jsn.S(it,"dur")) + "&on=" + (on_cnt>0? "0" : "1"));
                    var o = Obj(r); bool ok = Jsn.S(o,"ok")=="true";
                    msg.ForeColor = ok? Color.FromArgb(124,247,198) : Color.FromArgb(255,120,120);
                    // A reply without msg falls back to generic success or failure text.
                    string m = Jsn.S(o,"msg"); if (m.Length==0) m = ok?"操作成功":"操作失败";
                    Toast(f, m, ok, ac);
                    msg.Text = m;
                    if (ok) go(1);
                };
                bag.dele.Click += bag.OnDiscardClick;
                bag.ren.Click += bag.OnRenameClick;
                // The page is rebuilt only when the region dialog reports a change.
                reg.Click += delegate { if (RegionChangeDlg(f)) go(1); };
                body.Controls.Add(bar);
                body.Controls.Add(scroll);
                body.Controls.Add(bag.dele); body.Controls.Add(bag.ren); body.Controls.Add(reg);

            } else if (page == 3) {
                // Pages 3 and 2 return early, skipping the HookDrag call at the end.
                BuildLevelPage(body, f, msg);
                return;

            } else if (page == 4) {
                Label hd = AcLabel("KDA 排行榜  ·  前 20 名（金色为冠军）", 6, 2, 704, 20, 9.2f, false, Color.FromArgb(139, 152, 177));
                Panel scr = new Panel(); scr.SetBounds(4, 26, 712, 512); scr.BackColor = Color.FromArgb(9,14,21); scr.AutoScroll = true;
                // Only the top 20 entries are requested.
                string raw = Api("rank", "n=20");
                var o = Obj(raw);
                // A missing reply or missing top key passes null to Jsn.A, and the loop below is
                // then skipped.
                var top = Jsn.A(o != null && o.ContainsKey("top")? o["top"] : null);
                int rnk = 1; int rRowY = 4;
                if (top != null) foreach (object x in top) {
                    // Entries that are not objects are skipped without using up a rank number.
                    var d = Jsn.D(x); if (d == null) continue;
                    int kills2 = Jsn.I(d,"kills"); int deaths2 = Jsn.I(d,"deaths");
                    // KDA is kills divided by deaths to two decimals, or plain kills with zero
                    // deaths; 15 kills and 4 deaths give 3.75, 7 kills and 0 deaths give 7.00.
                    string kda = deaths2 > 0 ? (kills2 * 1.0 / deaths2).ToString("0.00") : (kills2 * 1.0).ToString("0.00");
                    var rc = new RankCard(rnk, Jsn.S(d,"nick"), kills2.ToString(), deaths2.ToString(), kda);
                    rc.SetBounds(4, rRowY, 706, 52); scr.Controls.Add(rc);
                    // Rows step by 58, the 52-pixel card plus a 6-pixel gap.
                    rRowY += 58;
                    rnk++;
                }
                // rnk still being 1 means no row was drawn.
                if (rnk == 1) { var none = AcLabel("暂时还没有击杀记录 · 进服打一局就有了", 12, 66, 700, 24, 9.3f, false, Color.FromArgb(126,146,172)); scr.Controls.Add(none); }
                Pill rf = new Pill(Color.FromArgb(24,32,44), Color.FromArgb(24,32,44), true, BgDark); rf.Text = "刷新"; rf.SetBounds(4, 548, 120, 40);
                rf.Click += delegate { go(4); };
                body.Controls.Add(hd); body.Controls.Add(scr); body.Controls.Add(rf);

            } else if (page == 5) {
                Label he2 = AcLabel("安全设置", 6, 6, 704, 22, 9.3f, false, Color.FromArgb(139, 152, 177));
                Label tip = AcLabel("修改登录密码需要先输入超级密码（注册时设置的那个）。", 6, 32, 704, 40, 8.9f, false, Color.FromArgb(110,126,150));
                Label k2 = AcLabel("超级密码", 6, 78, 704, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
                var skey = AcInput(6, 98, 704, 32); skey.PasswordChar = '*';
                Label np2 = AcLabel("新登录密码（6-32 位）", 6, 138, 704, 18, 8.6f, false, Color.FromArgb(139, 152, 177));
                var np = AcInput(6, 158, 704, 32); np.PasswordChar = '*';
                Pill sbtn = new Pill(Accent2, Accent, false, BgDark); sbtn.Text = "更换登录密码"; sbtn.SetBounds(6, 204, 704, 40);
                Label tip2 = AcLabel("角色等级由服主在网页后台设置，游戏内会自动带上身份前缀。", 6, 262, 704, 60, 8.8f, false, Color.FromArgb(110,126,150));
                body.Controls.Add(he2); body.Controls.Add(tip); body.Controls.Add(k2); body.Controls.Add(skey); body.Controls.Add(np2); body.Controls.Add(np); body.Controls.Add(sbtn); body.Controls.Add(tip2);
                // Only empty fields are rejected here; any other rule comes back as the server's
                // msg.
                sbtn.Click += delegate { if (skey.Text.Length==0 || np.Text.Length==0) { msg.ForeColor = Color.FromArgb(255,120,120); msg.Text = "两个密码都要填"; return; }
                    var ret = Api("chpass", "skey=" + Uri.EscapeDataString(skey.Text) + "&new=" + Uri.EscapeDataString(np.Text));
                    var o = Obj(ret); bool ok = Jsn.S(o,"ok")=="true";
                    msg.ForeColor = ok ? Color.FromArgb(124,247,198) : Color.FromArgb(255,120,120);
                    string m = Jsn.S(o,"msg"); if (m.Length==0) m = ok?"密码已修改":"修改失败";
                    Toast(f, m, ok, sbtn);
                    msg.Text = m;
                    // Fields are cleared only on success so a failed attempt can be corrected
                    // without retyping.
                    if (ok) { skey.Text=""; np.Text=""; }
                };
            } else if (page == 2) {
                // The friends page gets a callback that refreshes the nav badge only when
                // refreshBadge has been set.
                FriendsPage(f, body, msg, delegate { if (refreshBadge != null) refreshBadge(); });
                return;

            } else if (page == 6) {
                Label hd3 = AcLabel("服务器状态（真实探测）", 6, 6, 704, 22, 9.3f, false, Color.FromArgb(139, 152, 177));
                var raw = Api("status", "");
                var o = Obj(raw);
                var srv = o != null && o.ContainsKey("servers") ? Jsn.D(o["servers"]) : null;
                int kz = 0, zm = 0, dis = 0;
                // Each server node is read for its on flag, and missing nodes pass null to Jsn.D;
                // only a value of 1 is shown as online.
                if (srv != null) { kz = Jsn.I(Jsn.D(srv.ContainsKey("kz")? srv["kz"] : null),"on"); zm = Jsn.I(Jsn.D(srv.ContainsKey("zm")? srv["zm"] : null),"on"); dis = Jsn.I(Jsn.D(srv.ContainsKey("dis")? srv["dis"] : null),"on"); }
                Color stOn = Color.FromArgb(120,240,170); Color stOff = Color.FromArgb(255,120,120);
                Label s1 = AcLabel("KZ 跳跃服 27015：" + (kz==1?"在线":"离线"), 6, 38, 704, 28, 11f, true, kz==1? stOn : stOff);
                Label s2 = AcLabel("生化感染服 27016：" + (zm==1?"在线":"离线"), 6, 72, 704, 28, 11f, true, zm==1? stOn : stOff);
                Label s3 = AcLabel("枪王竞赛服 27017：" + (dis==1?"在线":"离线"), 6, 106, 704, 28, 11f, true, dis==1? stOn : stOff);
                Pill rf = new Pill(Color.FromArgb(24,32,44), Color.FromArgb(24,32,44), true, BgDark); rf.Text = "刷新状态"; rf.SetBounds(6, 146, 704, 38);
                rf.Click += delegate { go(6); };
                Label tip3 = AcLabel("地址：play.gameserver.example:27015 / 27016 / 27017\n当前登录器分区：" + ZoneName + "\n三服共用一个账号、仓库与游戏币，进服即按你的身份自动给权限。", 6, 196, 704, 90, 9f, false, Color.FromArgb(206,224,244));
                body.Controls.Add(hd3); body.Controls.Add(s1); body.Controls.Add(s2); body.Controls.Add(s3); body.Controls.Add(rf); body.Controls.Add(tip3);
            }

            // Only pages that fall through reach this; pages 2 and 3 are finished by their own
            // builders.
            HookDrag(f, body);
        }

        public void UpdateBadge() {
            int n = 0;
            try {
                // The unread count is the sum of unread messages and pending requests, and only an
                // ok reply is used.
                var o = Obj(Api("msg_unread", ""));
                if (Jsn.S(o,"ok")=="true") n = Jsn.I(o,"unread") + Jsn.I(o,"reqs");
            } catch {}
            if (navs[2] != null) navs[2].Text = n > 0 ? "好友 · 消息 (" + n + ")" : "好友 · 消息";
        }

        public void OnLogout(object sender, EventArgs e) {
            // The token is cleared in memory and in storage before the window closes, so the login
            // screen starts without the old session.
            token = "";
            SaveToken("");
            f.Close();
            ShowLogin();
        }

        internal sealed partial class ShopScope {
            public CenterScope center;
            public Label desc;
            public ComboBox cb;
            public List<ItemCard> cards;
            /// <summary>
            /// Shared selected catalogue index; see BuildPage.
            /// </summary>
            public int[] sel;
            /// <summary>
            /// Parallel to cb.Items: durs[k] is the duration code (trial, d7, d30 or perm) for
            /// combo entry k.
            /// </summary>
            public List<string> durs;
            public Pill buy;
            public Pill trial;
            public Pill[] durBtn;
            public Action restyleDur;
            public Action showDesc;
            public Action<string> doBuy;

            public void RestyleDur() {
                int km = 0;
                // km is how many chips have a matching combo entry, at most 4.
                for (int i2 = 0; i2 < 4; i2++) if (durBtn[i2] != null && i2 < cb.Items.Count) km++;
                if (km <= 0) return;
                // Chips split 704 pixels with 6-pixel gaps: 4 chips give (704 - 18) / 4 = 171
                // each, 3 chips give 230, 1 chip takes all 704; the width never drops below 54.
                int dg = 6, dbw = (704 - dg * (km - 1)) / Math.Max(1, km);
                if (dbw < 54) dbw = 54;
                int dx = 6;
                for (int i2 = 0; i2 < 4; i2++) {
                Pill p = durBtn[i2];
                if (p == null) continue;
                bool did = i2 < cb.Items.Count;
                p.Visible = did; if (!did) continue;
                // The chip label drops spaces, turns a full-width bracket into an ASCII one and
                // cuts at the first bracket, so the trial entry becomes just its short name while
                // priced entries keep their price.
                string it = (string)cb.Items[i2]; string cname = it.Replace(" ", "").Replace("（", "(");
                int cp = cname.IndexOf('(');
                if (cp > 0) cname = cname.Substring(0, cp);
                bool on2 = cb.SelectedIndex == i2;
                p.Text = (on2 ? "✓ " : "") + cname;
                p.C1 = on2 ? Accent : Color.FromArgb(20,28,39);
                p.C2 = on2 ? Accent2 : Color.FromArgb(27,38,51);
                p.Ghost = false; p.UseTextCol = true; p.TextCol = on2 ? Color.White : Color.FromArgb(150,168,190);
                p.Font = new Font("Microsoft YaHei", on2 ? 8.2f : 8.0f, FontStyle.Bold);
                p.Radius = on2 ? 15 : 11;
                p.SetBounds(dx, 506, dbw, 30);
                p.Invalidate();
                dx += dbw + dg;
                }
                int dsel = cb.SelectedIndex;
                // A selection outside durs falls back to d7, so the buy label always names a
                // duration.
                string dv = dsel >= 0 && dsel < durs.Count ? durs[dsel] : "d7";
                buy.Text = dv == "trial" ? "立即体验（免费）" : "立即购买 · " + center.DurCn(dv);
            }

            public void ShowDescription() {
                if (sel[0] >= 0 && sel[0] < center.items.Count) {
                    var it = center.items[sel[0]];
                    int p = Jsn.I(it, "price");
                    string kind = Jsn.S(it, "kind");
                    bool oneTime = kind == "rename" || kind == "region";
                    string d = Jsn.S(it, "desc");
                    // The previous duration code is captured before the lists are cleared so the
                    // user's choice carries over when switching items.
                    string prevDur = (cb.SelectedIndex >= 0 && cb.SelectedIndex < durs.Count) ? durs[cb.SelectedIndex] : "d7";
                    durs.Clear(); cb.Items.Clear();
                    if (oneTime) {
                        // Rename and region cards get a single perm entry with a once-only label
                        // and the trial button hidden; the buy button takes the full width.
                        durs.Add("perm"); cb.Items.Add((kind == "region" ? "用一次 · " : "永久 · ") + p + " 币（一张用一次）"); cb.SelectedIndex = 0;
                        trial.Visible = false; buy.SetBounds(6, 544, 704, 38);
                        desc.Text = d + "      一张用一次 · " + p + " 币";
                    } else {
                        // Trial is offered unless the item carries a trial key equal to 0.
                        bool hasT = !it.ContainsKey("trial") || Jsn.I(it, "trial") != 0;
                        // Longer durations are multiples of the 7-day price: with price 20, 30
                        // days cost 60 and permanent 200.
                        desc.Text = d + "      7 天 " + p + " 币 · 30 天 " + (p * 3) + " 币 · 永久 " + (p * 10) + " 币";
                        if (hasT) { durs.Add("trial"); cb.Items.Add("体验 2 小时（免费，限一次）"); }
                        durs.Add("d7"); cb.Items.Add("7 天 · " + p + " 币");
                        durs.Add("d30"); cb.Items.Add("30 天 · " + (p * 3) + " 币");
                        durs.Add("perm"); cb.Items.Add("永久 · " + (p * 10) + " 币");
                        // Selection is restored by code, not index, because the trial entry shifts
                        // every other index by one; without a match it lands on d7.
                        int pi = durs.IndexOf(prevDur); cb.SelectedIndex = pi >= 0 ? pi : durs.IndexOf("d7");
                        // With a trial the buy button is 348 wide next to the trial button at x
                        // 362; otherwise it spans the row.
                        trial.Visible = hasT; buy.SetBounds(6, 544, hasT ? 348 : 704, 38);
                    }
                } else { desc.Text = ""; }
                restyleDur();
            }
        }
    }
}
