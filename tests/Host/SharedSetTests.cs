using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using Player;
using SNetwork;
using Xunit;

namespace Tests.Host;

/// <summary>The shared infinite ammo/health switches, run by whichever loaded plugin owns them.</summary>
[Collection("Host")]
public class SharedSetTests(HostFixture host) : IDisposable
{
    public void Dispose()
    {
        AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteHealth", false);
        AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteAmmo", false);
        host.Game.Run("leave");
    }

    private static bool On(string key) => AppDomain.CurrentDomain.GetData("WelraDor.GTFO." + key) is true;

    [Fact]
    public void InsertOnTheDeathScreenStopsEveryDamageKindAndTellsTheTeam()
    {
        host.Game.Run("drop");
        var player = PlayerManager.GetLocalPlayerAgent()!;
        host.Game.Run("press Insert");
        Assert.False(On("InfiniteHealth")); // only on the death screen
        FocusStateManager.ChangeState(eFocusState.Dead);
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("press Insert");
        Assert.True(On("InfiniteHealth"));
        Assert.Contains("Infinite health: ON for the whole team", GuiManager.PlayerLayer!.m_gameEventLog.Items);
        var state = SNet_Transport.Sent.Skip(sent).Select(p => NetworkAPI.Unpack(p.Bytes)).Single(p => p.EventName == "WelraDor.GTFO.InfiniteToggles.State.v2");
        Assert.Equal(1, state.Payload[4]); // Flags: health
        var kinds = typeof(Dam_PlayerDamageLocal).GetMethods().Where(m => m.Name.StartsWith("Receive")).ToList();
        Assert.Equal(15, kinds.Count);
        foreach (var kind in kinds)
        {
            kind.Invoke(player.Damage, kind.GetParameters().Length == 0 ? null : new object[] { 5f });
            Assert.Equal(25f, player.Damage.Health);
        }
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
        var bot = PlayerManager.PlayerAgentsInLevel.First(a => a.Owner.IsBot);
        PlayerBackpackManager.TryGetBackpack(bot.Owner, out var botPack);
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
        Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
        Assert.Equal(100f, botPack.AmmoStorage.SpecialAmmo.AmmoInPack);
        Assert.Equal(weapon.ClipSize, weapon.GetCurrentClip());
        storage.UpdateAmmoInPack(AmmoType.Standard, -10f);
        storage.UpdateBulletsInPack(AmmoType.Special, -3);
        Assert.Equal(100f, storage.StandardAmmo.AmmoInPack);
        Assert.Equal(100f, storage.SpecialAmmo.AmmoInPack);
    }

    /// <summary>The election runs over the loaded plugins: alone, CrashTestDummies owns; beside an earlier family plugin, that one does.</summary>
    [Fact]
    public void OwnerIsTheEarliestLoadedFamilyPlugin()
    {
        const string Guid = "WelraDor.GTFO.CrashTestDummies";
        var plugins = IL2CPPChainloader.Instance.Plugins;
        var saved = plugins.ToList();
        var findOwner = typeof(GTFO.CrashTestDummies.Plugin).Assembly.GetType("WelraDor.GTFO.Shared.SharedOwner")!
            .GetMethod("FindOwner", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            plugins.Clear();
            plugins[Guid] = saved.Single(p => p.Key == Guid).Value;
            Assert.True((bool)findOwner.Invoke(null, null)!);
            var sibling = (BasePlugin)Activator.CreateInstance(HostFixture.FreshCopy(typeof(GTFO.CrashTestDummies.Plugin)))!;
            plugins["WelraDor.GTFO.EZ.AbsurdItems"] = new PluginInfo { Instance = sibling };
            Assert.False((bool)findOwner.Invoke(null, null)!);
        }
        finally
        {
            plugins.Clear();
            foreach (var (k, v) in saved) plugins[k] = v;
        }
    }
}
