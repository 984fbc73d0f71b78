/*
 * Runs the fuse of a thrown grenade and the per-frame grenade upkeep. GlowstickGrenadeFuse adds
 * frame time to its age and blinks a light ever faster until the fuse runs out. Explode then shows
 * the effect and applies the blast on the deciding machine, and either despawns the grenade or
 * holds it for a short grace period. Arm resets every field, so a reused grenade starts clean.
 * GrenadeSupply runs HaloGrenade and GrenadePanic upkeep each frame while in a level, and clears
 * both once on leaving it.
 */
namespace GTFO.EZ.AbsurdItems;

using System.Linq;
using GameData;
using Player;
using UnityEngine;

internal sealed class GlowstickGrenadeFuse : MonoBehaviour
{
    internal const string BlinkName = "Blink";
    /// <summary>
    /// How long the master keeps a remote thrower's exploded grenade, counted on age after the
    /// blast.
    /// </summary>
    private const float RemoteThrowerDespawnGraceSeconds = 1.5f;
    private float age;
    private float nextFlash;
    private bool exploded;
    private bool lit;
    private EffectLight? blink;
    internal GrenadeKind Kind;
    /// <summary>
    /// Negative means no despawn is pending; Update only keeps counting after the explosion while
    /// this is set.
    /// </summary>
    private float despawnAt = -1f;

    public GlowstickGrenadeFuse(nint ptr) : base(ptr)
    {
    }

    /// <summary>
    /// Plasma adds the configured stuck time to 1.3 seconds, so a setting of 0.7 gives 2.0; every
    /// other kind uses a fixed 1.8.
    /// </summary>
    private float Fuse =>
        this.Kind == GrenadeKind.Plasma ? 1.3f + Grenades.PlasmaStuckFuseSeconds.Value : 1.8f;

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal void Arm(GrenadeKind kind)
    {
        this.Kind = kind;
        this.age = 0f;
        this.nextFlash = 0f;
        this.despawnAt = -1f;
        this.exploded = false;
        this.lit = false;
        if (this.blink != null)
        {
            this.blink.Intensity = 0f;
        }
        var model = this.transform.Find("GTFO.EZ.AbsurdItems Grenade Model");
        if (model != null)
        {
            model.gameObject.SetActive(true);
        }
    }

    private void Update()
    {
        if (this.exploded)
        {
            if (this.despawnAt < 0f)
            {
                return;
            }
            this.age += Time.deltaTime;
            if (this.age >= this.despawnAt)
            {
                this.despawnAt = -1f;
                this.Despawn();
            }
            return;
        }
        try
        {
            this.age += Time.deltaTime;
            var fuse = this.Fuse;
            if (this.age >= fuse)
            {
                this.Explode();
                return;
            }
            // The light is made on the first live frame and parented to the grenade, so it moves
            // and goes away with it.
            if (this.blink == null)
            {
                var go = new GameObject(BlinkName);
                go.transform.SetParent(this.transform, false);
                this.blink = go.AddComponent<EffectLight>();
                this.blink.Color = HaloGrenade.FlashColor(this.Kind);
                this.blink.Range = 2.5f;
                this.blink.enabled = true;
            }
            var period = Formulas.GrenadeFlashInterval(this.age, fuse);
            if (this.age >= this.nextFlash)
            {
                // The next flash is scheduled one period ahead; the beep is skipped once the
                // period drops to 0.12 seconds or less, so the rapid final flashes stay silent.
                this.nextFlash = this.age + period;
                this.lit = true;
                if (period > 0.12f)
                {
                    CellSound.Post(AK.EVENTS.DEPLOYER_BEEP_TARGET_ACQUIRED, this.transform.position);
                }
            }
            else if (this.lit && this.age >= this.nextFlash - (period * 0.55f))
            {
                // The light is on for the first 45% of each period: a flash at 1.0 with a 0.5
                // period ends at 1.225.
                this.lit = false;
            }
            this.blink.transform.position = this.transform.position + (Vector3.up * 0.1f);
            // Brightness ramps from 3 to 6 as age approaches the fuse.
            this.blink.Intensity = this.lit ? 3f + (3f * Mathf.Clamp01(this.age / fuse)) : 0f;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade fuse failed: {e.Message}");
            // Any fuse error detonates at once, so a grenade never stays live without a timer.
            this.Explode();
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Explode()
    {
        // Guards against a second detonation from the error path.
        if (this.exploded)
        {
            return;
        }
        this.exploded = true;
        var position = this.transform.position;
        Explosion.Show(position, this.Kind);

        var item = this.GetComponent<Item>();
        try
        {
            var thrower = item != null ? item.Owner : null;
            // The blast runs for the local owner's grenade, or on the master when there is no
            // owner; any other case skips it here.
            PlayerAgent? blaster = thrower != null
                ? thrower.IsLocallyOwned ? thrower : null
                : SNetwork.SNet.IsMaster ? PlayerManager.GetLocalPlayerAgent() : null;
            if (blaster != null)
            {
                HaloGrenade.Blast(this.Kind, position, blaster.Cast<Agents.Agent>());
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade blast failed: {e.Message}");
        }

        try
        {
            var thrower = item != null ? item.Owner : null;
            // The master keeps a remote thrower's grenade alive but hidden and dark for the grace
            // period, then Update despawns it.
            if (SNetwork.SNet.IsMaster && thrower != null && !thrower.IsLocallyOwned)
            {
                if (this.blink != null)
                {
                    this.blink.Intensity = 0f;
                }
                var attachedModel = this.transform.Find("GTFO.EZ.AbsurdItems Grenade Model");
                if (attachedModel != null)
                {
                    attachedModel.gameObject.SetActive(false);
                }
                this.despawnAt = this.age + RemoteThrowerDespawnGraceSeconds;
                return;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't hold a client's grenade for its thrower: {e.Message}");
        }
        this.Despawn();
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Despawn()
    {
        var item = this.GetComponent<Item>();
        try
        {
            var replicator = item?.ReplicationWrapper?.Replicator;
            // The master despawns through item replication; in any other case, or if that fails,
            // the object is only deactivated.
            if (SNetwork.SNet.IsMaster && replicator != null)
            {
                ItemReplicationManager.DeSpawn(replicator);
                return;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't despawn a grenade: {e.Message}");
        }
        this.gameObject.SetActive(false);
    }
}

internal sealed class GrenadeSupply : MonoBehaviour
{
    /// <summary>
    /// Remembers the previous frame's state, so the clear-up runs once per exit from a level.
    /// </summary>
    private bool inLevel;

    public GrenadeSupply(nint ptr) : base(ptr)
    {
    }

    private void Update()
    {
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                if (this.inLevel)
                {
                    HaloGrenade.ClearAll();
                    GrenadePanic.Clear();
                }
                this.inLevel = false;
                return;
            }
            this.inLevel = true;
            Grenades.Uncap(PlayerBackpackManager.LocalBackpack?.AmmoStorage?.ConsumableAmmo);
            GrenadePanic.Tick();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade upkeep failed: {e.Message}");
        }
    }
}
