/*
 * Handles clicks on the shop and bag pages of the player centre: buying the selected item for a
 * duration or as a trial, picking duration chips and item cards, discarding or renaming from the
 * bag, switching bag views and following page links. Card click handlers write the chosen index
 * into one-element arrays (sel and selw), and the buy and discard handlers later read those same
 * slots. A card must therefore be clicked before acting on it. Each small handler class is built
 * with references to its scopes plus an index or page number, which it uses when its event fires.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Media;

partial class Launcher
{
    private sealed partial class CenterScope
    {
        internal sealed partial class ShopScope
        {
            // 购买选中的道具（durCode 为时长代码，"trial" 为免费体验）
            public void Buy(string durCode)
            {
                // Stops before any request when the list is empty or nothing valid is selected,
                // such as an index of -1 or one left over from a longer list.
                if (center.items.Count == 0 || sel[0] < 0 || sel[0] >= center.items.Count)
                {
                    Toast(center.f, "请先点一个道具卡片选中", false, buy);
                    return;
                }
                var item = center.items[sel[0]];
                string code = Jsn.S(item, "code");
                string name = Jsn.S(item, "name");
                string durName = center.DurCn(durCode);
                int price = Jsn.I(item, "price");
                string kind = Jsn.S(item, "kind");
                // Rename and region items charge their list price unchanged. Every other kind
                // passes the duration code and price to BuyCost.
                bool fixedPrice = kind == "rename" || kind == "region";
                int cost = fixedPrice ? price : center.BuyCost(durCode, price);
                long coins = Jsn.L(me, "coins");
                // The after-purchase balance line is added only when cost is above zero. For a
                // trial, the price line always reads as free, whatever cost works out to.
                string summary = "道具：" + name
                    + "\n时长：" + durName
                    + "\n" + (durCode == "trial" ? "价格：免费（每件道具限一次）" : "价格：" + cost + " 币")
                    + "\n余额：" + coins + " 币"
                    + (cost > 0 ? "\n扣后： " + (coins - cost) + " 币" : "");
                // Balance is checked before the confirmation dialog. For example, with coins 50
                // and cost 80, a toast is shown and no request is sent.
                if (coins < cost)
                {
                    Toast(center.f, "游戏币不足，需要 " + cost + " 币", false, buy);
                    return;
                }
                // Cancelling the dialog returns without calling the server.
                if (!AskConfirm("确认购买", summary, durCode == "trial" ? "确认体验" : "确认购买")) return;

                // Both values are escaped so characters such as & or = cannot split the query
                // string.
                string resp = Api("buy", "code=" + Uri.EscapeDataString(code) + "&dur=" + Uri.EscapeDataString(durCode));
                Dictionary<string, object> result = Obj(resp);
                // A null parse result counts as failure. Success requires the ok field to be
                // exactly the string "true".
                bool ok = result != null && Jsn.S(result, "ok") == "true";
                string text = Jsn.S(result, "msg");
                // A fallback text is used when the server sends no message, so the toast and label
                // are never blank.
                if (text.Length == 0) text = ok ? "操作成功" : "操作失败";
                Toast(center.f, text, ok, buy);
                center.msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                center.msg.Text = text;
                // The header refresh and go(0) happen only after a successful purchase.
                if (ok)
                {
                    center.refreshHead();
                    center.go(0);
                }
            }

            public void OnBuyClick(object sender, EventArgs e)
            {
                int index = cb.SelectedIndex;
                // Falls back to "d7" when the combo has no selection (-1) or its index is past the
                // end of durs.
                string dur = index >= 0 && index < durs.Count ? durs[index] : "d7";
                doBuy(dur);
            }

            public void OnTrialClick(object sender, EventArgs e)
            {
                doBuy("trial");
            }
        }

        internal sealed class DurationChip
        {
            public ShopScope shop;
            public CenterScope center;
            public int index;

            public void OnClick(object sender, EventArgs e)
            {
                // Ignores chips whose index is beyond the combo's items, because setting
                // SelectedIndex out of range throws ArgumentOutOfRangeException.
                if (index >= shop.cb.Items.Count) return;
                shop.cb.SelectedIndex = index;
                shop.restyleDur();
            }
        }

        internal sealed class ItemPick
        {
            public ShopScope shop;
            public CenterScope center;
            public int idx;

            public void OnClick(object sender, EventArgs e)
            {
                // Stores the index in the shared slot, marks only the matching card as selected
                // and repaints every card.
                shop.sel[0] = idx;
                foreach (ItemCard card in shop.cards)
                {
                    card.Sel = card.IDX == idx;
                    card.Invalidate();
                }
                shop.showDesc();
            }
        }

        internal sealed class BagScope
        {
            public CenterScope center;
            /// <summary>
            /// One-element array that serves as the bag's shared selection slot: OnSelect writes it
            /// and OnDiscardClick reads it.
            /// </summary>
            public int[] selw;
            public List<InvCard> wcards;
            public Pill dele;
            public Pill ren;

            // 销毁选中的道具（需输入登录密码）
            public void OnDiscardClick(object sender, EventArgs e)
            {
                // The selection is checked against the current count of mine, so a stale index
                // cannot reach the request.
                if (selw[0] < 0 || selw[0] >= center.mine.Count)
                {
                    center.msg.ForeColor = Color.FromArgb(255, 199, 110);
                    center.msg.Text = "请先点一张道具卡片选中";
                    return;
                }
                Dictionary<string, object> item = center.mine[selw[0]];
                // The third argument is true for this password prompt. A null or empty answer is
                // treated as a cancel.
                string pass = AskText("销毁道具", "销毁不可恢复，请输入账号登录密码：", true);
                if (string.IsNullOrEmpty(pass))
                {
                    center.msg.Text = "已取消";
                    return;
                }
                // Sends the item's own code and dur with a count of exactly 1, together with the
                // escaped password.
                string resp = Api("discard", "code=" + Uri.EscapeDataString(Jsn.S(item, "code")) + "&dur=" + Uri.EscapeDataString(Jsn.S(item, "dur")) + "&cnt=1&pass=" + Uri.EscapeDataString(pass));
                Dictionary<string, object> result = Obj(resp);
                bool ok = Jsn.S(result, "ok") == "true";
                center.msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                string text = Jsn.S(result, "msg");
                if (text.Length == 0) text = ok ? "操作成功" : "操作失败";
                Toast(center.f, text, ok, dele);
                center.msg.Text = text;
                if (ok) center.go(1);
            }

            // 使用改名卡修改游戏昵称
            public void OnRenameClick(object sender, EventArgs e)
            {
                string nick = AskText("改名卡改名", "新游戏昵称（2-16 位英文/数字/下划线），会消耗 1 张改名卡：", false);
                if (string.IsNullOrEmpty(nick))
                {
                    center.msg.Text = "已取消";
                    return;
                }
                string resp = Api("rename", "game_nick=" + Uri.EscapeDataString(nick));
                Dictionary<string, object> result = Obj(resp);
                bool ok = Jsn.S(result, "ok") == "true";
                center.msg.ForeColor = ok ? Color.FromArgb(124, 247, 198) : Color.FromArgb(255, 120, 120);
                string text = Jsn.S(result, "msg");
                // Same fallback pattern as discard, but with rename-specific texts.
                if (text.Length == 0) text = ok ? "改名成功" : "改名失败";
                Toast(center.f, text, ok, ren);
                center.msg.Text = text;
                if (ok)
                {
                    center.refreshHead();
                    // The window title uses the nickname typed locally, not a value returned by
                    // the server.
                    center.f.Text = "玩家中心  ·  " + nick;
                    center.go(1);
                }
            }
        }

        internal sealed class BagViewSwitch
        {
            public BagScope bag;
            public CenterScope center;
            public int vv;

            public void OnClick(object sender, EventArgs e)
            {
                // Stores the view number in the shared g_bagView field, then calls go(1).
                g_bagView = vv;
                center.go(1);
            }
        }

        internal sealed class BagCardHandlers
        {
            public BagScope bag;
            public CenterScope center;
            public int index;
            public InvCard c;

            public void OnSelect(object sender, EventArgs e)
            {
                // Same selection pattern as ItemPick, except that no description is refreshed.
                bag.selw[0] = index;
                foreach (InvCard other in bag.wcards)
                {
                    other.Sel = other.IDX == index;
                    other.Invalidate();
                }
            }

            public void OnToggle(object sender, EventArgs e)
            {
                // Passes this card's index and the card itself to ToggleItem.
                ToggleItem(index, c);
            }
        }
    }

    /// <summary>
    /// Each link holds a fixed page number and passes it to go when clicked.
    /// </summary>
    private sealed class PageLink
    {
        public CenterScope center;
        public int page;

        public void OnClick(object sender, EventArgs e)
        {
            center.go(page);
        }
    }
}
