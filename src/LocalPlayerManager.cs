using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimLocalCoop;

/// <summary>
/// Keeps the second local player: spawning, respawn, tether and leaving, plus the per-player context
/// (local player, inventory GUI, nameplates, grass, radial menu, camera pose, ZNet reference position)
/// that patched methods enter and exit around the player they advance, chosen via SlotFor().
/// </summary>
internal static class LocalPlayerManager
{
    public const int MaxLocal = 2;

    public static readonly Player[] Players = new Player[MaxLocal];
    public static readonly PlayerController[] Controllers = new PlayerController[MaxLocal];
    public static bool Joined;

    /// <summary>Slot (0 or 1) that owns the shared inventory widget.</summary>
    public static int InventoryOwner;

    /// <summary>Game time at which Player 2 is respawned.</summary>
    public static float RespawnAt;

    public static int ActiveSlot { get; private set; }
    public static int Depth => _stack.Count;

    private static readonly FieldInfo _refPos = Refl.Field(typeof(ZNet), "m_referencePosition");
    private static readonly Stack<Ctx> _stack = new();
    private static bool _spawnedOnce, _deathSaved, _p1Travelling;

    /// <summary>Frame on which an inventory press was taken by a backpack.</summary>
    public static int SkipInventoryGuiFrame = -1;

    /// <summary>Player.TeleportTo(Vector3, Quaternion, bool).</summary>
    internal static readonly MethodInfo TeleportToMethod =
        Refl.Method(typeof(Player), "TeleportTo", typeof(Vector3), typeof(Quaternion), typeof(bool));

    private struct Ctx
    {
        public Player Player;
        public int Slot;
        public bool PoseSwapped;
        public Vector3 Pos;
        public Quaternion Rot;
        public bool InvSwapped;   public InventoryGui Inv;
        public bool NameplatesSwapped; public Component Nameplates;
        public bool GrassSwapped; public Component Grass;
        public object[] RadialPrev;
        public bool RefSaved;     public Vector3 Ref;
    }

    // --- context switch ---------------------------------------------------------------------------------------

    public static void Enter(int slot)
    {
        // The previous local player and slot are saved first so that Exit can restore them; nested
        // Enter calls unwind in LIFO order through the stack.
        var c = new Ctx { Player = Player.m_localPlayer, Slot = ActiveSlot };
        // Point Player.m_localPlayer at the slot's player; Exit restores the previous one.
        if (Players[slot] != null) Player.m_localPlayer = Players[slot];

        if (InvClone.Active)
        {
            c.InvSwapped = true; c.Inv = InventoryGui.instance;
            // Slot 1 gets the cloned GUI and any other slot gets the first one, so a slot outside
            // 0 and 1 is treated as Player 1 here.
            InvClone.SetInstance(slot == 1 ? InvClone.Gui2 : InvClone.Gui1);
        }

        var ui = NameplateCopy.Ui;
        if (ui.Active) { c.NameplatesSwapped = true; c.Nameplates = ui.GetInstance(); ui.SetInstance(slot == 1 ? ui.Copy : ui.Orig); }

        if (GrassCopy.Active) { c.GrassSwapped = true; c.Grass = GrassCopy.GetInstance(); GrassCopy.SetInstance(slot == 1 ? GrassCopy.Copy : GrassCopy.Orig); }

        if (RadialCopy.Active) c.RadialPrev = RadialCopy.SwapTo(slot == 1);

        // Pose the main camera as P2's so code reading the game camera judges P2's aim, not P1's.
        // The pose is restored on Exit.
        if (slot == 1 && SecondaryCamera.Instance != null && GameCamera.instance != null)
        {
            var camT = GameCamera.instance.transform;
            c.PoseSwapped = true; c.Pos = camT.position; c.Rot = camT.rotation;
            camT.SetPositionAndRotation(SecondaryCamera.Instance.transform.position,
                                        SecondaryCamera.Instance.transform.rotation);
        }

        // The ZNet reference position is shared; save it when Player 2's context is entered and restore it
        // on Exit, so Player 2 cannot move it for Player 1. The field is private and is written directly.
        if (slot == 1 && ActiveSlot != 1 && _refPos != null && ZNet.instance != null)
        {
            // A failed read leaves RefSaved false, so Exit does not write back a default position.
            try { c.Ref = (Vector3)_refPos.GetValue(ZNet.instance); c.RefSaved = true; } catch { }
        }

        ActiveSlot = slot;
        // Enter and Exit must be paired. Each Exit pops exactly one Ctx, and an unbalanced Enter
        // leaves a player context active for every later frame.
        _stack.Push(c);
    }

    public static void Exit()
    {
        // An Exit with nothing on the stack does nothing, for example after Leave has cleared the
        // stack.
        if (_stack.Count == 0) return;
        var c = _stack.Pop();
        // A destroyed previous player compares equal to null under Unity's overloaded ==, so a
        // true null is stored in its place.
        Player.m_localPlayer = c.Player != null ? c.Player : null;
        if (c.InvSwapped) InvClone.SetInstance(c.Inv);
        if (c.NameplatesSwapped) NameplateCopy.Ui.SetInstance(c.Nameplates);
        if (c.GrassSwapped) GrassCopy.SetInstance(c.Grass);
        if (c.RadialPrev != null) RadialCopy.Restore(c.RadialPrev);
        if (c.PoseSwapped && GameCamera.instance != null) GameCamera.instance.transform.SetPositionAndRotation(c.Pos, c.Rot);
        if (c.RefSaved && ZNet.instance != null)
        {
            // Writing back the saved value undoes any change made while Player 2's context was
            // active.
            try { _refPos.SetValue(ZNet.instance, c.Ref); } catch { }
        }
        ActiveSlot = c.Slot;
    }

    /// <summary>Enters the slot a driven object belongs to. False when it belongs to no local player.</summary>
    public static bool EnterFor(object instance)
    {
        // Before a second player exists, no context is switched, so the patched game methods run
        // unchanged.
        if (!Joined || Players[1] == null) return false;
        int slot = SlotFor(instance);
        if (slot < 0) return false;
        Enter(slot);
        return true;
    }

    private static int SlotFor(object inst)
    {
        // Unity's == treats destroyed objects as null, so a destroyed player or controller belongs
        // to no slot and gets -1.
        if (inst is Player p && p != null) return p == Players[1] ? 1 : p == Players[0] ? 0 : -1;
        if (inst is PlayerController pc && pc != null) return pc == Controllers[1] ? 1 : pc == Controllers[0] ? 0 : -1;
        // With cloned GUIs, any GUI other than Gui2 counts as slot 0. With one shared widget, the
        // GUI goes to the current owner.
        if (inst is InventoryGui g && g != null) return InvClone.Active ? (g == InvClone.Gui2 ? 1 : 0) : InventoryOwner;
        return -1;
    }

    // --- inventory ownership ----------------------------------------------------------------------------------

    /// <summary>
    /// Handles both players' inventory presses. A press while that player's backpack is open closes the
    /// backpack. While the inventory is visible, a press by a player who does not own it opens that player's
    /// backpack. Otherwise the press decides the owner of the widget; if both press, Player 1 keeps the
    /// widget and Player 2 gets a backpack.
    /// </summary>
    public static void HandleInventoryButtons()
    {
        bool vis = InventoryGui.IsVisible();
        bool p0 = InventoryOpenPressedBy(0);
        bool p1 = InventoryOpenPressedBy(1);

        // A press while this player's backpack is open closes only the backpack.
        bool backpackSwallowed = false;
        // A press used to close a backpack is cleared, so that same press cannot also open or take
        // over the inventory below.
        if (p0 && Backpack.Open[0]) { Backpack.Close(0); p0 = false; backpackSwallowed = true; }
        if (p1 && Backpack.Open[1]) { Backpack.Close(1); p1 = false; backpackSwallowed = true; }

        if (vis)
        {
            if (p0 && InventoryOwner != 0) { Backpack.OpenFor(0); backpackSwallowed = true; }
            if (p1 && InventoryOwner != 1) { Backpack.OpenFor(1); backpackSwallowed = true; }
        }
        else
        {
            // Both at once: Player 1 keeps the widget and Player 2 gets a backpack of his own.
            if (p0 && p1) { Backpack.OpenFor(1); InventoryOwner = 0; } else InventoryOwner = p1 ? 1 : 0;
        }

        // The frame is recorded so the inventory GUI can ignore the same press this frame.
        if (backpackSwallowed) SkipInventoryGuiFrame = Time.frameCount;
    }

    /// <summary>Whether this slot pressed its inventory button this frame: keyboard and mouse through ZInput,
    /// a pad through its bound JoyInventory button or its Y button.</summary>
    private static bool InventoryOpenPressedBy(int slot)
    {
        if (DeviceMap.IsKbm(slot))
        {
            // Inside a context, the input routing would filter ZInput for the active slot, so the
            // keyboard is read only at top level.
            if (_stack.Count != 0) return false; // only read outside any player context
            // Bypass is raised so that the input router lets this read through unfiltered. The
            // finally block lowers it again even when the read throws.
            try { InputRouter.Bypass++; return ZInput.GetButtonDown("Inventory"); }
            catch { return false; }
            finally { InputRouter.Bypass--; }
        }
        int pad = DeviceMap.PadIndex(slot);
        if (pad < 0) return false;
        // Query this pad only, so another pad's press does not count for this slot.
        if (GameBindings.TryQuery("GetButtonDown", "JoyInventory", pad, out bool b) && b) return true;
        // If the bound button was not pressed, the raw pad bit is checked as a fallback.
        return Pads.Down(pad, Pads.Y);
    }

    // --- worldwide state --------------------------------------------------------------------------------------

    /// <summary>Records Player 1 and his controller while no player context is active.</summary>
    public static void TrackPrimary()
    {
        // Inside a context, m_localPlayer may point at Player 2, so nothing is recorded there.
        if (_stack.Count != 0) return;
        var p = Player.m_localPlayer;
        // The check against Players[1] stops Player 2's character from ever being recorded as
        // Player 1.
        if (p != null && p != Players[1])
        {
            // A new Player 1 (first spawn or respawn) gets his saved costume back.
            if (p != Players[0]) Costume.LoadFor(p, p.GetPlayerName());
            Players[0] = p;
            Controllers[0] = p.GetComponent<PlayerController>();
        }
    }

    // --- lifecycle --------------------------------------------------------------------------------------------

    public static void Join(Player p1)
    {
        // _spawnedOnce is reset so that the first spawn after a join is treated as the initial one
        // by CharacterSlot.ApplyOnSpawn.
        Joined = true; RespawnAt = 0f; _spawnedOnce = false;
        CharacterSlot.OnJoin();
        SecondaryCamera.Create();
        SpawnSecondary(p1);
        SplitLayout.ApplyAll();
        SetupUi.BannerUntil = Time.unscaledTime + 7f;
        SplitScreenPlugin.Log.LogInfo("Player 2 joined.  P1=" + DeviceMap.Label(0) + "  P2=" + DeviceMap.Label(1));
    }

    public static void Leave()
    {
        // Player 2's character is saved before it is destroyed further down.
        CharacterSlot.SaveP2();
        P2Build.Reset();
        // Drop the costume while Player 2's character still exists.
        if (Players[1] != null) Costume.Clear(Players[1]);
        AppearanceUi.CloseAll();
        NameEntry.Close(cancelled: true);
        WorldPriority.Restore();
        SplitLayout.Reset();
        // The character is destroyed through ZNetScene so its network object is removed as well.
        if (Players[1] != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(Players[1].gameObject);
        Players[1] = null; Controllers[1] = null;
        SecondaryCamera.Destroy();
        Joined = false; InventoryOwner = 0; RespawnAt = 0f;
        // Any contexts still open are dropped without Exit, so the values they saved are not
        // restored.
        _stack.Clear(); ActiveSlot = 0;
        Backpack.CloseAll();
        SplitScreenPlugin.Log.LogInfo("Player 2 left.");
    }

    public static void SpawnSecondary(Player p1)
    {
        var prefab = Game.instance.m_playerPrefab;
        var pos = Rescue.LandingSpot(p1);
        var prev = Player.m_localPlayer;
        var go = UnityEngine.Object.Instantiate(prefab, pos, p1.transform.rotation);
        // Instantiating a player prefab can make it claim m_localPlayer, so the previous value is
        // put back at once.
        Player.m_localPlayer = prev;

        var p2 = go.GetComponent<Player>();
        Players[1] = p2;
        Controllers[1] = go.GetComponent<PlayerController>();
        RespawnAt = 0f;

        try
        {
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set("playerName", "Player 2");
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Could not name P2: " + e.Message); }

        if (SecondaryCamera.Instance != null) SecondaryCamera.Instance.Target = p2;
        RadialCopy.FixPlayer(p2);
        CharacterSlot.ApplyOnSpawn(p2, _spawnedOnce);
        _spawnedOnce = true;
        // The flag is reset so that the next death of the new character saves it once more.
        _deathSaved = false;
    }

    public static void Tick(Player p1)
    {
        var p2 = Players[1];
        if (p2 == null)
        {
            // Player 2 is respawned only after the delay and only while Player 1 is alive and not
            // teleporting, because the landing spot is taken from Player 1.
            if (Time.time >= RespawnAt && !p1.IsDead() && !p1.IsTeleporting()) SpawnSecondary(p1);
            return;
        }

        if (p2.IsDead())
        {
            // Player 2 is saved once per death, right away, before the character is destroyed.
            if (!_deathSaved) { _deathSaved = true; CharacterSlot.SaveP2(); }
            // A RespawnAt of 0 means no respawn is scheduled. A value already set, for example by
            // RequestRespawnPatch, is kept.
            if (RespawnAt <= 0f) RespawnAt = Time.time + SplitScreenPlugin.RespawnDelay.Value;
            if (Time.time >= RespawnAt)
            {
                ZNetScene.instance.Destroy(p2.gameObject);
                // After this, the branch for a null Player 2 spawns him once RespawnAt has passed.
                Players[1] = null; // respawn happens where P1 is
            }
            return;
        }

        if (p1.IsTeleporting())
        {
            // Remember that Player 1 is travelling; once he arrives, Player 2 is pulled after him if left behind.
            _p1Travelling = true;
            return;
        }
        if (p1.IsDead()) return;

        if (_p1Travelling)
        {
            _p1Travelling = false;
            // Player 2 is pulled only if he was left more than 15 m behind; a shorter gap means he
            // probably travelled too.
            if (Vector3.Distance(p1.transform.position, p2.transform.position) > 15f)
                Rescue.PullToP1("followed Player 1 through a portal");
            return;
        }

        // Never pull while Player 2 is teleporting himself.
        if (p2.IsTeleporting()) return;
        float leash = SplitScreenPlugin.LeashDistance.Value;
        // Squared distances avoid a square root. A leash of 0 or less turns the tether off; with a
        // leash of 50, a squared distance over 2500 pulls Player 2.
        if (leash > 0f && (p2.transform.position - p1.transform.position).sqrMagnitude > leash * leash)
            Rescue.PullToP1("tether " + leash.ToString("F0") + " m");
    }
}
