/*
 * Checks that world systems serve Player 2 as well as Player 1: his own radial wheel, the wheel's
 * mouse modes, his own name plates, grass around him, zones and objects built near him, and sounds
 * heard from his position. Each test joins a guest first, then moves Player 2 or sends input. It
 * then reads the Show dump or the game singletons.
 */
using System.Linq;
using UnityEngine;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class WorldTests
    {
        [Fact]
        public void Each_player_opens_his_own_wheel_and_it_shows_in_his_half()
        {
            using (var w = new TestWorld())
            {
                // Holding R3 opens Player 2's wheel, and a right stick push selects Emote: sit
                // while Player 1's wheel stays closed.
                w.Run(Scripts.JoinGuest + "\n+pad1:R3\nwait 20\n-pad1:R3\npad1:RX=1\nwait 3\npad1:RX=0");
                var world = w.Show();
                Assert.Contains("wheel 'RadialWheel_P2': open, Emote: sit", world);
                Assert.Contains("wheel 'RadialWheel': closed", world);
                // The selected entry is drawn on the GUI canvas at x 1290, inside Player 2's right
                // half.
                Assert.Contains(world.Split('\n'), l => l.Contains("drew canvas 'GUI'") && l.Contains("\"Emote: sit\" (x:1290"));
                // G opens Player 1's wheel from the keyboard.
                w.Run("G\nwait 3");
                Assert.Contains("wheel 'RadialWheel': open", w.Show());
            }
        }

        [Fact]
        public void Wheel_mouse_modes_re_centre_the_pointer_or_turn_mouse_motion_into_a_stick()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + "\nmouse:960,540\nwait 2");
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.Equal(480f, ZInput.GetMousePosition().x);               // PointerFix: the centre of Player 1's half
                SplitScreenPlugin.WheelMouse.Value = WheelMouseMode.Off;
                // With WheelMouse Off the raw pointer x of 960 comes back unchanged.
                Assert.Equal(960f, ZInput.GetMousePosition().x);
                SplitScreenPlugin.WheelMouse.Value = WheelMouseMode.VirtualStick;
                w.Run("mouse:860,540\nwait 2\nG\nwait 2\nmouse:910,540\nwait 3");  // the pointer stays left of the centre and moves right
                // VirtualStick turns the rightward mouse motion into a stick push that selects the
                // same entry.
                Assert.Contains("wheel 'RadialWheel': open, Emote: sit", w.Show());
            }
        }

        [Fact]
        public void Player_2_gets_name_plates_of_his_own()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + "\nwait 3");
                // Plates are grouped by the name of each EnemyHud's root canvas. Player 1's canvas
                // shows Player 2's plate, Player 2's canvas shows Ragnar's, and Player 1's canvas
                // lacks her own.
                var plates = Object.FindObjectsByType<EnemyHud>(FindObjectsSortMode.None).ToDictionary(e => e.GetComponentInParent<Canvas>().rootCanvas.name, e => e.PlateNames().ToList());
                Assert.Contains("Player 2", plates["EnemyHudCanvas"]);
                Assert.Contains("Ragnar", plates["EnemyHudCanvas_P2"]);
                Assert.DoesNotContain("Ragnar", plates["EnemyHudCanvas"]);
            }
        }

        [Fact]
        public void Grass_follows_player_2_with_a_copy_or_grows_in_8_m_steps()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                w.P(2).transform.position = new Vector3(60f, 0f, 0f);
                w.Run("wait 40");
                // With GrassAroundBothPlayers on, a ClutterSystem copy for Player 2 centres 40 m
                // of grass on his position.
                Assert.Contains("grass 'ClutterSystem_P2': distance 40 m around (60, 0, 0)", w.Show());
            }
            using (var w = new TestWorld())
            {
                SplitScreenPlugin.GrassAroundBothPlayers.Value = false;
                w.Run(Scripts.JoinGuest);
                w.P(2).transform.position = new Vector3(21f, 0f, 0f);
                w.Run("wait 40");
                // With the setting off, the single system widens instead: 21 m rounds up to the 8
                // m step 24, and 40 + 24 = 64.
                Assert.Equal(64f, ClutterSystem.instance.m_distance);          // 40 + 21 rounded to 24
                w.P(2).transform.position = new Vector3(150f, 0f, 0f);
                w.Run("wait 40");
                Assert.Equal(88f, ClutterSystem.instance.m_distance);          // the extra 50 m rounded to 48
                // In this mode no Player 2 copy exists.
                Assert.DoesNotContain("ClutterSystem_P2", w.Show());
            }
        }

        [Fact]
        public void The_world_is_built_around_player_2_too_while_the_reference_stays_with_player_1()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                var far = new Vector3(150f, 0f, 20f);
                w.P(2).transform.position = far;
                w.Run("wait 30");
                // The network reference position stays on Player 1 while Player 2 is 150 m away.
                Assert.Equal(w.P(1).transform.position, ZNet.instance.GetReferencePosition());
                // Objects without a prefab name and without a Player component within 64 m of
                // Player 2 show that zone content was built around him.
                var near = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.m_prefabName == null && v.GetComponent<Player>() == null
                    && Vector3.Distance(v.transform.position, far) < 64f);
                Assert.NotEmpty(near);
                Assert.Contains("zones: 35 loaded", w.Show());
                int objects = ZNetScene.instance.InstanceCount;
                // Raising Player2AreaReduction to 1 lowers the instance count within three frames.
                SplitScreenPlugin.Player2AreaReduction.Value = 1;
                w.Run("wait 3");
                Assert.True(ZNetScene.instance.InstanceCount < objects);
            }
        }

        [Fact]
        public void An_action_sound_near_player_2_plays_from_his_point_of_view_and_music_stays_shared()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                w.P(2).transform.position = new Vector3(12f, 0f, 0f);
                // pad1:A makes Player 2 jump. The jump sound at his position is listed muted next
                // to a SplitScreen_P2Sound entry, and music is listed without being muted.
                w.Run("wait 5\npad1:A\nwait 20");
                var sounds = w.Show().Split('\n').First(l => l.StartsWith("sounds:"));
                Assert.Contains("sfx_jump(Clone) (muted) at (12, 0, 0)", sounds);
                Assert.Contains("SplitScreen_P2Sound", sounds);
                Assert.Contains("Music at", sounds);
                Assert.DoesNotContain("Music (muted)", sounds);
            }
        }
    }
}
