/*
 * Drives a TestWorld through input scripts and checks the inventory windows of the two local
 * players by reading the text dump that Show returns. Canvas cuts one canvas's indented block out
 * of that dump, so each assertion looks only at the named window. Every test first joins Player 2
 * as a guest through Scripts.JoinGuest, then sends pad, key and mouse commands, each followed by a
 * wait, before reading the screen again.
 */
using System.Linq;
using UnityEngine;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class InventoryTests
    {
        /// <summary>
        /// Finds the first line that starts with "canvas 'name'" and returns the lines after it
        /// that are indented by two spaces, joined by newlines. If no such line exists it returns
        /// an empty string, so Contains checks fail and DoesNotContain checks pass. The match
        /// includes the closing quote, so "InventoryGui" does not pick up the "InventoryGui_P2"
        /// block.
        /// </summary>
        private static string Canvas(string screen, string name)
        {
            var lines = screen.Split('\n');
            int at = System.Array.FindIndex(lines, l => l.StartsWith("canvas '" + name + "'"));
            // Skip(at + 1) drops the header line, and TakeWhile stops at the first line without
            // the two-space indent, which ends the block.
            return at < 0 ? "" : string.Join("\n", lines.Skip(at + 1).TakeWhile(l => l.StartsWith("  ")));
        }

        [Fact]
        public void Each_player_opens_and_closes_a_window_of_his_own_in_his_half()
        {
            using (var w = new TestWorld())
            {
                // The name text at x 1240 lies in the right half of the 1920-wide screen that
                // TestWorld sets.
                w.Run(Scripts.JoinGuest + "\npad1:Y\nwait 5");
                var screen = w.Show();
                Assert.Contains("text \"Player 2\" (x:1240", Canvas(screen, "InventoryGui_P2"));
                Assert.DoesNotContain("Ragnar", Canvas(screen, "InventoryGui"));
                // Removing 7 wood from Player 2 makes the two counts differ, 20 for Player 1 and
                // 13 for Player 2, so each window is shown to read its own player's inventory.
                w.P(2).GetInventory().RemoveItem("$item_wood", 7);
                w.Run("Tab\nwait 5");
                screen = w.Show();
                Assert.Contains("text \"Ragnar\" (x:280", Canvas(screen, "InventoryGui"));
                Assert.Contains("text \"20\"", Canvas(screen, "InventoryGui"));
                Assert.Contains("text \"13\"", Canvas(screen, "InventoryGui_P2"));
                w.Run("pad1:Y\nwait 5");
                screen = w.Show();
                // After the second pad1:Y Player 2's block holds no text line, so the first match
                // defaults to an empty string, while Player 1's window stays open.
                Assert.Equal("", Canvas(screen, "InventoryGui_P2").Trim().Split('\n').Where(l => l.Contains("text")).FirstOrDefault() ?? "");
                Assert.Contains("Ragnar", Canvas(screen, "InventoryGui"));
            }
        }

        [Fact]
        public void Shared_widget_goes_to_its_opener_and_the_other_player_gets_a_backpack()
        {
            using (var w = new TestWorld())
            {
                // With SeparateInventories off, both players share one InventoryGui. Player 2
                // opened it first, so it shows his name, and Player 1's Tab then gets an IMGUI
                // backpack window instead.
                SplitScreenPlugin.SeparateInventories.Value = false;
                w.Run(Scripts.JoinGuest + "\npad1:Y\nwait 5");
                Assert.Contains("text \"Player 2\" (x:1240", Canvas(w.Show(), "InventoryGui"));
                w.Run("Tab\nwait 5");
                var screen = w.Show();
                Assert.Contains("imgui window (x:204, y:337, width:552, height:406) \"PLAYER 1 - BACKPACK\"", screen);
                w.Run("mouse:254,683\nwait 1\nmouse:right\nwait 3");         // right-click on the first cell: use / equip
                Assert.True(w.P(1).GetInventory().GetItemAt(0, 0).m_equipped);
                // The point 414,364 lies just inside the top edge of the backpack rectangle, which
                // spans x 204 to 756 and y 337 to 743, and a left click there closes the window.
                w.Run("mouse:414,364\nwait 1\nmouse:left\nwait 3");
                Assert.DoesNotContain("PLAYER 1 - BACKPACK", w.Show());

                // Player 2 closes the widget, Player 1 opens it with Tab, and pad1:Y then gives
                // Player 2 the backpack, so the widget goes to whoever opened it first.
                w.Run("pad1:Y\nwait 5\nTab\nwait 5\npad1:Y\nwait 5");
                Assert.Contains("\"PLAYER 2 - BACKPACK\"", w.Show());
                int before = w.P(2).GetInventory().GetAllItems().Count;
                // pad1:X drops one item from Player 2's backpack, and an ItemDrop named $item_club
                // appears in the scene.
                w.Run("pad1:X\nwait 3");
                Assert.Equal(before - 1, w.P(2).GetInventory().GetAllItems().Count);
                Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "$item_club");
                w.Run("pad1:B\nwait 3");
                Assert.DoesNotContain("PLAYER 2 - BACKPACK", w.Show());
            }
        }

        [Fact]
        public void Mouse_drags_panels_the_dragged_item_follows_the_pads_slot_and_slots_glow_under_the_mouse()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + "\nTab\nwait 5");
                // Gui1 is Player 1's GUI, and its m_player panel is dragged with the middle button
                // held, using the + and - prefixes to press and release it.
                var gui1 = InvClone.Gui1;
                var panel = gui1.m_player;
                var before = panel.position;
                int x = (int)before.x, y = (int)before.y;
                // The pointer moves by +100 in x and -40 in y in two steps, and only the x offset
                // is asserted, to zero decimal places.
                w.Run($"mouse:{x},{y}\nwait 1\n+mouse:middle\nwait 1\nmouse:{x + 50},{y - 20}\nwait 1\nmouse:{x + 100},{y - 40}\nwait 1\n-mouse:middle\nwait 1");
                Assert.Equal(before.x + 100f, panel.position.x, 0);

                var slot = gui1.m_playerGrid.m_gridRoot.GetChild(0);
                // The pointer goes to the centre of the slot's screen rectangle so that its
                // SlotHover Glow turns on.
                var c = ((RectTransform)slot).ScreenRect().center;
                w.Run("mouse:" + (int)c.x + "," + (int)c.y + "\nwait 2");
                Assert.True(slot.GetComponent<SlotHover>().Glow.activeSelf);
                w.Run("mouse:left\nwait 2\nmouse:400,300\nwait 2");            // a click picks the slot's item up; it follows the pointer
                Assert.Equal(new Vector3(400f, 300f, 0f), gui1.m_dragGo.transform.position);

                // Player 2 opens his window, A picks up the selected slot's item and Right moves
                // the selection. His drag object then sits on grid child 1 within one decimal,
                // following the pad's slot rather than the mouse.
                w.Run("pad1:Y\nwait 5\npad1:A\nwait 3\npad1:Right\nwait 3");
                var gui2 = InvClone.Gui2;
                Assert.NotNull(gui2.m_dragGo);
                var target = gui2.m_playerGrid.m_gridRoot.GetChild(1).position;
                Assert.Equal(target.x, gui2.m_dragGo.transform.position.x, 1);
                Assert.Equal(target.y, gui2.m_dragGo.transform.position.y, 1);
            }
        }
    }
}
