/*
 * Replaces the hit-scan weapon ray of certain guns, picked by archetype persistent id or gear
 * category id, with their own shot, effect or projectile. Patches on the Fire methods of four
 * weapon classes bracket each shot: BeginFire stores the firing archetype and weapon in static
 * fields and, in some cases, the clip count, and EndFire restores the previous archetype and
 * refunds the round. BeforeWeaponRay runs inside that bracket, reads those fields to choose the
 * shot, cancels the default ray and launches the replacement only for a locally owned shooter.
 * Seeker volleys are broadcast as a network event and replayed by OnRemoteShot. Stream guns are
 * stopped at Fire and at their archetype's trigger, shot and start-firing methods.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using GTFO.API;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Guns whose shots leave as seekers, lasers, lightning, rails, shells, rockets or tentacles instead of
    /// a ray. The weapon ray is cancelled and the gun's own shot is sent in its place by the owner only.
    ///
    /// A seeker for another player's shot travels the same way and deals no damage here; only the owner's
    /// seeker damages. Smart seekers lock onto the enemies in the aim's cone, one after another.
    /// </summary>
    [HarmonyPatch]
    internal static class SeekerGuns
    {
        /// <summary>
        /// Clip count taken when an outermost fire begins, or -1 when no refund is pending; EndFire
        /// consumes it and sets it back to -1.
        /// </summary>
        private static int clipBefore = -1;

        /// <summary>
        /// Persistent id of the weapon whose Fire is running, 0 outside any fire; the ray prefix
        /// gets no weapon argument, so it reads this and firingWeapon.
        /// </summary>
        private static uint firingArchetype;
        /// <summary>
        /// Supplies the muzzle and a fallback owner to the ray prefix; cleared only when the
        /// outermost fire ends.
        /// </summary>
        private static Gear.BulletWeapon firingWeapon;
        /// <summary>
        /// Native pointer of the enemy a smart seeker last locked; NextLock moves on to the
        /// candidate after it.
        /// </summary>
        private static nint lastLock;

        /// <summary>
        /// Both registration and sending use this name, so every client must share it.
        /// </summary>
        private const string ShotEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.SeekerShot";

        /// <summary>A seeker volley as sent to teammates; Kind is the seeker's registry id.</summary>
        private readonly struct SeekerShot
        {
            /// <summary>
            /// Resolved with SeekerKind.ForId on the receiving side; an id with no kind drops the
            /// shot there.
            /// </summary>
            public readonly byte Kind;
            /// <summary>
            /// 1 when the Lock fields hold a point, 0 when there is none; OnRemoteShot turns this
            /// back into a nullable Vector3.
            /// </summary>
            public readonly byte Locked;

            public readonly float X, Y, Z;
            public readonly float DirX, DirY, DirZ;

            public readonly float LockX, LockY, LockZ;

            public SeekerShot(byte kind, Vector3 position, Vector3 direction, Vector3? lockPoint)
            {
                Kind = kind;
                (X, Y, Z) = (position.x, position.y, position.z);
                (DirX, DirY, DirZ) = (direction.x, direction.y, direction.z);

                // The nullable lock point is split into this flag and three plain floats.
                Locked = lockPoint.HasValue ? (byte)1 : (byte)0;
                // With no lock the fields are zero, and the receiver ignores them because Locked
                // is 0.
                Vector3 point = lockPoint ?? Vector3.zero;
                (LockX, LockY, LockZ) = (point.x, point.y, point.z);
            }
        }

        internal static void Init()
        {
            // Ties ShotEvent to OnRemoteShot, which replays teammates' seeker volleys.
            RemoteEvents.Register<SeekerShot>(ShotEvent, OnRemoteShot);
        }

        // The shoot paths tell the concrete class they fire through, and "Fire" is on each of them.
        // Prefix and finalizer, the latter so the firing archetype is cleared even when the fire throws.

        [HarmonyPatch(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.Fire))]
        [HarmonyPrefix]
        private static void BeforeBulletFire(Gear.BulletWeapon __instance, out uint __state)
        {
            // __state receives the archetype that was firing before this call, so a Fire running
            // inside another restores the outer id instead of clearing it.
            BeginFire(__instance, out __state);
        }

        [HarmonyPatch(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.Fire))]
        [HarmonyFinalizer]
        private static void AfterBulletFire(Gear.BulletWeapon __instance, uint __state)
        {
            // Receives the same __state the prefix produced.
            EndFire(__instance, __state);
        }

        /// <summary>Stream guns don't fire through Fire.</summary>
        [HarmonyPatch(typeof(Gear.BulletWeapon), nameof(Gear.BulletWeapon.Fire))]
        [HarmonyPrefix]
        private static bool SkipStreamFire(Gear.BulletWeapon __instance)
        {
            // Returning false skips the original Fire for stream guns; the null-conditional turns
            // missing archetype data into id 0 instead of throwing.
            return !FiresAStream(__instance.ArchetypeData?.persistentID ?? 0);
        }

        [HarmonyPatch(typeof(Gear.BulletWeaponSynced), nameof(Gear.BulletWeaponSynced.Fire))]
        [HarmonyPrefix]
        private static bool SkipSyncedStreamFire(Gear.BulletWeaponSynced __instance)
        {
            // Same test on the synced class, whose Fire is patched separately.
            return !FiresAStream(__instance.ArchetypeData?.persistentID ?? 0);
        }

        /// <summary>Guns whose trigger is a stream rather than shots: the lasers and the two lightning guns.</summary>
        internal static bool FiresAStream(uint id)
        {
            // A gun with a LaserGuns entry counts, as do ids 1109 and 1119; BeginFire also mutes
            // the tracer for all of these.
            return LaserGuns.ForGun(id) != null || id == 1109 || id == 1119;
        }

        // A stream gun's archetype runs neither its own trigger, its shots nor its firing start.

        [HarmonyPatch(typeof(Gear.BulletWeaponArchetype), nameof(Gear.BulletWeaponArchetype.Update))]
        [HarmonyPrefix]
        private static bool SkipLaserTrigger(Gear.BulletWeaponArchetype __instance)
        {
            // A false return skips the archetype's Update for stream guns, so the game's trigger
            // handling never runs for them.
            return !IsStreamArchetype(__instance);
        }

        [HarmonyPatch(typeof(Gear.BulletWeaponArchetype), nameof(Gear.BulletWeaponArchetype.OnFireShot))]
        [HarmonyPrefix]
        private static bool SkipLaserShot(Gear.BulletWeaponArchetype __instance)
        {
            return !IsStreamArchetype(__instance);
        }

        /// <summary>BWA_Auto has its own OnFireShot, so it is patched on its own.</summary>
        [HarmonyPatch(typeof(Gear.BWA_Auto), nameof(Gear.BWA_Auto.OnFireShot))]
        [HarmonyPrefix]
        private static bool SkipLaserAutoShot(Gear.BWA_Auto __instance)
        {
            return !IsStreamArchetype(__instance);
        }

        [HarmonyPatch(typeof(Gear.BulletWeaponArchetype), nameof(Gear.BulletWeaponArchetype.OnStartFiring))]
        [HarmonyPrefix]
        private static bool SkipLaserStartFiring(Gear.BulletWeaponArchetype __instance)
        {
            return !IsStreamArchetype(__instance);
        }

        private static bool IsStreamArchetype(Gear.BulletWeaponArchetype archetype)
        {
            try
            {
                // If reading the archetype data throws, the archetype counts as not a stream and
                // the original method runs.
                return FiresAStream(archetype.m_archetypeData?.persistentID ?? 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HarmonyPatch(typeof(Gear.Shotgun), nameof(Gear.Shotgun.Fire))]
        [HarmonyPrefix]
        private static void BeforeShotgunFire(Gear.Shotgun __instance, out uint __state)
        {
            BeginFire(__instance, out __state);
        }

        [HarmonyPatch(typeof(Gear.Shotgun), nameof(Gear.Shotgun.Fire))]
        [HarmonyFinalizer]
        private static void AfterShotgunFire(Gear.Shotgun __instance, uint __state)
        {
            EndFire(__instance, __state);
        }

        [HarmonyPatch(typeof(Gear.BulletWeaponSynced), nameof(Gear.BulletWeaponSynced.Fire))]
        [HarmonyPrefix]
        private static void BeforeSyncedFire(Gear.BulletWeaponSynced __instance, out uint __state)
        {
            BeginFire(__instance, out __state);
        }

        [HarmonyPatch(typeof(Gear.BulletWeaponSynced), nameof(Gear.BulletWeaponSynced.Fire))]
        [HarmonyFinalizer]
        private static void AfterSyncedFire(Gear.BulletWeaponSynced __instance, uint __state)
        {
            EndFire(__instance, __state);
        }

        [HarmonyPatch(typeof(Gear.ShotgunSynced), nameof(Gear.ShotgunSynced.Fire))]
        [HarmonyPrefix]
        private static void BeforeSyncedShotgunFire(Gear.ShotgunSynced __instance, out uint __state)
        {
            BeginFire(__instance, out __state);
        }

        [HarmonyPatch(typeof(Gear.ShotgunSynced), nameof(Gear.ShotgunSynced.Fire))]
        [HarmonyFinalizer]
        private static void AfterSyncedShotgunFire(Gear.ShotgunSynced __instance, uint __state)
        {
            EndFire(__instance, __state);
        }
        
        private static void BeginFire(Gear.BulletWeapon weapon, out uint previous)
        {
            // Nonzero previous means this Fire is nested inside another, so only the outermost
            // call takes the clip count.
            previous = firingArchetype;

            // The refund is only for a locally owned weapon; with infinite ammo on, or for a
            // tentacle gun held by the local player, the clip is recorded for EndFire.
            if (previous == 0 && weapon.Owner != null && weapon.Owner.IsLocallyOwned)
            {
                if (InfiniteAmmo.On || (TentacleCannon.IsTentacleGun(weapon.ArchetypeData?.persistentID ?? 0u) && IsLocalPlayer(weapon.Owner)))
                    clipBefore = weapon.GetCurrentClip();
            }

            // Set even in a nested fire; a weapon without archetype data gives 0.
            firingArchetype = weapon.ArchetypeData?.persistentID ?? 0;
            firingWeapon = weapon;

            // A beam, lightning or rail gun's muzzle tracer is muted.
            if (LaserGuns.ForGun(firingArchetype) != null
                || firingArchetype == 1108 || firingArchetype == 1109 || firingArchetype == 1119)
                LaserGuns.MuteTracer(weapon);

            // Logs only while the tentacle cannon's diagnostic counter is above zero.
            if (TentacleCannon.IsTentacleGun(firingArchetype) && TentacleCannon.DiagnosticShots > 0)
                Plugin.Logger.LogInfo("GTFO.EZ.AbsurdWeapons Tentacle Cannon: Fire() called.");
        }

        /// <summary>Whether the player is the local one.</summary>
        private static bool IsLocalPlayer(Player.PlayerAgent player)
        {
            Player.PlayerAgent local = Player.PlayerManager.GetLocalPlayerAgent();
            // Compares by Pointer, the native object address, rather than by managed reference; no
            // local agent means no match.
            return local != null && local.Pointer == player.Pointer;
        }

        private static void EndFire(Gear.BulletWeapon weapon, uint previous)
        {
            // Restoring instead of zeroing keeps the outer fire's id, and firingWeapon, live after
            // a nested fire ends.
            firingArchetype = previous;
            if (previous == 0) firingWeapon = null;

            // Refunds happen only when the outermost fire ends and a count was taken.
            if (previous == 0 && clipBefore >= 0)
            {
                // For example a clip of 12 that fell to 11 during the fire is set back to 12; if
                // the clip did not drop, nothing is written.
                int lost = clipBefore;
                // Reset before the try, so a refund that throws leaves no stale count for the next
                // fire.
                clipBefore = -1;

                try
                {
                    if (weapon.GetCurrentClip() < lost) InfiniteAmmo.SetClip(weapon, lost);
                }
                catch (Exception ex)
                {
                    // A failed refund is logged and the fire still completes.
                    Plugin.Logger.LogError("GTFO.EZ.AbsurdWeapons couldn't refund a shot: " + ex.Message);
                }
            }
        }

        /// <summary>Replaces the weapon ray of the special guns with their own shot, which only the owner
        /// fires; a seeker volley is also sent to the teammates.</summary>
        [HarmonyPatch(typeof(Weapon), nameof(Weapon.CastWeaponRay),
            new[] { typeof(Transform), typeof(Weapon.WeaponHitData), typeof(Vector3), typeof(int) },
            new[] { ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal })]
        [HarmonyPrefix]
        private static bool BeforeWeaponRay(Transform alignTransform, ref Weapon.WeaponHitData weaponRayData,
            Vector3 originPos, ref bool __result)
        {
            // Records whether the default ray has been cancelled, so the catch knows whether to
            // hand the shot back to the game.
            bool defaultSuppressed = false;
            try
            {
                // The sound plays for every ray, including ones left to the game; outside any
                // patched Fire the gear category id picks the sound.
                Sounds.Shot(firingWeapon, firingArchetype != 0 ? firingArchetype : weaponRayData.gearCategoryId, originPos);

                // Laser guns cancel the ray and fire nothing here; maxRayDist 0 on the ref data
                // and __result false leave the caller with no hit.
                if ((LaserGuns.ForGun(firingArchetype) ?? LaserGuns.ForGun(weaponRayData.gearCategoryId)) != null)
                {
                    defaultSuppressed = true;
                    weaponRayData.maxRayDist = 0f;
                    __result = false;
                    return false;
                }

                if (firingArchetype == 1109 || weaponRayData.gearCategoryId == 1109)
                {
                    defaultSuppressed = true;
                    weaponRayData.maxRayDist = 0f;
                    __result = false;

                    // The hit data's owner comes first, then the firing weapon's owner.
                    Player.PlayerAgent stormOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                    if (stormOwner != null && stormOwner.IsLocallyOwned)
                    {
                        // A fire direction shorter than 0.1 units counts as unset and the
                        // aligner's forward is used.
                        Vector3 fireDir = weaponRayData.fireDir.sqrMagnitude > 0.01f
                            ? weaponRayData.fireDir.normalized
                            : alignTransform.forward;
                        // Only the local owner starts the chain; other clients just drop the ray.
                        ChainLightning.Fire(stormOwner, originPos, fireDir, weaponRayData.damage,
                            weaponRayData.gearCategoryId);
                    }

                    return false;
                }

                // Hands the shot to Railgun.Fire, passing on the ray's damage, stagger and
                // precision multipliers.
                if (firingArchetype == 1108 || weaponRayData.gearCategoryId == 1108)
                {
                    defaultSuppressed = true;
                    weaponRayData.maxRayDist = 0f;
                    __result = false;

                    Player.PlayerAgent shotOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                    if (shotOwner != null && shotOwner.IsLocallyOwned)
                    {
                        Vector3 fireDir = weaponRayData.fireDir.sqrMagnitude > 0.01f
                            ? weaponRayData.fireDir.normalized
                            : alignTransform.forward;
                        Railgun.Fire(shotOwner, originPos, fireDir, weaponRayData.damage,
                            weaponRayData.staggerMulti, weaponRayData.precisionMulti, weaponRayData.gearCategoryId);
                    }

                    return false;
                }

                // The shells and rockets are fired by their owner only.
                if (firingArchetype == 1115 || firingArchetype == 1116
                    || weaponRayData.gearCategoryId == 1115 || weaponRayData.gearCategoryId == 1116)
                {
                    // Ids 1115 and 1116 go to GrenadeLauncher.Launch.
                    defaultSuppressed = true;
                    weaponRayData.maxRayDist = 0f;
                    __result = false;

                    Player.PlayerAgent launcherOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                    if (launcherOwner != null && launcherOwner.IsLocallyOwned)
                    {
                        Vector3 fireDir = weaponRayData.fireDir.sqrMagnitude > 0.01f
                            ? weaponRayData.fireDir.normalized
                            : alignTransform.forward;
                        (Vector3 pos, Vector3 aim) = Barrel.Shot(launcherOwner, firingWeapon?.MuzzleAlign,
                            originPos, fireDir);

                        // The launch starts from Barrel.Shot's muzzle position and corrected aim,
                        // or from the eye when the barrel path is blocked.
                        GrenadeLauncher.Launch(launcherOwner, pos, aim, weaponRayData.gearCategoryId);
                    }

                    return false;
                }

                // Id 1118 follows the same barrel path but goes to RocketLauncher.Launch.
                if (firingArchetype == 1118 || weaponRayData.gearCategoryId == 1118)
                {
                    defaultSuppressed = true;
                    weaponRayData.maxRayDist = 0f;
                    __result = false;

                    Player.PlayerAgent launcherOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                    if (launcherOwner != null && launcherOwner.IsLocallyOwned)
                    {
                        Vector3 fireDir = weaponRayData.fireDir.sqrMagnitude > 0.01f
                            ? weaponRayData.fireDir.normalized
                            : alignTransform.forward;
                        (Vector3 pos, Vector3 aim) = Barrel.Shot(launcherOwner, firingWeapon?.MuzzleAlign,
                            originPos, fireDir);

                        RocketLauncher.Launch(launcherOwner, pos, aim, weaponRayData.gearCategoryId);
                    }
                    return false;
                }

                // Tentacle pellets take their damage from GunInjector.TentacleDamage rather than
                // the ray's damage, and their direction keeps the pellet offset and spread.
                if (TentacleCannon.IsTentacleGun(firingArchetype) || TentacleCannon.IsTentacleGun(weaponRayData.gearCategoryId))
                {
                    defaultSuppressed = true;
                    if (TentacleCannon.DiagnosticShots > 0) Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Tentacle Cannon ray: archetype {firingArchetype}, category {weaponRayData.gearCategoryId}, owner {(weaponRayData.owner != null ? "set" : "null")}.");

                    weaponRayData.maxRayDist = 0f;
                    __result = false;

                    Player.PlayerAgent tentacleOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                    if (tentacleOwner != null && tentacleOwner.IsLocallyOwned)
                        TentacleCannon.FirePellet(tentacleOwner, originPos,
                            PelletDirection(alignTransform, weaponRayData), GunInjector.TentacleDamage.Value, weaponRayData.gearCategoryId);

                    return false;
                }

                // The firing archetype is tried first, then the ray's gear category id.
                SeekerKind kind = SeekerKind.ForGun(firingArchetype)
                                  ?? SeekerKind.ForGun(weaponRayData.gearCategoryId);
                // Guns with no seeker kind keep the game's normal ray.
                if (kind == null) return true;

                defaultSuppressed = true;
                weaponRayData.maxRayDist = 0f;
                __result = false;

                Player.PlayerAgent seekerOwner = weaponRayData.owner ?? firingWeapon?.Owner;
                // A teammate's shot is cancelled here without spawning anything; its seeker
                // arrives from the owner through OnRemoteShot.
                if (seekerOwner == null || !seekerOwner.IsLocallyOwned) return false;

                // Computed from the eye so that the lock search and the barrel correction share
                // one aim that includes spread.
                Vector3 direction = PelletDirection(alignTransform, weaponRayData);
                (Vector3 shotOrigin, Vector3 ghostAim) = Barrel.Shot(seekerOwner, firingWeapon?.MuzzleAlign,
                    originPos, direction);

                Enemies.EnemyAgent lockedEnemy = null;
                // The lock cone is measured from the eye, not from the muzzle.
                if (kind.SmartLock)
                    lockedEnemy = NextLock(kind, originPos, direction);
                // A locked seeker leaves along the eye's direction and homes on the enemy; an
                // unlocked one uses the barrel-corrected aim so it reaches the crosshair point.
                if (lockedEnemy == null) direction = ghostAim;

                SeekerProjectile.Spawn(kind, shotOrigin, direction, seekerOwner, weaponRayData.damage,
                    weaponRayData.staggerMulti, weaponRayData.precisionMulti,
                    weaponRayData.gearCategoryId, 0, lockedEnemy);

                // Teammates get the same origin and direction, plus the locked enemy's aim-target
                // position at firing time instead of the enemy itself.
                NetworkAPI.InvokeEvent(ShotEvent,
                    new SeekerShot(kind.Id, shotOrigin, direction,
                        lockedEnemy != null ? (Vector3?)lockedEnemy.AimTarget.position : null),
                    SNet_ChannelType.GameNonCritical);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("GTFO.EZ.AbsurdWeapons shot failed: " + ex);
                // If the failure came before any cancellation, the game's ray still runs; after
                // one, it stays cancelled so no second shot goes out.
                if (!defaultSuppressed) return true;
                weaponRayData.maxRayDist = 0f;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The enemies in the primary's own cone, the nearest in angle first, rolled one forward from the last lock.
        /// Physics.OverlapSphere is hit with the enemy-damagable mask; the angle picks the targets and the line
        /// of sight keeps locks off the far side of cover.
        /// </summary>
        private static Enemies.EnemyAgent NextLock(SeekerKind kind, Vector3 eye, Vector3 aim)
        {
            // Candidates come sorted by angle from the aim, nearest first.
            List<Enemies.EnemyAgent> candidates = FindLocks(eye, aim, kind.LockConeDegrees, kind.LockRange);
            if (candidates.Count == 0) return null;

            // MaxLocks caps the rotation to that many nearest candidates; a MaxLocks of 0 or less
            // gives no lock.
            int count = Math.Min(candidates.Count, kind.MaxLocks);
            if (count <= 0) return null;

            // With 5 candidates and MaxLocks 3, a last lock at index 2 wraps to index 0; a last
            // lock outside the first three gives -1, which also restarts at 0.
            int index = candidates.FindIndex(0, count, enemy => enemy.Pointer == lastLock);
            Enemies.EnemyAgent next = candidates[(index + 1) % count];

            lastLock = next.Pointer;
            return next;
        }

        /// <summary>Every living enemy damageable in range, within the cone of aim and in sight, nearest in
        /// angle first.</summary>
        internal static List<Enemies.EnemyAgent> FindLocks(Vector3 eye, Vector3 aim, float cone, float range)
        {
            // Pairs each enemy with its angle off the aim, used for sorting.
            List<ValueTuple<Enemies.EnemyAgent, float>> found = new();
            // An enemy has several limb colliders, so this set keeps one entry per enemy.
            HashSet<nint> added = new();

            foreach (Collider collider in Physics.OverlapSphere(eye, range, LayerManager.MASK_ENEMY_DAMAGABLE))
            {
                Dam_EnemyDamageLimb limb = collider.GetComponent<Dam_EnemyDamageLimb>();
                Enemies.EnemyAgent enemy = limb?.m_base?.Owner;
                // Skips colliders with no limb, dead enemies and enemies already added.
                if (enemy == null || !enemy.Alive || !added.Add(enemy.Pointer)) continue;

                Vector3 target = enemy.AimTarget.position;

                // Vector3.Angle returns 0 to 180 degrees off the aim axis, so the cone is a
                // half-angle: a cone of 10 allows 10 degrees either side.
                float angle = Vector3.Angle(aim, target - eye);
                if (angle > cone) continue;

                // Anything on the world mask between eye and aim target blocks the lock.
                if (Physics.Linecast(eye, target, LayerManager.MASK_WORLD)) continue;

                found.Add((enemy, angle));
            }

            // Ascending angle puts the enemy closest to the crosshair first.
            found.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            return found.ConvertAll(pick => pick.Item1);
        }

        /// <summary>
        /// One pellet's direction: the fire direction, or the aligner's forward, turned by the pellet's angular
        /// offset plus a random spread.
        /// </summary>
        private static Vector3 PelletDirection(Transform align, Weapon.WeaponHitData data)
        {
            Vector3 forward = data.fireDir.sqrMagnitude > 0.01f ? data.fireDir.normalized : align.forward;
            // Without an aligner, right is derived from world up and the forward direction.
            Vector3 right = align != null ? align.right : Vector3.Cross(Vector3.up, forward).normalized;
            // Up is rebuilt perpendicular to forward and right, so both turns are about axes
            // square to the shot.
            Vector3 up = Vector3.Cross(forward, right).normalized;

            // A random point in the unit disc scaled by randomSpread gives the spread in degrees
            // on each axis.
            Vector2 spread = UnityEngine.Random.insideUnitCircle * data.randomSpread;
            float angH = data.angOffsetX + spread.x;
            float angV = data.angOffsetY + spread.y;

            // Forward is first pitched about right, where the negated angle makes a positive
            // vertical offset turn upward, then yawed about up.
            return (Quaternion.AngleAxis(angH, up) * Quaternion.AngleAxis(-angV, right) * forward).normalized;
        }

        private static void OnRemoteShot(ulong sender, SeekerShot shot)
        {
            try
            {
                // An id with no matching kind is dropped quietly.
                SeekerKind kind = SeekerKind.ForId(shot.Kind);
                if (kind == null) return;

                // Locked 0 means no lock point, and the zeroed Lock fields are ignored.
                Vector3? lockPoint = shot.Locked == 0? null : new Vector3(shot.LockX, shot.LockY, shot.LockZ);

                // The replay has no owner and zero damage, stagger and precision, so it only shows
                // the seeker; damage is dealt on the owner's side.
                SeekerProjectile.Spawn(kind, new Vector3(shot.X, shot.Y, shot.Z),
                    new Vector3(shot.DirX, shot.DirY, shot.DirZ), null, 0f, 0f, 0f, 0, 0, null, lockPoint);
            }
            catch (Exception ex)
            {
                // A failed replay is logged and nothing more happens.
                Plugin.Logger.LogError("GTFO.EZ.AbsurdWeapons couldn't show a teammate's seeker: " + ex);
            }
        }
    }
}
