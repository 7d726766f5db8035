// The player centre's header chips: the avatar (OpenProfile: fields and visibility, avatar upload,
// birthday lock and change card, presence), the region (RegionDlg, RegionChangeDlg also from the
// warehouse) and the coins (CoinDlg: history, filters, redeem codes), clicked as the user clicks
// them, against the stand-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Each test logs in fresh accounts through Account, opens the player centre with Centre and
    /// ends in Done inside finally, so a failed assertion still closes the windows and clears token
    /// and g_catBag before the next test.
    /// </summary>
    [TestFixture]
    public class ProfileCoinsTests
    {

        /// <summary>
        /// Ui.Start runs before Stub.Player, so the launcher is up when the account is made; the
        /// game name comes back through game and the token is returned.
        /// </summary>
        static string Account(out string game)
        {
            Ui.Start();
            return Stub.Player("pf", out game);
        }


        // 账户 / 商城 with this token, as in PlayerCentreTests.
        static Form Centre(string tok, string game)
        {
            // token is the launcher's shared login field and is set before OpenAccount is posted,
            // so the centre opens for this account; the window is found by its title, which ends
            // in the game name.
            token = tok;
            Ui.Post(OpenAccount);
            return Ui.WaitForm("玩家中心  ·  " + game);
        }

        // Closes every window the test left open, newest first, and logs out.
        static void Done()
        {
            Ui.CloseDialogs();
            // Both fields are shared with the launcher code, so leaving them set would carry this
            // login into the next test.
            token = ""; g_catBag = "";
        }

        // A window with exactly this title (several titles here contain one another).
        static Form Dlg(string title)
        {
            Form f = null;
            // LastOrDefault takes the newest window with the title, and the comparison is exact
            // because several titles share words; every read of Text goes through Ui.Call.
            T.WaitFor(() => (f = Ui.Forms().LastOrDefault(x => Ui.Call(() => x.Text) == title)) != null, 20000);
            // The failure message lists every open title, which shows what opened instead of the
            // wanted window.
            Assert.IsNotNull(f, "no window " + title + "; open: " + string.Join(" | ", Ui.Forms().Select(x => Ui.Call(() => x.Text))));
            return f;
        }



        /// <summary>
        /// Waiting for the confirm box to go keeps the next step from acting while that box is
        /// still on top.
        /// </summary>
        static void Confirm(string title, string button) { Form d = Dlg(title); Ui.Press(d, button); Ui.WaitGone(d); }

        static void Chip(Form centre, string cap)
        {
            // A null caption stands for the avatar chip, the first AvatarChip; any other caption
            // picks the StatChip whose Cap matches, and First throws if none does.
            if (cap == null) Ui.Click(Ui.OfType<AvatarChip>(centre)[0]);
            else Ui.Click(Ui.OfType<StatChip>(centre).First(c => c.Cap == cap));
        }

        /// <summary>
        /// Reads Val of the StatChip with that caption, so a test compares the value the header
        /// shows, such as a grouped coin balance.
        /// </summary>
        static string ChipVal(Form centre, string cap) { return Ui.Call(() => Ui.All(centre).OfType<StatChip>().First(c => c.Cap == cap).Val); }

        /// <summary>
        /// The profile dialog opens from the avatar chip; Profile0 waits for the same title without
        /// clicking, for when something else opened it.
        /// </summary>
        static Form Profile(Form centre) { Chip(centre, null); return Dlg("我的资料 · 头像 / 生日 / 手机号"); }

        // The first combo box that lists item; Pick selects an item as the user's choice does.
        static ComboBox Combo(Form d, string item)
        {
            ComboBox c = null;
            // A combo is found by an item it lists rather than by its position, so the year picker
            // is named by 1999 and the month and day pickers by their placeholder items.
            T.WaitFor(() => (c = Ui.Call(() => Ui.All(d).OfType<ComboBox>().FirstOrDefault(x => x.Items.Contains(item)))) != null, 10000);
            Assert.IsNotNull(c, "no combo with " + item);
            return c;
        }

        /// <summary>
        /// Setting SelectedItem raises the same selection events as a user's pick, so the pickers
        /// that depend on it follow; first finds the combo and item is what gets selected.
        /// </summary>
        static void Pick(Form d, string first, string item) { ComboBox c = Combo(d, first); Ui.Do(() => c.SelectedItem = item); }

        // The toast showing text, and whether it is the green (ok) one.
        static bool Green(Form f, string text)
        {
            Label l = null;
            // A toast is a Label docked to Fill whose text matches exactly; the Fill check keeps
            // an ordinary label with the same text from being taken.
            T.WaitFor(() => (l = Ui.Call(() => Ui.All(f).OfType<Label>().FirstOrDefault(x => x.Text == text && x.Dock == DockStyle.Fill))) != null, 10000);
            Assert.IsNotNull(l, "no toast " + text);
            // The ARGB values are compared, so any other colour, such as that of a refusal, gives
            // false instead of failing the lookup.
            return Ui.Call(() => l.BackColor.ToArgb()) == Color.FromArgb(18, 148, 92).ToArgb();
        }

        static void Save(Form d)
        {
            // Every save must show the success toast, so Save fails the test when the save is
            // refused.
            Ui.Press(d, "保存资料");
            Assert.IsTrue(Green(d, "资料已保存"));
        }

        [Test]
        public void ProfileSavesSignPhonePlayTimeModeAndVisibility()
        {
            // tok owns the profile that is edited and tok2 looks at it from outside.
            string game, other, tok = Account(out game), tok2 = Account(out other);
            // tok sets friend_set policy=1 before tok2 sends friend_add with tok's id, so the
            // friend request is made before either dialog opens.
            Stub.As(tok, "friend_set", "policy=1");
            string uid = Jsn.S(Stub.As(tok, "profile_get"), "id");
            Stub.As(tok2, "friend_add", "user_id=" + uid);
            Form f = Centre(tok, game);
            try
            {
                Form d = Profile(f);
                // By order, the first text box holds the phone number and the second the
                // signature.
                TextBox[] t = Ui.OfType<TextBox>(d);
                Ui.Type(t[0], "13800138000"); Ui.Type(t[1], "hello kz");
                Pick(d, "周末白天多", "周末白天多"); Pick(d, "KZ 跳跃", "KZ 跳跃");
                CheckBox[] cb = Ui.OfType<CheckBox>(d);
                // The first checkbox maps to birth_vis and the second to phone_vis, which the
                // server returns below as 0 and 1.
                Ui.Do(() => { cb[0].Checked = false; cb[1].Checked = true; });
                Save(d);
                var p = Stub.As(tok, "profile_get");
                // Six profile_get fields joined by | let one assertion check phone, sign, play
                // time, mode and both visibility flags in that order.
                Assert.AreEqual("13800138000|hello kz|周末白天多|KZ 跳跃|0|1", string.Join("|", new[] { "phone", "sign", "play_time", "fav_mode", "birth_vis", "phone_vis" }.Select(k => Jsn.S(p, k))));
                Ui.Post(() => d.Close()); Ui.WaitGone(d);
                // Opened again, it shows what was saved.
                d = Profile(f);
                // Each combo is found by the item just picked, and the two checkbox states print
                // as False and True.
                Assert.AreEqual("周末白天多|KZ 跳跃|13800138000|hello kz|False|True", Ui.Call(() => Combo(d, "周末白天多").Text + "|" + Combo(d, "KZ 跳跃").Text + "|" + Ui.OfType<TextBox>(d)[0].Text
                    + "|" + Ui.OfType<TextBox>(d)[1].Text + "|" + Ui.OfType<CheckBox>(d)[0].Checked + "|" + Ui.OfType<CheckBox>(d)[1].Checked));
                // What a friend sees of it; the phone goes hidden when its box is cleared.
                Func<string> card = () =>
                {
                    // The card is opened with tok2's token, so it shows what the friend sees;
                    // token goes back to tok before returning so the profile dialog can save
                    // again.
                    token = tok2;
                    Ui.Post(() => ShowUserCard(form, int.Parse(uid)));
                    Form u = Dlg("玩家资料 · " + game);
                    string s = Ui.Texts(u);
                    Ui.Post(() => u.Close()); Ui.WaitGone(u);
                    token = tok;
                    return s;
                };
                string seen = card();
                // The signature shows in Chinese quotes, and the phone line shows the number while
                // phone_vis is 1.
                foreach (string s in new[] { "“hello kz”", "手机号：13800138000", "常上线：周末白天多", "偏好玩法：KZ 跳跃" }) StringAssert.Contains(s, seen);
                // Clearing the second checkbox and saving sets phone_vis to 0, after which the
                // card shows the not-public text instead of the number.
                Ui.Do(() => Ui.OfType<CheckBox>(d)[1].Checked = false);
                Save(d);
                StringAssert.Contains("手机号：对方未公开", card());
            }
            finally { Done(); }
        }

        [Test]
        public void UploadedAvatarShowsInTheHeader()
        {
            string game, tok = Account(out game);
            string dir = T.Scratch("avatar"), img = Path.Combine(dir, "face.png"), big = Path.Combine(dir, "big.jpg");
            // The upload is a 300×200 image of one solid colour, so any pixel of a scaled copy
            // should carry that colour.
            using (Bitmap b = new Bitmap(300, 200)) { using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(200, 40, 60)); b.Save(img, ImageFormat.Png); }
            // big.jpg is 2 × 1024 × 1024 + 1 = 2,097,153 bytes, one byte over 2 MB, so it must be
            // refused for its size.
            File.WriteAllBytes(big, new byte[2 * 1024 * 1024 + 1]);
            Form f = Centre(tok, game);
            try
            {
                Form d = Profile(f);
                // The button's own OpenFileDialog (Mono draws it as a form): the file typed in, Open pressed.
                Action<string> choose = file =>
                {
                    // Each choice presses the upload button again and gets its own file dialog.
                    Ui.Press(d, "上传我自己的头像");
                    Form fd = Ui.WaitForm("选一张头像图片");
                    ComboBox name = Ui.Call(() => Ui.All(fd).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown));
                    // Mono fills the name box while the dialog settles, so the file is typed and Open pressed until it is taken.
                    Assert.IsTrue(T.WaitFor(() => { Ui.Do(() => name.Text = file); Ui.Answer("Open"); return T.WaitFor(() => !Ui.Forms().Contains(fd), 3000); }, 30000), "the file dialog did not take " + file);
                };
                choose(big);
                // The oversize file is refused with a message on the profile dialog before the
                // valid image is chosen.
                Ui.Shows(d, "超过 2MB 上限");
                choose(img);
                Ui.Shows(d, "已选好新头像");
                Save(d);
                AvatarChip ch = null;
                // The wait passes only when the chip's Av equals the avatar path that me reports
                // and that path starts with /avatar/.
                Assert.IsTrue(T.WaitFor(() => (ch = Ui.OfType<AvatarChip>(f)[0]).Av == Jsn.S(Stub.As(tok, "me"), "avatar") && ch.Av.StartsWith("/avatar/"), 10000), "the header shows the uploaded avatar");
                // The centre pixel of the chip's image is read; its width must be 256, not the
                // uploaded 300.
                Color c0 = Ui.Call(() => ((Bitmap)ch.Img).GetPixel(128, 128));
                Assert.AreEqual(256, Ui.Call(() => ch.Img.Width));
                // A summed channel difference under 30 allows small colour shifts from scaling or
                // re-encoding.
                Assert.IsTrue(Math.Abs(c0.R - 200) + Math.Abs(c0.G - 40) + Math.Abs(c0.B - 60) < 30, "served back as uploaded: " + c0);
            }
            finally { Done(); }
        }

        [Test]
        public void BirthdayIsSetOnceAndAChangeCardUnlocksItOnce()
        {
            string game, tok = Account(out game);
            // 5000 coins pay for the birthday change card bought later in the test.
            Stub.Set(tok, "coins=5000");
            Form f = Centre(tok, game);
            try
            {
                Form d = Profile(f);
                // The year picker is found by 1999 and the month and day pickers by their
                // placeholders; 2001-03-07 is picked and saved.
                Pick(d, "1999", "2001"); Pick(d, "月", "03"); Pick(d, "日", "07");
                Save(d);
                Ui.Post(() => d.Close()); Ui.WaitGone(d);
                d = Profile(f);
                Ui.Shows(d, "出生日期（已登记 2001-03-07，已锁死");
                // After the first save all three pickers are disabled.
                Assert.IsFalse(Ui.Call(() => Combo(d, "1999").Enabled || Combo(d, "月").Enabled || Combo(d, "日").Enabled), "the pickers are locked");
                Save(d);   // a locked birthday is sent again and accepted
                // The change button's caption carries the number of cards, ×0 here, and pressing
                // it without a card only shows a message.
                Ui.Press(d, "改生日（修改卡 ×0）");
                Ui.Shows(d, "你没有出生日期修改卡");
                Ui.Post(() => d.Close()); Ui.WaitGone(d);
                // The card is bought through the server directly, and the reopened dialog then
                // reads ×1.
                Stub.As(tok, "buy", "code=birth_card&dur=d7");
                d = Profile(f);
                Ui.Press(d, "改生日（修改卡 ×1）");
                Confirm("用出生日期修改卡", "确定使用");
                // Using the card closes the profile dialog and it opens again by itself, so
                // Profile0 only waits for it.
                Ui.WaitGone(d);
                // The profile opens again with the birthday cleared and the pickers free.
                d = Profile0();
                // The year picker is back at its empty choice and enabled again.
                Assert.AreEqual("不填|True", Ui.Call(() => Combo(d, "1999").Text + "|" + Combo(d, "1999").Enabled));
                Pick(d, "1999", "1999"); Pick(d, "月", "12"); Pick(d, "日", "31");
                Save(d);
                Ui.Post(() => d.Close()); Ui.WaitGone(d);
                d = Profile(f);
                Ui.Shows(d, "出生日期（已登记 1999-12-31，已锁死");
                // The caption reads ×0 again, so the count went back to zero after the single use.
                Ui.Btn(d, "改生日（修改卡 ×0）");
                // The server keeps the second date and birth_cards 0, so one card unlocks one
                // change.
                Assert.AreEqual("1999-12-31|0", Jsn.S(Stub.As(tok, "profile_get"), "birth") + "|" + Jsn.S(Stub.As(tok, "profile_get"), "birth_cards"));
            }
            finally { Done(); }
        }

        static Form Profile0() { return Dlg("我的资料 · 头像 / 生日 / 手机号"); }

        [Test]
        public void PresenceStatusIsSetAndShown()
        {
            string game, tok = Account(out game);
            Form f = Centre(tok, game);
            try
            {
                Form d = Profile(f);
                // A new account shows as online to friends.
                Ui.Shows(d, "好友看到：在线");
                // Each step picks a status in the combo that lists the busy item and checks the
                // shown line and the manual value stored: busy, off for invisible, then online.
                foreach (var s in new[] { new { pick = "忙碌", v = "busy", shown = "好友看到：忙碌" }, new { pick = "隐身", v = "off", shown = "好友看到：离线（隐身）" }, new { pick = "在线", v = "online", shown = "好友看到：在线" } })
                {
                    Pick(d, "忙碌", s.pick);
                    Ui.Shows(d, s.shown);
                    Assert.AreEqual(s.v, Jsn.S(Stub.As(tok, "profile_get"), "manual"));
                }
                // In a game the server reports 游戏中 with the map, cut to 10 characters.
                Stub.As(tok, "ping", "status=game&map=kz_longjumps2");
                // After the ping the busy item is picked again, and the line shown is the in-game
                // one, not busy.
                Pick(d, "忙碌", "忙碌");
                // kz_longjumps2 has 13 characters and shows as its first 10, kz_longjum, on the
                // line after 游戏中.
                Ui.Shows(d, "游戏中\r\nkz_longjum");
            }
            finally { Done(); }
        }

        [Test]
        public void RegionIsRegisteredOnceThenLocked()
        {
            string game, tok = Account(out game);
            Form f = Centre(tok, game);
            try
            {
                Chip(f, "地区");
                // With no region yet the title says registration; the pickers are used only after
                // the region-data message shows.
                Form d = Dlg("我的地区 · 登记地区");
                Ui.Shows(d, "地区数据已载入");
                // Only the province is picked; city, district and street follow it, so the stored
                // region is the first entry of each lower level.
                Pick(d, "北京市", "广东省");
                Ui.Press(d, "登记地区");
                // Registration from this dialog needs a second confirmation before the server
                // stores it.
                Confirm("登记地区", "确定登记");
                Ui.WaitGone(d);
                Assert.AreEqual("广东省 广州市 天河区 石牌街道", Jsn.S(Stub.As(tok, "me"), "region"));
                // The chip shortens the region to province and city without their suffixes, so 广东省
                // 广州市 shows as 广东·广州.
                Assert.IsTrue(T.WaitFor(() => ChipVal(f, "地区") == "广东·广州", 10000), ChipVal(f, "地区"));
                Chip(f, "地区");
                // Once a region is stored, the same chip opens a dialog with another title and
                // every combo disabled.
                d = Dlg("我的地区 · 已登记");
                Ui.Shows(d, "当前地区：广东省 广州市 天河区 石牌街道");
                Assert.IsFalse(Ui.Call(() => Ui.All(d).OfType<ComboBox>().Any(c => c.Enabled)), "the pickers are locked");
                // Without a region card the change is refused.
                Ui.Press(d, "用地区更改卡改（剩 0 张）");
                // With 0 cards the region dialog closes, the message shows on the centre and the
                // stored region stays as it was.
                Ui.WaitGone(d);
                Ui.Shows(f, "你还没有「地区更改卡」");
                Assert.AreEqual("广东省 广州市 天河区 石牌街道", Jsn.S(Stub.As(tok, "me"), "region"));
            }
            finally { Done(); }
        }

        [Test]
        public void RegionCardChangesTheRegionFromTheRegionChipAndTheWarehouse()
        {
            string game, tok = Account(out game);
            // 10000 coins pay for two permanent region cards; the starting region is URL-escaped
            // since it holds Chinese and spaces.
            Stub.Set(tok, "coins=10000");
            Stub.As(tok, "profile_set", "region=" + Uri.EscapeDataString("广东省 广州市 天河区 五山街道"));
            Stub.As(tok, "buy", "code=region_card&dur=perm"); Stub.As(tok, "buy", "code=region_card&dur=perm");
            Form f = Centre(tok, game);
            try
            {
                // change drives the change dialog from either entry: it picks the province,
                // confirms twice and waits for the header chip to show shortName.
                Action<string, string> change = (province, shortName) =>
                {
                    Form c = Dlg("地区更改卡 · 重新登记地区");
                    Ui.Shows(c, "地区数据已载入");
                    Pick(c, "北京市", province);
                    Ui.Press(c, "确定改地区");
                    Confirm("确认改地区", "确定修改");
                    Ui.WaitGone(c);
                    Assert.IsTrue(T.WaitFor(() => ChipVal(f, "地区") == shortName, 10000), "the header shows " + shortName + ", not " + ChipVal(f, "地区"));
                };
                Chip(f, "地区");
                // The caption counts the two cards bought.
                Ui.Press(Dlg("我的地区 · 已登记"), "用地区更改卡改（剩 2 张）");
                change("浙江省", "浙江·杭州");
                // One change lowers region_cards from 2 to 1.
                Assert.AreEqual("浙江省 杭州市 西湖区 北山街道|1", Jsn.S(Stub.As(tok, "me"), "region") + "|" + Jsn.S(Stub.As(tok, "profile_get"), "region_cards"));
                // The warehouse's button, and the warehouse no longer lists the used card.
                Ui.Press(f, "我的仓库");
                // The warehouse lists the remaining card as an InvCard before its own change
                // button is pressed.
                Assert.IsTrue(T.WaitFor(() => Ui.OfType<InvCard>(f).Any(c => c.NM == "地区卡"), 10000));
                Ui.Press(f, "地区卡改地区");
                change("四川省", "四川·成都");
                // After the second change no InvCard remains, and region_cards is 0.
                Assert.IsTrue(T.WaitFor(() => Ui.OfType<InvCard>(f).Length == 0, 10000), "the card is used up");
                Assert.AreEqual("四川省 成都市 武侯区 浆洗街街道|0", Jsn.S(Stub.As(tok, "me"), "region") + "|" + Jsn.S(Stub.As(tok, "profile_get"), "region_cards"));
            }
            finally { Done(); }
        }

        [Test]
        public void ProfileRegistersTheRegionPickedAndItsCardReopensThePickers()
        {
            string game, tok = Account(out game);
            Stub.Set(tok, "coins=5000");
            Form f = Centre(tok, game);
            try
            {
                Func<string, string, Form> register = (province, full) =>
                {
                    Form d = Profile0();
                    // A profile without a region asks for it down to the town level.
                    Ui.Shows(d, "请选到乡镇");
                    Pick(d, "北京市", province);   // the lower levels follow the province
                    Ui.Press(d, "登记地区");
                    // From the profile the registration needs no confirm box, and the success line
                    // names the full region.
                    Ui.Shows(d, "登记成功：" + full + "（之后不能改）");
                    Assert.AreEqual(full, Jsn.S(Stub.As(tok, "me"), "region"));
                    Ui.Post(() => d.Close()); Ui.WaitGone(d);
                    // Each registration ends with the profile reopened, and that dialog is
                    // returned.
                    return Profile(f);
                };
                // The avatar chip is clicked here because register starts with Profile0, which
                // only waits for the dialog.
                Chip(f, null);
                Form p = register("四川省", "四川省 成都市 武侯区 浆洗街街道");
                Ui.Shows(p, "已登记：四川省 成都市 武侯区 浆洗街街道");
                // No combo lists the province once a region is stored, so the pickers are gone,
                // not only disabled.
                Assert.AreEqual(0, Ui.Call(() => Ui.All(p).OfType<ComboBox>().Count(c => c.Items.Contains("四川省"))), "no region pickers once registered");
                Ui.Post(() => p.Close()); Ui.WaitGone(p);
                Stub.As(tok, "buy", "code=region_card&dur=perm");
                p = Profile(f);
                // With one card the caption reads ×1; using it closes the profile, which reopens
                // with the pickers, so register runs again.
                Ui.Press(p, "改地区（更改卡 ×1）");
                Confirm("用地区更改卡", "确定使用");
                Ui.WaitGone(p);
                p = register("浙江省", "浙江省 杭州市 西湖区 北山街道");
                // After the second registration the card is used up, and the profile points to the
                // item shop for another.
                Ui.Shows(p, "想换地区？到道具商城买「地区更改卡」");
            }
            finally { Done(); }
        }

        // The coin history's rows: "tag delta" each, newest first.
        static string Rows(Form c)
        {
            // A history row is a Panel of exactly four children, all labels; the first gives the
            // kind and the fourth the signed amount, as in 购买道具 -150.
            return Ui.Call(() => string.Join(" | ", Ui.All(c).OfType<Panel>().Where(p => p.Controls.Count == 4 && p.Controls.OfType<Label>().Count() == 4).Select(p => p.Controls[0].Text + " " + p.Controls[3].Text)));
        }

        /// <summary>
        /// When the wait fails, the message shows the rows found and the rows wanted.
        /// </summary>
        static void RowsAre(Form c, string rows) { Assert.IsTrue(T.WaitFor(() => Rows(c) == rows, 10000), "rows: " + Rows(c) + "\nwanted: " + rows); }

        static string NewCode(string owner, int coins)
        {
            // The owner's token generates one code with the given coins, and the first code listed
            // is taken.
            Stub.As(owner, "admin_codegen", "count=1&coins=" + coins);
            return Jsn.A(Stub.As(owner, "admin_codes")["codes"]).Select(o => Jsn.D(o)).Select(o => Jsn.S(o, "code")).First();
        }

        [Test]
        public void CoinHistoryListsPurchasesBonusAndRedemptionsByKindAndDate()
        {
            string game, tok = Account(out game);
            // The seven-day vip_armor shows below as -150, and the code is redeemed for 321 before
            // the window opens.
            Stub.As(tok, "buy", "code=vip_armor&dur=d7");
            Stub.As(tok, "redeem", "code=" + NewCode(Stub.Owner(), 321));
            Form f = Centre(tok, game);
            try
            {
                Chip(f, "游戏币");
                Form c = Dlg("游戏币明细 · " + game);
                // Newest first: the redemption, the purchase, then the 500 given at registration.
                RowsAre(c, "卡密充值 +321 | 购买道具 -150 | 注册赠送 +500");
                // Balance 500 - 150 + 321 = 671; earned 500 + 321 = 821; spent 150; three records.
                foreach (string s in new[] { "671", "累计获得 +821", "累计消费 -150", "共 3 笔记录" }) Ui.Shows(c, s);
                // One row is kept so the test can check, after a filter, that it was disposed.
                Panel row = Ui.Call(() => Ui.All(c).OfType<Panel>().First(p => p.Controls.Count == 4 && p.Controls.OfType<Label>().Count() == 4));
                Ui.Press(c, "只看消费");
                RowsAre(c, "购买道具 -150");
                Assert.IsTrue(Ui.Call(() => row.IsDisposed), "a reload disposes the rows it removes");
                Ui.Press(c, "只看获得");
                RowsAre(c, "卡密充值 +321 | 注册赠送 +500");
                Ui.Press(c, "全部");
                DateTime now = DateTime.Now;
                // Last year holds no records, so the list is empty and the empty-list text shows.
                Pick(c, "全部年", (now.Year - 1).ToString());
                Ui.Press(c, "按日期筛选");
                RowsAre(c, "");
                Ui.Shows(c, "这里还没有记录");
                // Month and day are written with two digits, the form the combos list.
                Pick(c, "全部年", now.Year.ToString()); Pick(c, "全部月", now.ToString("MM")); Pick(c, "全部日", now.ToString("dd"));
                Ui.Press(c, "按日期筛选");
                RowsAre(c, "卡密充值 +321 | 购买道具 -150 | 注册赠送 +500");
                // Picks a day other than today: on the 1st it is the 2nd, on the 15th the 14th,
                // and AddDays keeps it a real date.
                Pick(c, "全部日", now.AddDays(now.Day == 1 ? 1 : -1).ToString("dd"));
                // The kind and date filters combine, so earned-only on another day lists nothing.
                Ui.Press(c, "只看获得");
                RowsAre(c, "");
                Ui.Press(c, "全部时间");
                // Clearing the date keeps the earned-only filter, which leaves the two credits.
                RowsAre(c, "卡密充值 +321 | 注册赠送 +500");
            }
            finally { Done(); }
        }

        [Test]
        public void RedeemingACodeAddsItsCoinsOnceAndUnknownCodesAreRefused()
        {
            string game, tok = Account(out game);
            // The 777-coin code is made before the window opens and redeemed through it.
            string code = NewCode(Stub.Owner(), 777);
            Form f = Centre(tok, game);
            try
            {
                Chip(f, "游戏币");
                Form c = Dlg("游戏币明细 · " + game);
                Pill b = Ui.Btn(c, "卡密兑换");
                // b.Bounds is in the window's client coordinates, so the check fails if the button
                // lies beyond the client area.
                Assert.IsTrue(Ui.Call(() => c.ClientRectangle.Contains(b.Bounds)), "the redeem button lies inside the window");
                Func<string, string, bool> redeem = (typed, toast) =>
                {
                    // Each call opens its own input dialog, types, confirms and waits for it to
                    // close, then returns whether the toast on the coin window has the success
                    // colour.
                    Ui.Press(c, "卡密兑换");
                    Form p = Dlg("卡密兑换");
                    Ui.Type(Ui.OfType<TextBox>(p)[0], typed);
                    Ui.Press(p, "确定");
                    Ui.WaitGone(p);
                    return Green(c, toast);
                };
                // The code is typed with a space on each side and still redeems.
                Assert.IsTrue(redeem(" " + code + " ", "兑换成功，到账 777 游戏币"), "a success shows green");
                RowsAre(c, "卡密充值 +777 | 注册赠送 +500");
                // 500 + 777 = 1277.
                Ui.Shows(c, "1277");
                // The same code used again is refused, and a refusal adds no row.
                Assert.IsFalse(redeem(code, "这张卡密已经用过了"), "a refusal shows red");
                Assert.IsFalse(redeem("ABCD-EFGH-JKLM", "卡密不存在"));
                // The server balance stays 1277 after both refusals.
                Assert.AreEqual(1277, Jsn.L(Stub.As(tok, "me"), "coins"));
                RowsAre(c, "卡密充值 +777 | 注册赠送 +500");
                // Closed, the header shows the new balance, and the shop counts with it.
                Ui.Post(() => c.Close()); Ui.WaitGone(c);
                // The chip groups thousands, so 1277 shows as 1,277.
                Assert.IsTrue(T.WaitFor(() => ChipVal(f, "游戏币") == "1,277", 10000), ChipVal(f, "游戏币"));
                Assert.AreEqual(1277L, Jsn.L(me, "coins"));
            }
            finally { Done(); }
        }
    }
}
