/*
 * Checks how Player 2 joins and leaves: the device picker that F10 opens, the character picker
 * with name entry and saving, joining without either picker, and default device assignment. Tests
 * run input scripts through TestWorld, then inspect DevicePicker, DeviceMap, CharacterPicker,
 * CharacterSlot and LocalPlayerManager along with the log and the dump from Show.
 * Scripts.PickDevices and Scripts.JoinGuest supply the shared opening: F10, Space for the keyboard
 * as Player 1, pad1:A for pad 1 as Player 2, and then a character row.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class JoinTests
    {
        [Fact]
        public void Device_picker_shows_the_devices_fills_rows_in_press_order_and_F10_cancels()
        {
            using (var w = new TestWorld())
            {
                // The long wait after F10 lets the picker's opening guard pass before any press is
                // sent.
                w.Run("wait 5\nF10\nwait 30");
                var screen = w.Show();
                Assert.Contains("SPLIT-SCREEN SETUP", screen);
                // The scripts' pad1 is the pad labelled Wireless Controller #2, as the later
                // Label(1) checks show.
                Assert.Contains("Detected: Keyboard & Mouse, Xbox Controller #1, Wireless Controller #2", screen);
                // The picker frees the cursor so the mouse can reach its toggle.
                Assert.Contains("cursor None visible=True", screen);
                w.Run("mouse:960,422\nwait 2\nmouse:left\nwait 30");                  // the mouse-help toggle claims no row
                // The click changes MouseHelpsP2 to false and leaves Picked empty.
                Assert.False(SplitScreenPlugin.MouseHelpsP2.Value);
                Assert.Empty(DevicePicker.Picked);
                w.Run("Space\nwait 30");
                // Space claims the first row, Player 1, for the keyboard, and the device name is
                // wrapped in a color tag.
                Assert.Contains("PLAYER 1     <color=#7CFC7C>Keyboard & Mouse", w.Show());
                // A second F10 closes the picker without joining.
                w.Run("F10\nwait 2");
                Assert.False(DevicePicker.Active);
                Assert.DoesNotContain("SPLIT-SCREEN SETUP", w.Show());
            }
        }

        [Fact]
        public void Device_picker_ignores_early_presses_F9_F10_and_a_device_already_picked()
        {
            using (var w = new TestWorld())
            {
                // A Space sent right after opening is ignored, so Picked stays empty.
                w.Run("wait 5\nF10\nwait 2\nSpace");            // within 3 frames / 0.4 s of opening
                Assert.Empty(DevicePicker.Picked);
                // Space picks the keyboard, but pad1:A two frames later falls inside the debounce,
                // so only one pick remains.
                w.Run("wait 30\nSpace\nwait 2\npad1:A");        // the second pick is debounced
                Assert.Single(DevicePicker.Picked);
                // Space on the keyboard that is already picked, F9 twice and a mouse click each
                // leave Picked at one entry.
                w.Run("wait 30\nSpace\nwait 2\nF9\nwait 2\nF9\nwait 30\nmouse:left\nwait 2");
                Assert.Single(DevicePicker.Picked);
                // Once pad 1 fills the second row the picker closes, mapping slot 0 to keyboard
                // and mouse and slot 1 to the pad.
                w.Run("pad1:A\nwait 2");
                Assert.False(DevicePicker.Active);
                Assert.True(DeviceMap.IsKbm(0));
                Assert.Equal("Wireless Controller #2", DeviceMap.Label(1));
            }
        }

        [Fact]
        public void Guest_joins_behind_player_1_with_a_split_screen_and_leaves_unsaved()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                Assert.True(LocalPlayerManager.Joined);
                Assert.Contains("Player 2 joined.  P1=Keyboard & Mouse  P2=Wireless Controller #2", w.Log);
                var p1 = w.P(1); var p2 = w.P(2);
                Assert.Equal("Player 2", p2.GetPlayerName());
                Assert.Equal("Player 2", p2.GetComponent<ZNetView>().GetZDO().GetString("playerName"));
                // Player 2 spawns 2.2 m from Player 1 at height 0. The negative dot product with
                // Player 1's forward vector places him behind her.
                Assert.Equal(2.2f, Vector3.Distance(p1.transform.position, p2.transform.position), 2);
                Assert.Equal(0f, p2.transform.position.y, 2);
                Assert.True(Vector3.Dot(p2.transform.position - p1.transform.position, p1.transform.forward) < 0f);
                var cam = SecondaryCamera.Instance.Cam;
                // The secondary camera sits CameraDistance from Player 2's eye point, within one
                // decimal.
                Assert.Equal(SplitScreenPlugin.CameraDistance.Value, Vector3.Distance(cam.transform.position, p2.GetEyePoint()), 1);
                var screen = w.Show();
                // His view covers x 960 to 1920, the right half of the 1920 by 1080 screen.
                Assert.Contains("image P2View<SplitScreen_P2_RT> (x:960, y:0, width:960, height:1080)", screen);
                Assert.Contains("P1: Keyboard & Mouse        P2: Player 2  (Wireless Controller #2)", screen);
                // After wait 430 the join banner line is gone.
                w.Run("wait 430");
                Assert.DoesNotContain("P1: Keyboard & Mouse", w.Show());

                // F10 while joined makes the guest leave without saving. Afterwards one camera is
                // active, the views canvas is gone and the characters folder holds a single file.
                w.Run("F10\nwait 3");
                Assert.Contains("Player 2 left.", w.Log);
                Assert.DoesNotContain("Saved Player 2 character", w.Log);
                Assert.Null(w.P(2));
                Assert.Single(Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled));
                Assert.DoesNotContain("canvas 'SplitScreen_Views'", w.Show());
                Assert.Single(Directory.GetFiles("characters"));
            }
        }

        [Fact]
        public void New_character_needs_a_valid_name_is_saved_and_later_loaded_and_remembered()
        {
            using (var w = new TestWorld())
            {
                // pad1:A on the first row opens name entry, and one D-pad move plus A enter a
                // letter, followed by a cursor mark in a color tag.
                w.Run(Scripts.PickDevices + "\npad1:A\nwait 5\npad1:Right\nwait 3\npad1:A\nwait 3");
                Assert.Contains("\"W<color=#FFD966>_</color>\"", w.Show());      // one D-pad press and A type one letter
                // B erases the letter and text:Al types two letters. Start then refuses them under
                // the 3-to-15 rule.
                w.Run("pad1:B\nwait 3\ntext:Al\nwait 2\npad1:Start\nwait 2");
                Assert.Contains("A name needs 3 to 15 letters or numbers.", w.Show());
                // Adding va makes Alva, which is accepted, and the character file is written in
                // lower case as alva.character.
                w.Run("text:va\nwait 2\npad1:Start\nwait 10");
                Assert.Equal("Alva", w.P(2).GetPlayerName());
                Assert.True(File.Exists(Path.Combine("characters", "alva.character")));
                // Removing 5 of the 20 wood before quitting lets the second world check that the
                // saved inventory loads with 15.
                w.P(2).GetInventory().RemoveItem("$item_wood", 5);
                w.Run("quit\nwait 3");                                        // leaving the world takes Player 2 out too
                Assert.Contains("Saved Player 2 character 'Alva'.", w.Log);
                Assert.Contains("Player 2 left.", w.Log);
                Assert.False(LocalPlayerManager.Joined);
                Assert.DoesNotContain("P1: Keyboard & Mouse", w.Show());          // the join banner goes with the world
            }
            // keepCharacters keeps the folder, so the picker lists Alva. Down then A loads it, and
            // LastP2Character is set to alva.
            using (var w = new TestWorld(keepCharacters: true))
            {
                w.Run(Scripts.PickDevices);
                Assert.Contains("Alva", w.Show());
                w.Run("pad1:Down\nwait 3\npad1:A\nwait 10");
                Assert.Contains("Loaded character 'Alva' for Player 2.", w.Log);
                Assert.Equal(15, w.P(2).GetInventory().CountItems("$item_wood"));
                Assert.Equal("alva", SplitScreenPlugin.LastP2Character.Value);
            }
        }

        [Fact]
        public void Without_asking_F10_or_start_join_with_the_configured_devices()
        {
            using (var w = new TestWorld())
            {
                // With both asks off, F10 joins at once with the configured devices, which give
                // Player 2 the Wireless pad.
                SplitScreenPlugin.AskForDevices.Value = false;
                SplitScreenPlugin.AskForCharacter.Value = false;
                w.Run("wait 5\nF10\nwait 5");
                Assert.True(LocalPlayerManager.Joined);
                Assert.Equal("Wireless Controller #2", DeviceMap.Label(1));
                // F10 makes Player 2 leave, and pad1:Start then joins again without F10.
                w.Run("F10\nwait 3\npad1:Start\nwait 5");
                Assert.True(LocalPlayerManager.Joined);
            }
        }

        [Fact]
        public void Default_devices_give_player_2_the_keyboard_for_a_shared_pad_and_no_device_without_pads()
        {
            using (var w = new TestWorld())
            {
                // Player 1 on gamepad 0 and Pad2Index 0 point both players at one pad, so
                // ApplyDefaults gives Player 2 keyboard and mouse instead.
                SplitScreenPlugin.Player1Device.Value = P1Device.Gamepad0;
                SplitScreenPlugin.Pad2Index.Value = 0;
                DeviceMap.ApplyDefaults();
                Assert.Equal("Xbox Controller #1", DeviceMap.Label(0));
                Assert.True(DeviceMap.IsKbm(1));

                // With every pad removed, Player 2 gets no device whichever device Player 1 is set
                // to.
                foreach (var pad in w.Host.Pads) InputSystem.RemoveDevice(pad);
                DeviceMap.ApplyDefaults();
                Assert.Equal("(no device)", DeviceMap.Label(1));
                SplitScreenPlugin.Player1Device.Value = P1Device.KeyboardMouse;
                DeviceMap.ApplyDefaults();
                Assert.Equal("(no device)", DeviceMap.Label(1));
            }
        }

        [Fact]
        public void Names_need_3_to_15_letters_digits_or_spaces()
        {
            // Surrounding spaces do not make "  Al  " valid. Inner spaces count toward the limit:
            // "Big Bjorn 12345" is exactly 15 characters, so one more digit fails.
            Assert.False(CharacterPicker.ValidName("  Al  "));
            Assert.True(CharacterPicker.ValidName("Alva"));
            Assert.True(CharacterPicker.ValidName("Big Bjorn 12345"));
            Assert.False(CharacterPicker.ValidName("Big Bjorn 123456"));
            Assert.False(CharacterPicker.ValidName("Al!va"));
        }

        [Fact]
        public void Joining_takes_a_new_name_over_a_picked_character()
        {
            using (var w = new TestWorld())
            {
                // A pending profile named Sigrid is set together with a typed name Bo. OnJoin
                // keeps Bo as the display name and does not treat the slot as a guest.
                var existing = new PlayerProfile("sigrid");
                existing.SetName("Sigrid");
                CharacterSlot.SetPending(existing, "Bo");
                CharacterSlot.OnJoin();
                Assert.Equal("Bo", CharacterSlot.DisplayName);
                Assert.False(CharacterSlot.IsGuest);
            }
        }
    }
}
