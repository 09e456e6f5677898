/*
 * Checks how input is split between the players in a TestWorld: after the guest joins, Player 1 is
 * on keyboard and mouse, Player 2 on pad1, and pad0 belongs to neither. The first tests drive
 * moves, jumps, looks, look inversion and menus through scripts and compare positions and
 * rotations. The routing test calls InputRouter directly between LocalPlayerManager.Enter and
 * Exit, which the tests use to act as one player, and sets the host's virtual pads by hand. The
 * last two check that reads outside any player hear one controller, when a player may take input,
 * and that menu navigation follows the build menu's owner; each Enter is paired with Exit in
 * finally so a failed assertion leaves no player context active.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class InputTests
    {
        [Fact]
        public void Each_device_moves_jumps_and_looks_for_its_own_player_only()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                var p1 = w.P(1); var p2 = w.P(2);
                Vector3 a = p1.transform.position, b = p2.transform.position;
                // Sixty steps with pad1's left stick fully right move Player 2 about 4 m along x
                // (3.5 to 4.5 accepted) and must leave Player 1 where he was.
                w.Run("pad1:LX=1\nwait 60\npad1:LX=0\nwait 2");
                Assert.InRange(p2.transform.position.x - b.x, 3.5f, 4.5f);
                Assert.Equal(a, p1.transform.position);
                // Holding W for 60 steps moves Player 1 about 4 m along z while Player 2 keeps his
                // earlier position.
                w.Run("+W\nwait 60\n-W\nwait 2");
                Assert.InRange(p1.transform.position.z - a.z, 3.5f, 4.5f);
                Assert.InRange(p2.transform.position.x - b.x, 3.5f, 4.5f);
                b = p2.transform.position; a = p1.transform.position;
                // pad0 belongs to no player once the guest has joined on pad1, so its stick must
                // move neither.
                w.Run("pad0:LX=1\nwait 30\npad0:LX=0\nwait 2");
                Assert.Equal(a, p1.transform.position);
                Assert.Equal(b, p2.transform.position);
                // pad1's A jumps Player 2 only; 60 steps then let him come back to the ground
                // before Space jumps Player 1.
                w.Run("pad1:A\nwait 10");
                Assert.True(p2.transform.position.y > 0.5f && p1.transform.position.y == 0f);
                w.Run("wait 60\nSpace\nwait 10");
                Assert.True(p1.transform.position.y > 0.5f && p2.transform.position.y == 0f);
                Quaternion r1 = p1.transform.rotation, r2 = p2.transform.rotation;
                // Two mouse positions 300 apart make a mouse movement; only Player 1's rotation
                // may change.
                w.Run("wait 60\nmouse:300,0\nwait 2\nmouse:600,0\nwait 2");
                Assert.NotEqual(r1.y, p1.transform.rotation.y);
                Assert.Equal(r2.y, p2.transform.rotation.y);
            }
        }

        [Fact]
        public void Invert_look_y_flips_player_2s_vertical_look()
        {
            using (var w = new TestWorld())
            {
                // Ten steps of right stick up set a look pitch, whose sign is kept in up.
                w.Run(Scripts.JoinGuest + "\npad1:RY=1\nwait 10\npad1:RY=0\nwait 2");
                float up = w.P(2).GetLookDir().y;
                SplitScreenPlugin.InvertLookY.Value = true;
                // With inversion on, 20 steps of the same push turn the look the other way, twice
                // as long as the first push, so the pitch passes zero and ends on the other side;
                // a negative product proves the sign flipped.
                w.Run("pad1:RY=1\nwait 20\npad1:RY=0\nwait 2");
                Assert.True(up * w.P(2).GetLookDir().y < 0f);
            }
        }

        [Fact]
        public void A_players_menu_stops_that_player_and_frees_the_cursor_alt_frees_it_too()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + "\nwait 2");
                // The cursor is locked in play, freed while left Alt is held, and stays free while
                // Player 1's F8 panel is open.
                Assert.Contains("cursor Locked", w.Show());
                w.Run("+LeftAlt\nwait 2");
                Assert.Contains("cursor None", w.Show());
                w.Run("-LeftAlt\nwait 2\nF8\nwait 5");
                Assert.Contains("cursor None", w.Show());
                Vector3 a = w.P(1).transform.position, b = w.P(2).transform.position;
                // With Player 1's panel open, W must not move him, while Player 2 still walks on
                // his pad.
                w.Run("+W\npad1:LX=1\nwait 30\n-W\npad1:LX=0\nwait 2");
                Assert.Equal(a, w.P(1).transform.position);
                Assert.NotEqual(b, w.P(2).transform.position);
            }
        }

        [Fact]
        public void Routing_rules_for_slots_devices_timers_and_inversion()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                bool r = true;
                // Acts as Player 1, the keyboard slot.
                LocalPlayerManager.Enter(0);
                try
                {
                    Assert.False(InputRouter.OverrideBool("GetButton", "JoyJump", ref r));   // the keyboard slot never reads Joy names
                    // A false return comes with the answer already written into r, here released.
                    Assert.False(r);
                    r = false;
                    Assert.True(InputRouter.OverrideBool("GetButton", "Jump", ref r));       // keyboard names go to the game
                }
                finally { LocalPlayerManager.Exit(); }

                // Acts as Player 2, on pad1.
                LocalPlayerManager.Enter(1);
                try
                {
                    // Pushes the virtual pad's stick fully up and runs one empty step so the input
                    // system sees it.
                    w.Host.Pads[1].leftStick.y.Set(1f);
                    w.Run("");
                    float y = 0f;
                    // y is overwritten with the routed value; its sign follows InvertStickY, which
                    // is switched off between the two reads.
                    InputRouter.OverrideFloat("GetJoyLeftStickY", ref y);
                    Assert.Equal(-1f, y, 2);                                                  // InvertStickY (default on)
                    SplitScreenPlugin.InvertStickY.Value = false;
                    InputRouter.OverrideFloat("GetJoyLeftStickY", ref y);
                    Assert.Equal(1f, y, 2);
                    w.Host.Pads[1].leftStick.y.Set(0f);

                    // Holding south for 30 steps must give a pressed time near 0.5 s, which puts
                    // one wait step at about 1/60 s.
                    w.Host.Pads[1].buttonSouth.Set(1f);
                    w.Run("");
                    float t = 0f;
                    InputRouter.OverrideTimer("GetButtonPressedTimer", "JoyJump", ref t);
                    w.Run("wait 30");
                    InputRouter.OverrideTimer("GetButtonPressedTimer", "JoyJump", ref t);
                    Assert.InRange(t, 0.45f, 0.55f);
                    w.Host.Pads[1].buttonSouth.Set(0f);

                    // Empties Player 2's slot to check that a missing pad reads as released, then
                    // puts the old device back.
                    var old = DeviceMap.Slot[1];
                    DeviceMap.Slot[1] = DeviceMap.NoDevice();
                    r = true;
                    Assert.False(InputRouter.OverrideBool("GetButton", "JoyJump", ref r));   // no pad: released
                    Assert.False(r);
                    DeviceMap.Slot[1] = old;
                }
                finally { LocalPlayerManager.Exit(); }
            }
        }

        [Fact]
        public void Shared_reads_hear_one_controller_and_take_input_stops_pickers_backpacks_and_a_dead_player_2()
        {
            using (var w = new TestWorld())
            {
                // Shared inventory mode, so Player 1's Tab window is the one shared window.
                SplitScreenPlugin.SeparateInventories.Value = false;
                w.Run(Scripts.PickDevices);
                LocalPlayerManager.Enter(0);
                try { Assert.False(w.P(1).GetComponent<PlayerController>().TakeInput()); }      // the picker is open
                finally { LocalPlayerManager.Exit(); }
                // Player 2 picks his device on pad1, then holds pad1's A.
                w.Run("pad1:Down\nwait 3\npad1:A\nwait 10\n+pad1:A\nwait 2");
                Assert.False(ZInput.GetButton("JoyJump"));                                    // Player 2's pad, outside any player's code
                // pad0's A is heard by the same outside read, so shared reads follow one
                // controller, not every pad.
                w.Run("-pad1:A\n+pad0:A\nwait 2");
                Assert.True(ZInput.GetButton("JoyJump"));
                w.Run("-pad0:A\nwait 2");
                // With no window open, Player 2 takes input inside his own context.
                var pc = w.P(2).GetComponent<PlayerController>();
                LocalPlayerManager.Enter(1);
                try { Assert.True(pc.TakeInput()); }
                finally { LocalPlayerManager.Exit(); }
                w.Run("Tab\nwait 5\npad1:Y\nwait 5");           // Player 1 holds the shared window; Player 2's button opens his backpack
                LocalPlayerManager.Enter(1);
                try { Assert.False(pc.TakeInput()); }
                finally { LocalPlayerManager.Exit(); }
                // B closes the backpack, so the next refusal can come only from his death.
                w.Run("pad1:B\nwait 3");
                LocalPlayerManager.Enter(1);
                try
                {
                    w.P(2).SetHealth(0f);
                    Assert.False(pc.TakeInput());
                }
                finally { LocalPlayerManager.Exit(); }
            }
        }

        [Fact]
        public void Menu_navigation_hears_only_the_build_menu_owners_pad()
        {
            using (var w = new TestWorld())
            {
                // Skips the device and character questions and puts Player 1 on pad0.
                SplitScreenPlugin.AskForDevices.Value = false;
                SplitScreenPlugin.AskForCharacter.Value = false;
                SplitScreenPlugin.Player1Device.Value = P1Device.Gamepad0;
                // F10, then pad0's d-pad and X, open the game's build menu for Player 1, as the
                // two log lines confirm.
                w.Run("wait 5\nF10\nwait 10\npad0:Right\nwait 3\npad0:Up\nwait 3\npad0:X\nwait 3");
                Assert.Contains("Build menu opened by Player 1.", w.Log);
                Assert.Contains("Menu navigation (classic module) now follows the menu owner.", w.Log);
                w.Run("pad0:Right\nwait 3");
                // Records the UI selection after one move by the owner's pad.
                var sel = EventSystem.current.currentSelectedGameObject;
                Assert.NotNull(sel);
                // Two right presses on pad1 must leave the selection unchanged; pad0's next press
                // must move it.
                w.Run("pad1:Right\nwait 3\npad1:Right\nwait 3");
                Assert.Same(sel, EventSystem.current.currentSelectedGameObject);
                w.Run("pad0:Right\nwait 3");
                Assert.NotSame(sel, EventSystem.current.currentSelectedGameObject);
            }
        }
    }
}
