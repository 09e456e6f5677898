/*
 * Drives a scripted local co-op session in a TestWorld and checks the two build menus: Player 2's
 * own pad-driven menu and the game's menu opened by Player 1. Each test runs a script of key,
 * mouse and pad steps with wait steps between them, then reads the log, the screen dump from Show
 * and the players. The first test takes Player 2's menu from opening through category switching,
 * greying of unaffordable pieces and picking, to closing. The second checks that opening Player
 * 2's menu leaves the game's menu and its owner as they were.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class BuildTests
    {
        /// <summary>
        /// Player 2's pad presses d-pad right, then up, with three wait steps after each; both
        /// tests run this before Player 2 opens his build menu with X.
        /// </summary>
        private const string P2HammerOut = "\npad1:Right\nwait 3\npad1:Up\nwait 3";

        [Fact]
        public void Player_2s_build_menu_switches_categories_moves_picks_greys_and_closes()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + P2HammerOut + "\npad1:X\nwait 5");
                Assert.True(P2Build.Active);
                Assert.Contains("Player 2 has their own build menu for '_HammerPieceTable'.", w.Log);
                // Player 2's piece table must be a different object from the one on Player 1's
                // building item.
                Assert.NotSame(w.P(1).GetInventory().GetAllItems().First(i => i.m_shared.m_buildPieces != null).m_shared.m_buildPieces, w.P(2).m_buildPieces);
                var screen = w.Show();
                Assert.Contains("text \"Misc [1]\"", screen);
                Assert.Contains("text \"Campfire\"", screen);
                Assert.Contains("Stone 5", screen);                 // the campfire's costs

                // Three right-bumper presses step three categories on; the icons are then limited
                // to the canvas holding SplitScreen_P2BuildMenu so the game's own menu is not
                // counted.
                w.Run("pad1:RB\nwait 3\npad1:RB\nwait 3\npad1:RB\nwait 3");
                var icons = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Where(i => i.name == "Icon"
                    && i.GetComponentInParent<Canvas>().GetComponentsInChildren<Transform>().Any(t => t.name == "SplitScreen_P2BuildMenu")).ToList();
                Assert.Contains(icons, i => i.color.a < 0.5f);     // the chest needs flint Player 2 does not have
                Assert.Contains(icons, i => i.color.a == 1f);      // the bed he can build

                // One left bumper steps back a category, where moving right and pressing A selects
                // the wood floor.
                w.Run("pad1:LB\nwait 3\npad1:Right\nwait 3\npad1:A\nwait 3");
                Assert.Contains("Player 2 picked Wood floor.", w.Log);
                Assert.Equal("$piece_woodfloor", w.P(2).GetSelectedPiece().m_name);
                w.Run("pad1:X\nwait 5\npad1:B\nwait 3");
                Assert.False(P2Build.Active);
            }
        }

        [Fact]
        public void The_games_build_menu_belongs_to_its_opener_and_player_2_gets_his_own()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + P2HammerOut + "\nAlpha2\nwait 3\nmouse:right\nwait 3");
                Assert.Contains("Build menu opened by Player 1.", w.Log);
                Assert.True(MenuNav.SessionOpen);
                Assert.Equal(0, MenuNav.Owner);
                w.Run("pad1:X\nwait 5");
                Assert.True(P2Build.Active);
                Assert.Equal(0, MenuNav.Owner);
                Assert.True(Hud.instance.m_pieceSelectionWindow.activeSelf);
            }
        }
    }
}
