/*
 * Runs whole co-op scenarios in a TestWorld and checks what keeps the two players together and
 * saved: the rescue key, the tether, shared portal travel, Player 2's death and respawn, the
 * appearance panel with per-name costumes, saving a renamed guest, and the once-a-second input
 * check. Scripts mix key names, mouse and pad steps, '+' and '-' for hold and release, and wait
 * steps. Between script runs the tests move players by setting transform positions directly.
 * Assertions read the log text, the Show screen dump, saved files and the player objects, and the
 * appearance test opens further worlds with keepCharacters to check what survives a restart.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class CoopTests
    {
        /// <summary>
        /// Picks devices, has Player 2 confirm with A, types the name Alva and starts with Start,
        /// giving a saved Player 2 named Alva whose save lines and costume the later tests look
        /// for.
        /// </summary>
        private const string JoinAlva = Scripts.PickDevices + "\npad1:A\nwait 5\ntext:Alva\nwait 2\npad1:Start\nwait 10";

        [Fact]
        public void Rescue_pulls_player_2_beside_player_1_in_smoke_and_the_watchdog_repairs_a_dead_camera()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                // Puts Player 2 far from Player 1 so the F6 rescue has a distance to close.
                w.P(2).transform.position = new Vector3(60f, 0f, 30f);
                w.Run("F6\nwait 3");
                Assert.Contains("Player 2 pulled to Player 1 (rescue key)", w.Log);
                // The rescue puts Player 2 about 2.2 m from Player 1; precision 1 compares to one
                // decimal place.
                Assert.Equal(2.2f, Vector3.Distance(w.P(1).transform.position, w.P(2).transform.position), 1);
                // Counts vfx_odin_despawn on the screen dump's effects line: Split gives one more
                // piece than there are matches, so "a X b X c" gives 3 pieces and a count of 2
                // smoke effects.
                Assert.Equal(2, w.Show().Split('\n').First(l => l.StartsWith("effects:")).Split("vfx_odin_despawn").Length - 1);
                w.P(1).transform.position = new Vector3(20f, 0f, 20f);        // the repair hid the loading screen; a portal's fade shows it again
                w.Run("wait 10");
                Assert.True(Hud.instance.m_loadingScreen.gameObject.activeSelf);

                // Disables Player 1's camera from outside; after 200 wait steps the watchdog is
                // expected to have enabled it again and logged the repair.
                SplitLayout.MainCam.enabled = false;
                w.Run("wait 200");
                Assert.True(SplitLayout.MainCam.enabled);
                Assert.Contains("[watch] Player 1 view repaired (automatic).", w.Log);

                // The rescue key also revives a dead Player 2: after F6 he must no longer be dead.
                w.P(2).SetHealth(0f);
                w.Run("wait 2\nF6\nwait 5");
                Assert.False(w.P(2).IsDead());
            }
        }

        [Fact]
        public void Tether_and_portals_keep_the_players_together()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                // 210 m is past the 200 m tether named in the log, so within three steps he must
                // be pulled back to under 3 m.
                w.P(2).transform.position = new Vector3(210f, 0f, 0f);
                w.Run("wait 3");
                Assert.Contains("Player 2 pulled to Player 1 (tether 200 m)", w.Log);
                Assert.True(Vector3.Distance(w.P(1).transform.position, w.P(2).transform.position) < 3f);

                w.P(1).transform.position = new Vector3(20f, 0f, 20f);        // into the portal
                w.Run("wait 120");
                // The portal at (20, 0, 20) leads to (400, 0, 400), and Player 2 must arrive
                // beside Player 1.
                Assert.Equal(new Vector3(400f, 0f, 400f), w.P(1).transform.position);
                Assert.True(Vector3.Distance(w.P(1).transform.position, w.P(2).transform.position) < 3f);

                // Resets both players near the origin, about 17 m apart (12 by 12 gives the square
                // root of 288), and lets five steps run before Player 2 walks in alone.
                w.P(1).transform.position = Vector3.zero;
                w.P(2).transform.position = new Vector3(12f, 0f, 12f);
                w.Run("wait 5");
                w.P(2).transform.position = new Vector3(20f, 0f, 20f);        // Player 2 alone steps into the portal
                w.Run("wait 120");
                Assert.Contains("Player 2 used a portal/entrance: both players travel together", w.Log);
                // Though only Player 2 touched the portal, Player 1 must end at the destination
                // too.
                Assert.Equal(new Vector3(400f, 0f, 400f), w.P(1).transform.position);
                Assert.True(Vector3.Distance(w.P(1).transform.position, w.P(2).transform.position) < 3f);
            }
        }

        [Fact]
        public void Player_2_dies_is_saved_once_and_respawns_near_player_1_while_player_1_respawns_as_the_game_does()
        {
            using (var w = new TestWorld())
            {
                // A 2 second delay; with wait steps of about 1/60 s, as the input timer test
                // implies, the later 150 steps are about 2.5 s, past it.
                SplitScreenPlugin.RespawnDelay.Value = 2f;
                w.Run(JoinAlva);
                w.P(1).transform.position = new Vector3(5f, 0f, 5f);
                w.Run("kill 2\nwait 10");
                // Exactly one save line for Alva after his death; the same single count after
                // respawn shows the respawn does not save again.
                Assert.Single(w.Log.Split('\n').Where(l => l.Contains("Saved Player 2 character 'Alva'.")));
                Assert.True(w.P(2).IsDead());
                w.Run("wait 150");
                Assert.False(w.P(2).IsDead());
                Assert.Equal(100f, w.P(2).GetHealth());
                // Player 1 was moved to (5, 0, 5) first, so ending within 3 m of him shows Player
                // 2 respawns beside Player 1, not at the origin.
                Assert.True(Vector3.Distance(w.P(1).transform.position, w.P(2).transform.position) < 3f);
                Assert.Single(w.Log.Split('\n').Where(l => l.Contains("Saved Player 2 character 'Alva'.")));

                // Player 1 follows the game's own respawn, which here brings him back at the
                // origin rather than next to Player 2; 660 steps are allowed for it.
                w.Run("kill 1\nwait 660");
                Assert.False(w.P(1).IsDead());
                Assert.Equal(Vector3.zero, w.P(1).transform.position);
            }
        }

        [Fact]
        public void Appearance_panel_opens_on_the_current_looks_changes_them_and_keeps_costumes_per_name()
        {
            using (var w = new TestWorld())
            {
                w.Run(JoinAlva);
                // Hair3 must show as "Hair 3" in the panel, proving it opens on the current looks.
                w.P(1).SetHair("Hair3");
                w.Run("F8\nwait 5");
                var screen = w.Show();
                Assert.Contains("APPEARANCE  -  PLAYER 1", screen);
                Assert.Contains("\"Hair 3\"", screen);
                Assert.Contains("camera 'SplitScreen_Preview_P1'", screen);
                w.Run("mouse:542,724\nwait 1\nmouse:left\nwait 3");            // the hair row's ">"
                // One click on the hair row's ">" steps Hair3 to Hair4.
                Assert.Equal("Hair4", w.P(1).GetComponent<VisEquipment>().m_hairItem);
                w.Run("mouse:542,400\nwait 1\nmouse:left\nwait 3");            // the costume row's ">"
                // F8 again, then F8 with left Shift held, must bring up the panel for Player 2.
                w.Run("F8\nwait 3\n+LeftShift\nF8\nwait 3\n-LeftShift\nwait 2");
                Assert.Contains("APPEARANCE  -  PLAYER 2", w.Show());
                // Holding both stick clicks on Player 2's pad together closes his panel.
                w.Run("+pad1:L3\n+pad1:R3\nwait 3\n-pad1:L3\n-pad1:R3\nwait 3");
                Assert.DoesNotContain("APPEARANCE  -  PLAYER 2", w.Show());

                // Stores costume 9 under the name Alva; the costume file on disk must then contain
                // the name.
                Costume.Set(w.P(2), 9, "Alva");
                var file = File.ReadAllText(TestWorld.Costumes);
                Assert.Contains("Alva", file);
                // After this script Player 2 is Alva again and wears costume 9, found by his name.
                w.Run("F10\nwait 3\nF10\nwait 30\nSpace\nwait 30\npad1:A\nwait 10\npad1:Down\nwait 3\npad1:A\nwait 10");
                Assert.Equal("Alva", w.P(2).GetPlayerName());
                Assert.Equal(9, Costume.Get(w.P(2)));
            }
            // A fresh world that keeps the saved characters, used here to check what is restored
            // on a new start.
            using (var w = new TestWorld(keepCharacters: true))
            {
                w.Run("wait 2");
                Assert.Equal(1, Costume.Get(w.P(1)));                         // Player 1's costume is put back when the game starts again
            }
            // Replaces the costume file with a single entry whose id, 99, lies past the costume
            // options.
            File.WriteAllText(TestWorld.Costumes, "Ragnar=99");
            using (var w = new TestWorld(keepCharacters: true))
            {
                w.Run("wait 2");
                Assert.Equal(0, Costume.Get(w.P(1)));                         // a stored id past the options puts on no costume
            }
        }

        [Fact]
        public void A_renamed_guest_becomes_a_saved_character_and_the_games_save_saves_player_2_with_his_map()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest);
                // Renaming turns the guest into a saved character whose file name is the
                // lower-cased name.
                CharacterSlot.Rename("Bodil");
                Assert.False(CharacterSlot.IsGuest);
                Assert.True(File.Exists(Path.Combine("characters", "bodil.character")));
                w.P(2).transform.position = new Vector3(100f, 0f, 60f);
                // Thirty steps at (100, 0, 60) let Player 2 reveal that map cell before the game's
                // save writes his profile.
                w.Run("wait 30\nsave\nwait 2");
                Assert.Contains("Saved Player 2 character 'Bodil'.", w.Log);
                var saved = new PlayerProfile("bodil");
                saved.Load();
                Assert.Equal('1', saved.GetMapData()[35 * Minimap.Size + 38]);     // the map cell of (100, 0, 60), where Player 2 went
                // Kills Player 2 and counts his save lines; a game save while he is dead must add
                // none.
                w.P(2).SetHealth(0f);
                w.Run("wait 2");
                int saves = w.Log.Split('\n').Count(l => l.Contains("Saved Player 2 character 'Bodil'."));
                w.Run("save\nwait 2");
                Assert.Equal(saves, w.Log.Split('\n').Count(l => l.Contains("Saved Player 2 character 'Bodil'.")));
            }
        }

        [Fact]
        public void While_joined_the_check_runs_every_second_and_reports_input_reaching_the_other_players_hotbar()
        {
            using (var w = new TestWorld())
            {
                // Seventy steps, a little over one second at about 1/60 s a step, so at least one
                // check has logged before counting.
                w.Run(Scripts.JoinGuest + "\nwait 70");
                int checks = w.Log.Split('\n').Count(l => l.Contains("[check] OK"));
                w.Run("pad1:Y\nwait 70");                                   // what the check reports changes within a second
                Assert.True(w.Log.Split('\n').Count(l => l.Contains("[check] OK")) > checks);
                // Runs Player 2's hotbar use inside Player 1's context; finally restores the
                // context even if the call throws.
                LocalPlayerManager.Enter(0);
                try { w.P(2).UseHotbarItem(1); }
                finally { LocalPlayerManager.Exit(); }
                // The check must log the crossing, and the item in slot (0, 0) must stay
                // unequipped.
                Assert.Contains("[check] BLOCKED: P1's input tried to use P2's hotbar", w.Log);
                Assert.False(w.P(2).GetInventory().GetItemAt(0, 0).m_equipped);
            }
        }
    }
}
