/*
 * Checks how the two players' pictures reach the screen: the side-by-side images built from render
 * textures, the camera-rect mode, the HUD mirror that draws the game HUD once per half, Player 2's
 * simple HUD, Player 1's HUD placement and the minimap. Each test joins a guest, sometimes after
 * changing plugin settings first. It then reads positions from the Show dump or checks cameras and
 * game singletons directly.
 */
using System.Linq;
using UnityEngine;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class PictureTests
    {
        [Fact]
        public void Game_framebuffer_shows_both_views_side_by_side_and_a_resize_rebuilds_them()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                var screen = w.Show();
                // Player 1's image draws GameViewRT over x 0 to 960, and Player 2's image covers
                // 960 to 1920.
                Assert.Contains("image P1View<GameViewRT> (x:0, y:0, width:960, height:1080)", screen);
                Assert.Contains("image P2View<SplitScreen_P2_RT> (x:960, y:0, width:960, height:1080)", screen);
                Assert.DoesNotContain("Game framebuffer not found", w.Log);
                Assert.True(screen.IndexOf("canvas 'SplitScreen_Views'") < screen.IndexOf("canvas 'SplitScreen_HudViews'"));   // the game's UI draws over the views
                // After a resize to 1280 by 720 both halves are rebuilt 640 wide.
                w.Run("screen 1280 720\nwait 3");
                Assert.Contains("image P2View<SplitScreen_P2_RT> (x:640, y:0, width:640, height:720)", w.Show());
            }
        }

        [Fact]
        public void Screen_rect_mode_splits_the_cameras_top_and_bottom_and_helpers_answer_for_the_active_player()
        {
            using (var w = new TestWorld())
            {
                // The settings change before the join, so the join uses ScreenRect framing and a
                // top and bottom split.
                SplitScreenPlugin.Frame.Value = FrameMode.ScreenRect;
                SplitScreenPlugin.Mode.Value = SplitMode.TopBottom;
                w.Run(Scripts.JoinGuest);
                var p2cam = SecondaryCamera.Instance.Cam;
                // Rects are in viewport units: Player 1 takes the upper half, y 0.5 to 1, and
                // Player 2 the lower half.
                Assert.Equal(new Rect(0, 0.5f, 1, 0.5f), SplitLayout.MainCam.rect);
                Assert.Equal(new Rect(0, 0, 1, 0.5f), p2cam.rect);
                Assert.Contains("text \"Player 2\" (x:1257.62, y:886.53", w.Show());     // Player 1's name plate for Player 2, in his upper half
                Assert.Same(SplitLayout.MainCam, Utils.GetMainCamera());
                // Enter(1) makes Player 2 the active player, so GetMainCamera returns his camera.
                // Exit in finally restores Player 1 even if an assertion fails.
                LocalPlayerManager.Enter(1);
                try
                {
                    Assert.Same(p2cam, Utils.GetMainCamera());
                    // A point 1.8 m above his feet must project below Screen.height / 2, inside
                    // his lower viewport.
                    var head = w.P(2).transform.position + Vector3.up * 1.8f;
                    Assert.True(Utils.WorldToScreenPointScaled(p2cam, head).y < Screen.height / 2f);
                }
                finally { LocalPlayerManager.Exit(); }
            }
        }

        [Fact]
        public void Hud_mirror_draws_the_game_hud_once_per_half_with_each_players_health()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                w.P(2).SetHealth(42f);
                w.Run("wait 2");
                // Each mirror pass logs one line, so two lines mean one pass per half.
                var passes = w.Show().Split('\n').Where(l => l.StartsWith("camera 'SplitScreen_HudMirrorCam' drew canvas 'GUI'")).ToList();
                Assert.Equal(2, passes.Count);
                // Player 2's 42 appears at x 1080 in the right half, and Player 1's 100 at x 120
                // in the left half.
                Assert.Contains(passes, l => l.Contains("\"42\" (x:1080"));
                Assert.Contains(passes, l => l.Contains("\"100\" (x:120,"));
            }
        }

        [Fact]
        public void Simple_hud_draws_player_2s_bars_hotbar_and_label_in_his_half()
        {
            using (var w = new TestWorld())
            {
                SplitScreenPlugin.Player2Hud.Value = P2HudMode.Simple;
                w.Run(Scripts.JoinGuest);
                w.P(2).SetHealth(42f);
                w.P(2).GetInventory().RemoveItem("$item_wood", 7);
                w.Run("wait 2");
                var screen = w.Show();
                Assert.Contains("imgui label (x:980, y:1016, width:280, height:22) \"42 / 100\"", screen);
                // The fill is 2 px inside the 280-wide label on each side, so its full width is
                // 276, and 276 × 0.42 = 115.92.
                Assert.Contains("imgui texture (x:982, y:1018, width:115.92, height:18)", screen);   // the health bar's fill: 42 %
                // 13 is the 20 wood less the 7 removed.
                Assert.Contains("imgui label (x:1142, y:20, width:50, height:50) \"13\"", screen);  // his wood in the hotbar row
                Assert.Contains("\"PLAYER 2\"", screen);
                // Simple mode draws without the HUD mirror, so no HudMirrorCam line appears.
                Assert.DoesNotContain("HudMirrorCam", screen);
            }
        }

        [Fact]
        public void Player_1s_hud_fits_into_her_half_unless_left_full_screen()
        {
            using (var w = new TestWorld())
            {
                SplitScreenPlugin.Player2Hud.Value = P2HudMode.Simple;
                w.Run(Scripts.JoinGuest);
                Assert.Contains("text \"100\" (x:440, y:120", w.Show());        // the stamina text, centred in the left half
            }
            using (var w = new TestWorld())
            {
                SplitScreenPlugin.Player2Hud.Value = P2HudMode.Simple;
                SplitScreenPlugin.P1Hud.Value = HudMode.LeaveFullScreen;
                w.Run(Scripts.JoinGuest);
                // Both x values sit 40 px left of their area's centre: 440 against 480 for the
                // left half, and 920 against 960 for the full width.
                Assert.Contains("text \"100\" (x:920, y:120", w.Show());
            }
        }

        [Fact]
        public void Minimap_explores_around_player_2_and_pins_both_local_players()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                var far = new Vector3(100f, 0f, 60f);
                var other = new Vector3(-60f, 0f, -40f);
                // The far point starts unexplored. After both players move and 30 frames pass, the
                // areas around each are explored.
                Assert.False(Minimap.instance.IsExplored(far));
                w.P(2).transform.position = far;
                w.P(1).transform.position = other;
                w.Run("wait 30");
                Assert.True(Minimap.instance.IsExplored(far));
                Assert.True(Minimap.instance.IsExplored(other));
                var pins = new System.Collections.Generic.List<ZNet.PlayerInfo>();
                ZNet.instance.GetOtherPublicPlayers(pins);
                // GetOtherPublicPlayers lists both local players with Player 1 first, and Player
                // 2's pin carries his current position.
                Assert.Equal(new[] { "Ragnar", "Player 2" }, pins.Select(p => p.m_name));
                Assert.Equal(far, pins[1].m_position);
            }
        }
    }
}
