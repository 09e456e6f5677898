/*
 * Handles Player 2's character through the game's PlayerProfile, reached mostly by reflection, so
 * most failures end in a log line and a null result. Profiles lists, names and creates profiles.
 * CharacterSlot holds the picker's choice as pending values, turns them into Current on OnJoin,
 * and loads or first-saves that profile onto Player 2 when it spawns. It saves again through
 * SaveP2, which a Harmony postfix runs after the game saves its own profile. A guest gets a
 * throwaway profile that is not saved while it stays a guest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Object = UnityEngine.Object;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace ValheimLocalCoop;

// PlayerProfile's members are reached through reflection, so any of them may
// be missing; every lookup is checked.
static class Profiles
{
    // Default arguments of a method we only know as `params object[]`
    static object[] DefaultArgs(MethodBase m)
    {
        // Each parameter gets its declared default, or the type's zero value or null when it has
        // none, so a static method can be invoked with no known arguments.
        var ps = m.GetParameters();
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            args[i] = ps[i].HasDefaultValue
                ? ps[i].DefaultValue
                : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
        return args;
    }

    public static object Call(object target, string method, params object[] args)
    {
        if (target == null) return null;
        // A null argument is matched as object. If no overload matches those types, lookup falls
        // back to the name alone.
        var argTypes = args.Select(a => a != null ? a.GetType() : typeof(object)).ToArray();
        var m = Refl.Method(target.GetType(), method, argTypes) ?? Refl.Method(target.GetType(), method);
        if (m == null) { SplitScreenPlugin.Log.LogWarning("Method not found: " + target.GetType().Name + "." + method); return null; }
        var ps = m.GetParameters();
        var full = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            full[i] = i < args.Length ? args[i] : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
        return m.Invoke(target, full);
    }

    /// <summary>
    /// Both fall back when the profile is null or the call returns nothing: "?" for the name and an
    /// empty string for the file.
    /// </summary>
    public static string Name(PlayerProfile p) => (p != null ? Call(p, "GetName") as string : null) ?? "?";
    public static string File(PlayerProfile p) => (p != null ? Call(p, "GetFilename") as string : null) ?? "";

    public static List<PlayerProfile> GetAll()
    {
        var result = new List<PlayerProfile>();
        try
        {
            MethodInfo m = null;
            // SaveSystem's method is tried first, found by type name. The same method on
            // PlayerProfile is used when that type or method is not found.
            var saveSystem = AccessTools.TypeByName("SaveSystem");
            if (saveSystem != null) m = Refl.Method(saveSystem, "GetAllPlayerProfiles");
            if (m == null) m = Refl.Method(typeof(PlayerProfile), "GetAllPlayerProfiles");
            if (m == null) { SplitScreenPlugin.Log.LogWarning("Can't list characters (GetAllPlayerProfiles not found)."); return result; }
            // Items that are not PlayerProfile are skipped. If an exception is thrown partway, the
            // profiles already added are still returned.
            if (m.Invoke(null, DefaultArgs(m)) is IEnumerable list)
                foreach (var p in list)
                    if (p is PlayerProfile pp) result.Add(pp);
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Listing characters failed: " + (e.InnerException ?? e).Message); }
        return result;
    }

    /// Every character except the one Player 1 is playing.
    public static List<PlayerProfile> GetAllExceptPlayer1()
    {
        var p1 = "";
        // If Player 1's profile can't be read, p1 stays empty and only profiles with an empty file
        // name are excluded.
        try { if (Game.instance != null) p1 = File(Game.instance.GetPlayerProfile()); }
        catch { }
        return GetAll().Where(p => File(p) != p1).ToList();
    }

    public static PlayerProfile Create(string name, bool quiet = false)
    {
        try
        {
            // The file name keeps only lowercased letters and digits and takes the first free
            // suffix from 2. "Ann Lee" gives "annlee", then "annlee2" and "annlee3" if those are
            // taken. A name with neither falls back to "player2".
            var baseFile = new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (baseFile.Length == 0) baseFile = "player2";
            var taken = new HashSet<string>(GetAll().Select(File));
            var file = baseFile; int n = 2;
            while (taken.Contains(file)) file = baseFile + n++;

            object saveType = null;
            // Borrows the file-source value from Player 1's profile so the new profile gets the
            // same one. It is matched below by exact runtime type.
            try { var f = Refl.Field(typeof(PlayerProfile), "m_fileSource"); if (f != null && Game.instance != null) saveType = f.GetValue(Game.instance.GetPlayerProfile()); } catch { }

            // Uses the first constructor whose first parameter is a string, which receives the
            // file name. Other parameters get the file source when the types match, else defaults.
            var ctor = typeof(PlayerProfile).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(c => { var ps = c.GetParameters(); return ps.Length >= 1 && ps[0].ParameterType == typeof(string); });
            if (ctor == null) { SplitScreenPlugin.Log.LogWarning("PlayerProfile constructor not found."); return null; }
            var ps2 = ctor.GetParameters();
            var args = new object[ps2.Length];
            args[0] = file;
            for (int i = 1; i < ps2.Length; i++)
            {
                if (saveType != null && ps2[i].ParameterType == saveType.GetType()) args[i] = saveType;
                else args[i] = ps2[i].HasDefaultValue ? ps2[i].DefaultValue : (ps2[i].ParameterType.IsValueType ? Activator.CreateInstance(ps2[i].ParameterType) : null);
            }
            var p = (PlayerProfile)ctor.Invoke(args);
            Call(p, "SetName", name);
            if (!quiet) SplitScreenPlugin.Log.LogInfo("New character '" + name + "' (file '" + file + "').");
            return p;
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogError("Creating character failed: " + (e.InnerException ?? e).Message); return null; }
    }
}
/// Player 2's character: a player, or a guest who gets saved nowhere.
static class CharacterSlot
{
    /// <summary>
    /// Current is the profile Player 2 plays; IsGuest marks the throwaway one, so loading and
    /// saving skip it.
    /// </summary>
    public static PlayerProfile Current;
    public static bool IsGuest;

    static PlayerProfile _pending;
    static string _pendingName;
    /// <summary>
    /// True from creating a new profile in OnJoin until its first spawn. That spawn writes P2 into
    /// the profile instead of loading from it.
    /// </summary>
    static bool _isNew;

    public static string DisplayName =>
        (Current == null || IsGuest) ? "Player 2" : Profiles.Name(Current);

    /// <summary>
    /// Either value may be null: a profile picks an existing character, a name picks a new one, and
    /// both null means a guest.
    /// </summary>
    public static void SetPending(PlayerProfile p, string newName) { _pending = p; _pendingName = newName; }

    public static void OnJoin()
    {
        Current = null; _isNew = false; IsGuest = false;
        // A pending name wins over a pending profile. If Create fails, Current stays null with
        // IsGuest false, so spawning applies only the "Player 2" name and costume.
        if (!string.IsNullOrEmpty(_pendingName)) { Current = Profiles.Create(_pendingName); _isNew = Current != null; }
        else if (_pending != null) Current = _pending;
        else { Current = Profiles.Create("Player 2", true); IsGuest = true; }
        // Pending values are consumed, so a later join needs a fresh pick.
        _pending = null; _pendingName = null;
    }

    /// Puts the name on P2's network object and, with the profile's ID, on
    /// the player itself.
    static void ApplyName(Player p2, string name)
    {
        try
        {
            var zn = p2.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid()) zn.GetZDO().Set("playerName", name);
            if (Current != null)
            {
                var id = Profiles.Call(Current, "GetPlayerID");
                var setId = Refl.Method(typeof(Player), "SetPlayerID", new[] { typeof(long), typeof(string) });
                // The ID is set only when GetPlayerID returns a long and the two-argument
                // SetPlayerID exists.
                if (setId != null && id is long) setId.Invoke(p2, new object[] { (long)id, name });
            }
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Setting P2 name failed: " + e.Message); }
    }

    public static void ApplyOnSpawn(Player p2, bool respawn)
    {
        if (p2 == null) return;
        if (Current != null && !IsGuest)
        {
            try
            {
                // A newly created profile is written from P2 and saved on its first spawn; an
                // existing profile is loaded onto P2 instead.
                if (_isNew)
                {
                    Profiles.Call(Current, "SavePlayerData", p2);
                    Profiles.Call(Current, "Save");
                    _isNew = false;
                    SplitScreenPlugin.Log.LogInfo("Saved new character '" + DisplayName + "'.");
                }
                else
                {
                    Profiles.Call(Current, "LoadPlayerData", p2);
                    SplitScreenPlugin.Log.LogInfo("Loaded character '" + DisplayName + "' for Player 2.");
                }
                // On respawn, health is set to the maximum after loading.
                if (respawn)
                {
                    var setHealth = Refl.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
                    if (setHealth != null) setHealth.Invoke(p2, new object[] { p2.GetMaxHealth() });
                }
            }
            catch (Exception e) { SplitScreenPlugin.Log.LogError("Loading P2 character failed: " + (e.InnerException ?? e).Message); }
        }
        // Name and costume are applied even for guests and failed loads, using "Player 2" when
        // there is no saved character.
        ApplyName(p2, DisplayName);
        Costume.LoadFor(p2, DisplayName);
    }

    public static void SaveP2()
    {
        var p2 = LocalPlayerManager.Players[1];
        if (!LocalPlayerManager.Joined || Current == null || IsGuest || p2 == null) return;
        try
        {
            Profiles.Call(Current, "SavePlayerData", p2);
            if (Minimap.instance != null)
            {
                // The map save runs between LocalPlayerManager.Enter(1) and Exit, with Exit in
                // finally so it runs even when the map save throws. A map failure only warns, and
                // the profile save continues.
                LocalPlayerManager.Enter(1);
                try { try { Refl.Method(typeof(Minimap), "SaveMapData")?.Invoke(Minimap.instance, null); }
                      catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Saving the map to Player 2's character failed: " + (e.InnerException ?? e).Message); } }
                finally { LocalPlayerManager.Exit(); }
            }
            Profiles.Call(Current, "Save");
            SplitScreenPlugin.Log.LogInfo("Saved Player 2 character '" + DisplayName + "'.");
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogError("Saving P2 character failed: " + (e.InnerException ?? e).Message); }
    }

    public static void Rename(string name)
    {
        var p2 = LocalPlayerManager.Players[1];
        // Invalid names are ignored without a message.
        if (p2 == null || !CharacterPicker.ValidName(name)) return;
        if (Current == null || IsGuest)
        {
            // A guest or missing profile is replaced by a newly created one, which SaveP2 below
            // saves at once; otherwise the current profile is just renamed.
            var p = Profiles.Create(name.Trim());
            if (p == null) return;
            Current = p; IsGuest = false;
        }
        else
            Profiles.Call(Current, "SetName", name.Trim());
        ApplyName(p2, name.Trim());
        SaveP2();
    }
}
/// Saves P2's character whenever the game saves its own profile, unless P2
/// is dead.
[HarmonyPatch(typeof(Game), "SavePlayerProfile")]
static class SaveProfilePatch
{
    static void Postfix()
    {
        var p2 = LocalPlayerManager.Players[1];
        // Skipped while P2 is dead; SaveP2 itself also skips guests and sessions where P2 hasn't
        // joined.
        if (p2 != null && !p2.IsDead()) CharacterSlot.SaveP2();
    }
}
