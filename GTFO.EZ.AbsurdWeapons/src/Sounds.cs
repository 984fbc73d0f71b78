using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Configurable sounds for the mod's weapons. The prefixes below skip the game's own fire audio on a
// gun that plays its own sound here instead (laser guns, the lightning gun, the shrink beam, and
// any gun with a configured shot sound).
[HarmonyLib.HarmonyPatch]
internal static class Sounds
{
    // Wwise event names, one per sound; empty means the gun keeps its own sound.
    internal static ConfigEntry<string> PlasmaShot, RailgunShot, GrenadeShot, TentacleShot,
        TentacleBite, LaserLoopStart, LaserLoopStop, LightningLoopStart, LightningLoopStop,
        ShrinkLoopStart, ShrinkLoopStop, ShrinkPop, LightningCrackle, Thunderclap, BannerPlant;

    internal static void Bind(ConfigFile config)
    {
        PlasmaShot = config.Bind("Sounds", "PlasmaShot", "GAUSSPISTOLBODYA3D",
            "Plasma Pistol/Rifle shot: a punchy energy shot (the gauss gun's body layer). Empty = the gun's own sound.");
        RailgunShot = config.Bind("Sounds", "RailgunShot", "GAUSSPISTOLFIRE2D_RANDOM",
            "Railgun shot: a gauss (magnetic) gun's crack. Empty = the sniper's own shot.");
        GrenadeShot = config.Bind("Sounds", "GrenadeShot", "FLAREGUNFIRE",
            "Grenade Pistol/Rifle shot: the flare gun's hollow thump. Empty = the gun's own sound.");
        TentacleShot = config.Bind("Sounds", "TentacleShot", "SNATCHERTENTACLESHOOT",
            "Tentacle Cannon: each tentacle lashing out (a snatcher's tentacle shot). Empty = the gun's own sound.");
        TentacleBite = config.Bind("Sounds", "TentacleBite", "SNATCHERTENTACLEHIT",
            "A tentacle landing its bite.");
        LaserLoopStart = config.Bind("Sounds", "LaserLoopStart", "FREEZERLOOP",
            "Laser beam: a continuous loop at the gun while the trigger is held (the freeze thrower's beam loop).");
        LaserLoopStop = config.Bind("Sounds", "LaserLoopStop", "FREEZERLOOPEND",
            "Laser beam: stops the loop when the beam goes off.");
        LightningLoopStart = config.Bind("Sounds", "LightningLoopStart", "TERMINAL_CREEPY_STATIC_LOOP",
            "Chain Lightning: a crackling electric loop while the stream runs.");
        LightningLoopStop = config.Bind("Sounds", "LightningLoopStop", "TERMINAL_CREEPY_STATIC_STOP",
            "Chain Lightning: stops the loop.");
        ShrinkLoopStart = config.Bind("Sounds", "ShrinkLoopStart", "BIOSCAN_TUBE_EMITTER",
            "Shrink Beam: a continuous emitter-beam hum while the ray runs (the security scan's beam emitter).");
        ShrinkLoopStop = config.Bind("Sounds", "ShrinkLoopStop", "BIOSCAN_TUBE_EMITTER_STOP",
            "Shrink Beam: stops the loop.");
        ShrinkPop = config.Bind("Sounds", "ShrinkPop", "ENEMYWEAKSPOTEXPLODE",
            "Shrink Beam: a shrunk enemy gibbing (shrunk away, or stepped on).");
        LightningCrackle = config.Bind("Sounds", "LightningCrackle", "FLUORESCENT_LIGHT_CRACKLE",
            "An electric crackle where lightning strikes (chain lightning and Mjolnir's pulses), a few times a second.");
        Thunderclap = config.Bind("Sounds", "Thunderclap", "ELEVATOR_THUNDER",
            "Mjolnir's thunderclap on a landed hit.");
        BannerPlant = config.Bind("Sounds", "BannerPlant", "SENTRYGUN_DEPLOY",
            "Planting the Victory Banner.");
    }

    /// <summary>
    /// Maps a gun's persistentID to its configurable shot sound; null means the mod has no shot
    /// sound for that gun.
    /// </summary>
    private static ConfigEntry<string> ShotFor(uint id) =>
        id switch { 1101 or 1105 => PlasmaShot, 1108 => RailgunShot, 1103 => TentacleShot,
            1115 or 1116 => GrenadeShot, _ => null };

    // True when the game's own fire audio should be skipped for this gun. A "2D" shot sound is only
    // played for the local player, so on other players' guns it leaves the game's sound in place.
    private static bool Overridden(BulletWeapon weapon)
    {
        // A gun with no archetype data gets ID 0, which matches no case below, so it keeps the
        // game's audio.
        uint id = weapon.ArchetypeData?.persistentID ?? 0;
        if (LaserGuns.ForGun(id) != null) return true;
        // the lightning gun: its sound is a held loop
        if (id == 1109) return true;
        // the shrink beam: its sound is a held loop too
        if (id == 1119) return true;
        var configured = ShotFor(id);
        // An empty or blank config value hands the gun back its own fire audio.
        if (configured == null || string.IsNullOrWhiteSpace(configured.Value)) return false;
        // A local gun is always overridden; another player's gun is overridden only when the
        // configured event has no "2D", since Play would drop a 2D event for a remote shooter and
        // the shot would otherwise be silent.
        return IsLocalPlayer(weapon) || configured.Value.IndexOf("2D", StringComparison.OrdinalIgnoreCase) < 0;
    }

    private static bool IsLocalPlayer(BulletWeapon weapon)
    {
        var local = Player.PlayerManager.GetLocalPlayerAgent();
        // Compared by native pointer because two managed wrappers can refer to the same game
        // object.
        return weapon.Owner != null && local != null && weapon.Owner.Pointer == local.Pointer;
    }

    /// <summary>
    /// A Harmony prefix returning false skips the original method, so each of these silences one
    /// path of the game's fire audio only when Overridden is true.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerSingleFireAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool SingleFire(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerBurstFireAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool BurstFire(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerBurstFireOneShotAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool BurstOneShot(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerAutoFireStartAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool AutoStart(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerAutoFireEndAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool AutoEnd(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerSyncedBurstFirePerShotAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool SyncedBurst(BulletWeapon __instance) => !Overridden(__instance);

    [HarmonyLib.HarmonyPatch(typeof(BulletWeapon), "TriggerSyncedAutoFirePerShotAudio")]
    [HarmonyLib.HarmonyPrefix]
    private static bool SyncedAuto(BulletWeapon __instance) => !Overridden(__instance);

    // one shot sound per gun per frame: several shots fired in the same frame play it once.
    private static readonly Dictionary<nint, int> lastShotFrame = new();
    /// <summary>
    /// Plays the configured shot sound for a fired gun; a null weapon or blank setting plays
    /// nothing.
    /// </summary>
    internal static void Shot(BulletWeapon weapon, uint id, Vector3 position)
    {
        var configured = ShotFor(id);
        if (weapon == null || configured == null || string.IsNullOrWhiteSpace(configured.Value)) return;
        // Keyed by native pointer, so each gun is limited separately: a second call in the same
        // frame returns without playing.
        if (lastShotFrame.TryGetValue(weapon.Pointer, out int frame) && frame == Time.frameCount) return;
        lastShotFrame[weapon.Pointer] = Time.frameCount;
        // Passing whether the shooter is local lets Play drop a 2D event heard from someone else's
        // gun.
        Play(configured.Value, position, IsLocalPlayer(weapon));
    }

    private static readonly HashSet<string> failed = new();

    // play one of the configured sounds at a position. A "2D" event plays flat for the listener, so
    // it is only played for the local player's own sounds (`local`).
    internal static void Play(string eventName, Vector3 position, bool local = true)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return;
        // The "2D" check is case-insensitive, so "gaussfire2d" counts as well.
        if (!local && eventName.IndexOf("2D", StringComparison.OrdinalIgnoreCase) >= 0) return;
        try
        {
            // The name is trimmed so stray spaces typed in the config still match the event.
            CellSound.Post(eventName.Trim(), position);
        }
        catch (Exception ex)
        {
            // HashSet.Add returns false for a name already logged, so a broken event warns only
            // once per session.
            if (failed.Add(eventName)) // once per sound, not once per shot
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't play sound '{eventName}': {ex.Message}");
        }
    }

    private static readonly Dictionary<string, float> lastPlayed = new();
    internal static void PlayLimited(string key, float interval, string eventName, Vector3 position,
        bool local = true)
    {
        // Example: with interval 0.3, calls at 0.0, 0.2 and 0.35 seconds play at 0.0 and 0.35
        // only. The timer is per key, not per event name.
        if (lastPlayed.TryGetValue(key, out float at) && Time.time - at < interval) return;
        lastPlayed[key] = Time.time;
        Play(eventName, position, local);
    }
}

// One looping sound per key, kept alive while it keeps being touched (e.g. every frame a trigger is
// held). Touching it moves it to the given position. One that stops being touched gets its stop
// event (or a plain stop) and goes.
internal sealed class LoopSounds : MonoBehaviour
{
    private sealed class Loop
    {
        public CellSoundPlayer Player;
        public Vector3 Position;
        public float LastTouch;
        public string StopEvent = "";
    }

    private static readonly Dictionary<string, Loop> loops = new();
    // a loop not touched for this long is stopped
    private const float StopAfter = 0.25f;

    public LoopSounds(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Call every frame the loop should keep playing; a blank start event makes this a no-op, so
    /// that loop never exists.
    /// </summary>
    internal static void Touch(string key, string startEvent, string stopEvent, Vector3 position)
    {
        if (string.IsNullOrWhiteSpace(startEvent)) return;
        try
        {
            // The start event is posted only when the key first appears; later touches just move
            // the existing player.
            if (!loops.TryGetValue(key, out var loop))
            {
                loop = new Loop { Player = new CellSoundPlayer(position), StopEvent = stopEvent };
                loop.Player.Post(startEvent.Trim(), position);
                loops[key] = loop;
            }
            else loop.Player.UpdatePosition(position);
            loop.Position = position;
            loop.LastTouch = Time.time;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't run loop sound '{startEvent}': {ex.Message}");
            // The key is dropped after a failure so the next touch starts over with a new player.
            loops.Remove(key);
        }
    }

    private void Update()
    {
        // Cheap early exit, since this runs every frame even when no loop is playing.
        if (loops.Count == 0) return;
        List<string> done = null;
        foreach (var (key, loop) in loops)
            if (Time.time - loop.LastTouch > StopAfter) (done ??= new()).Add(key);
        if (done == null) return;
        foreach (var key in done)
        {
            var loop = loops[key];
            // Removed before stopping so a failing Stop or Recycle cannot leave the entry behind
            // to retry every frame.
            loops.Remove(key);
            try
            {
                if (!string.IsNullOrWhiteSpace(loop.StopEvent)) loop.Player.Post(loop.StopEvent.Trim(), loop.Position);
                else loop.Player.Stop();
                // Recycle follows either the stop event or the plain stop, so the player is given
                // back in both cases.
                loop.Player.Recycle();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't stop a loop sound: {ex.Message}");
            }
        }
    }
}
