/*
 * Checks the shared infinite-health and infinite-ammo switches in the hosted game. The switches
 * live as process-wide AppDomain data slots, so every loaded plugin copy reads the same flag. Each
 * test drops into a level, forces the death-screen focus state and presses the bound key through
 * the game runner. It then inspects the flag, the outgoing packets, player health and the ammo
 * stores. Dispose clears both flags and leaves the level after every test, so nothing carries into
 * the next test of the shared "Host" collection. The election test disables the other plugins in
 * config and clears each copy's cached election through reflection, undoing both in a finally
 * block.
 */
using System.Reflection;
using GTFO.API;
using Player;
using SNetwork;
using Xunit;

namespace Tests.Host;

/// <summary>The shared infinite ammo/health switches, run by whichever loaded plugin owns them.</summary>
[Collection("Host")]
public class SharedSetTests(HostFixture host) : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance per test and calls this after each one. The flags are set to
    /// false rather than removed; On reads either as off.
    /// </summary>
    public void Dispose()
    {
        AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteHealth", false);
        AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteAmmo", false);
        host.Game.Run("leave");
    }

    /// <summary>
    /// The `is true` pattern means a missing slot, a null or any non-bool value all read as off;
    /// only a boxed true counts as on.
    /// </summary>
    private static bool On(string key) => AppDomain.CurrentDomain.GetData("WelraDor.GTFO." + key) is true;

    [Fact]
    public void InsertOnTheDeathScreenStopsEveryDamageKindAndTellsTheTeam()
    {
        host.Game.Run("drop");
        var player = PlayerManager.GetLocalPlayerAgent()!;
        host.Game.Run("press Insert");
        Assert.False(On("InfiniteHealth")); // only on the death screen
        // The Dead focus state is forced directly instead of killing the player, so the health
        // checked below is the player's untouched value.
        FocusStateManager.ChangeState(eFocusState.Dead);
        // Remembers how many packets were already sent, so the Skip below looks only at traffic
        // caused by this key press.
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("press Insert");
        Assert.True(On("InfiniteHealth"));
        Assert.Contains("Infinite health: ON for the whole team", GuiManager.PlayerLayer!.m_gameEventLog.Items);
        // Single throws when the press sent no state packet, or more than one, under this event
        // name. The test therefore also pins exactly one broadcast.
        var state = SNet_Transport.Sent.Skip(sent).Select(p => NetworkAPI.Unpack(p.Bytes)).Single(p => p.EventName == "WelraDor.GTFO.InfiniteToggles.State.v2");
        Assert.Equal(1, state.Payload[4]); // Flags: health
        // Gathers every public method on Dam_PlayerDamageLocal whose name starts with "Receive".
        // The count of 15 fails the test when a game update adds or removes a damage entry point,
        // so a new kind cannot go unchecked.
        var kinds = typeof(Dam_PlayerDamageLocal).GetMethods().Where(m => m.Name.StartsWith("Receive")).ToList();
        Assert.Equal(15, kinds.Count);
        foreach (var kind in kinds)
        {
            // Parameterless Receive methods are invoked with null arguments; every other one gets
            // a single boxed 5f. After each call health must still read 25.
            kind.Invoke(player.Damage, kind.GetParameters().Length == 0 ? null : new object[] { 5f });
            Assert.Equal(25f, player.Damage.Health);
        }
        // A second Insert switches health off again. One bullet of 5 then takes health from 25 to
        // 20, proving the block is lifted.
        host.Game.Run("press Insert");
        ((Dam_PlayerDamageLocal)player.Damage).ReceiveBulletDamage(5f);
        Assert.Equal(20f, player.Damage.Health);
    }

    [Fact]
    public void DeleteRefillsReservesAndTheWieldedClipAndAmmoIsNeverSpent()
    {
        host.Game.Run("drop");
        var player = PlayerManager.GetLocalPlayerAgent()!;
        var storage = PlayerBackpackManager.LocalBackpack!.AmmoStorage;
        // The first bot's backpack is checked too, so the refill must reach every player's storage
        // and not only the local one.
        var bot = PlayerManager.PlayerAgentsInLevel.First(a => a.Owner.IsBot);
        PlayerBackpackManager.TryGetBackpack(bot.Owner, out var botPack);
        // Reserves, the bot's special ammo, the clip and the sentry are all set below full first,
        // so each assertion after the key press shows a real refill.
        storage.SetAmmo(AmmoType.Standard, 10f);
        botPack!.AmmoStorage.SetAmmo(AmmoType.Special, 5f);
        var weapon = (Gear.BulletWeapon)player.Inventory.WieldedItem!;
        weapon.SetCurrentClip(3);
        var sentry = SentryGunInstance.Spawn(new UnityEngine.Vector3(0, 0, 5), UnityEngine.Quaternion.identity, null);
        sentry.Ammo = 10f;
        FocusStateManager.ChangeState(eFocusState.Dead);
        host.Game.Run("press Delete");
        host.Game.Run("wait 0.6");
        Assert.Equal(sentry.AmmoMaxCap, sentry.Ammo);
        Assert.True(On("InfiniteAmmo"));
        // Both reserve types are expected at 100 after the refill, and the wielded clip at its
        // ClipSize.
        Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
        Assert.Equal(100f, botPack.AmmoStorage.SpecialAmmo.AmmoInPack);
        Assert.Equal(weapon.ClipSize, weapon.GetCurrentClip());
        // With the switch on, spending 10 standard ammo and 3 special bullets leaves both packs at
        // 100. This covers the float spend path and the bullet-count spend path.
        storage.UpdateAmmoInPack(AmmoType.Standard, -10f);
        storage.UpdateBulletsInPack(AmmoType.Special, -3);
        Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
        Assert.Equal(100f, storage.SpecialAmmo.AmmoInPack);
    }

    /// <summary>
    /// With every other family plugin switched off in its .cfg, the election (run afresh, as in a process started so)
    /// falls to CrashTestDummies' own copy, and that copy's Insert on the death screen switches infinite health.
    /// </summary>
    [Fact]
    public void AloneSwitchedOnCrashTestDummiesOwnsTheSwitches()
    {
        // GUIDs of the other plugins that carry their own copy of the shared switches.
        string[] others = { "WelraDor.GTFO.EZ", "WelraDor.GTFO.EZ.AbsurdWeapons", "WelraDor.GTFO.EZ.AbsurdMoves", "WelraDor.GTFO.EZ.AbsurdItems" };
        host.Game.Run("drop");
        try
        {
            // Each is turned off through section "0. Mod", key "Enabled" of its config.
            foreach (var guid in others) host.Set(guid, "0. Mod", "Enabled", false);
            // The election is decided once per process, so without this call the earlier owner
            // would stay in place despite the config change.
            Reelect();
            FocusStateManager.ChangeState(eFocusState.Dead);
            host.Game.Run("press Insert");
            Assert.True(On("InfiniteHealth"));
            // Each plugin assembly has its own SharedOwner type, so the private static IsOwner is
            // read from CrashTestDummies' copy specifically.
            Assert.Equal(true, SharedOwner(typeof(GTFO.CrashTestDummies.Plugin))!.GetProperty("IsOwner", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
        }
        finally
        {
            // Runs even when an assertion fails: every plugin is re-enabled and a fresh election
            // runs, so later tests see the usual owner.
            foreach (var guid in others) host.Set(guid, "0. Mod", "Enabled", true);
            Reelect();
        }
    }

    /// <summary>
    /// Looks the type up by full name in the plugin's own assembly and returns null when that
    /// assembly has none.
    /// </summary>
    private static Type? SharedOwner(Type plugin) => plugin.Assembly.GetType("WelraDor.GTFO.Shared.SharedOwner");

    /// <summary>Forgets each copy's election, decided once a process, so the next frame elects again.</summary>
    private void Reelect()
    {
        // The null-conditional skips plugins without the type. The `!` on GetField throws if a
        // copy has the type but not the _isOwner field.
        foreach (var plugin in host.Plugins)
            SharedOwner(plugin.GetType())?.GetField("_isOwner", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
