/*
 * Supports a set of modded weapons, mostly railgun and rocket launcher code. ProjectileHits finds
 * the nearest other player along a sphere cast, Formulas holds pure damage and timing math, and
 * GearJson edits gear records as text with regular expressions. Railgun.Fire damages every enemy
 * along its ray, then draws a RailBeam locally and broadcasts a ShotMessage. Remote clients use
 * that message only to redraw the beam and wall sparks, never to deal damage. Each Bind must run
 * before its weapon fires, because the ConfigEntry fields are read directly, and each Init
 * registers the receivers for that weapon's network events.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Enemies;
using GameData;
using GTFO.API;
using WelraDor.GTFO.Shared;
using SNetwork;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    internal static class ProjectileHits
    {
        /// <summary>
        /// Bit mask of both player layers, rebuilt on every read; it limits the sphere cast to
        /// player colliders.
        /// </summary>
        static int PlayerMask => 1 << LayerManager.LAYER_PLAYER_MOVER | 1 << LayerManager.LAYER_PLAYER_SYNCED;

        // The nearest player other than the owner along a sphere cast; a cast that starts inside
        // a player reports the hit at its own origin.
        internal static bool OtherPlayer(Vector3 from, float radius, Vector3 direction, float distance, Player.PlayerAgent owner, out RaycastHit hit)
        {
            // The out value is assigned before the loop, so callers get a default hit when nothing
            // qualifies.
            hit = default;
            bool found = false;
            // Starting at float.MaxValue lets the first valid candidate always win; the loop never
            // relies on the order of the cast results.
            float nearest = float.MaxValue;
            foreach (RaycastHit candidate in Physics.SphereCastAll(from, radius, direction, distance, PlayerMask))
            {
                // Any candidate no nearer than the current best, or one without a collider, is
                // skipped.
                if (candidate.distance >= nearest || candidate.collider == null) continue;
                var player = candidate.collider.GetComponentInParent<Player.PlayerAgent>();
                // Players are compared by native pointer, so the owner's own colliders are
                // excluded whichever managed wrapper the lookup returns.
                if (player == null || player.Pointer == owner.Pointer) continue;
                nearest = candidate.distance;
                hit = candidate;
                // Unity gives a zero distance and a zero point to colliders already overlapping
                // the sphere at the start, so the origin is used as the point instead.
                if (candidate.distance <= 0f) hit.point = from;
                found = true;
            }
            return found;
        }
    }

    internal static class Formulas
    {
        /// <summary>
        /// The leeway scales the threshold: with a full charge of 2 s and leeway 0.9, any hold of
        /// 1.8 s or more counts as full.
        /// </summary>
        internal static bool IsFullCharge(float heldSeconds, float fullChargeSeconds, float leeway)
            => heldSeconds >= fullChargeSeconds * leeway;

        /// <summary>
        /// With a 0.5 s swing and the last burst at 10.0, a hit at 10.3 is false and a hit at 10.5
        /// is true.
        /// </summary>
        internal static bool IsFirstHitOfSwing(float now, float lastBurstTime, float swingSeconds)
            => now - lastBurstTime >= swingSeconds;

        // 1.0 at the blast's center, edgeFraction at the edge (linear).
        internal static float AreaFalloff(float distance, float radius, float edgeFraction)
        {
            // A zero or negative radius means no falloff, and returning here also avoids dividing
            // by zero.
            if (radius <= 0f) return 1f;
            // Distances past the radius clamp to the edge value. Example: radius 5.2, edge 0.33,
            // distance 2.6 gives t 0.5 and a result of 1 - 0.67 × 0.5 = 0.665.
            float t = System.Math.Clamp(distance / radius, 0f, 1f);
            return 1f + (edgeFraction - 1f) * t;
        }

        // Each successive enemy in a chain strike takes falloff^index times the first one's
        // damage.
        internal static float ChainStrikeDamage(float firstDamage, float falloff, int index)
            => firstDamage * MathF.Pow(falloff, index);

        // What the slam deals for an unspent count: the first freeMeters are free, the rest
        // costs per meter.
        internal static float SlamDamage(float unspentMeters, float damagePerMeter, float freeMeters)
            => damagePerMeter > 0 && unspentMeters > freeMeters ? (unspentMeters - freeMeters) * damagePerMeter : 0f;

        // Result cycling. step is ±1; landing off either edge takes the wrapped opposite index.
        internal static int CycleIndex(int current, int step, int count)
        {
            // A count of zero would make the modulo below divide by zero, so it is rejected up
            // front.
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
            // An index outside the range, such as -1 for nothing chosen yet, restarts at the first
            // entry when stepping forward and the last when stepping back.
            if (current < 0 || current >= count) return step > 0 ? 0 : count - 1;
            // Adding count before the second modulo fixes negative sums: current 0, step -1, count
            // 4 gives -1 % 4 = -1, then 3 % 4 = 3.
            return ((current + step) % count + count) % count;
        }

        // Round up so a small pool grows.
        internal static int EnlargedPoolLimit(int originalLimit, float multiplier)
            => System.Math.Max(originalLimit, (int)System.Math.Ceiling(originalLimit * multiplier));

        // The flash interval shrinks from 0.5 s to 0.06 s over the fuse, slowly at first.
        internal static float GrenadeFlashInterval(float age, float fuseSeconds)
        {
            // t is the fraction of the fuse already burnt. A zero or negative fuse jumps straight
            // to the fastest rate.
            float t = fuseSeconds > 0 ? System.Math.Clamp(age / fuseSeconds, 0f, 1f) : 1f;
            // t is squared, so halfway through the fuse the interval is still 0.5 - 0.44 × 0.25 =
            // 0.39 s.
            return 0.5f + (0.06f - 0.5f) * t * t;
        }

        /// <summary>
        /// The bonus rises by perKill for each kill but never passes max: 0.9 + 0.2 with a max of 1
        /// gives 1.
        /// </summary>
        internal static float StealthBonusAfterKill(float bonus, float perKill, float max)
            => System.Math.Min(max, bonus + perKill);

        /// <summary>
        /// A speed of zero or less leaves the timing as it is. Otherwise 1.2 s at speed 1.5 becomes
        /// 0.8 s.
        /// </summary>
        internal static float ScaledTiming(float value, float speed)
            => speed > 0 ? value / speed : value;

        internal static float ClearPathLength(float distance, float height, float approach, float radius, float margin)
        {
            // The margin is always kept clear of the full distance.
            float length = distance - margin;
            // With a noticeable approach, the path also ends where height minus radius is used up.
            // Example: distance 10, height 3, approach 0.5, radius 0.5, margin 0.2 gives min(9.8,
            // 2.5 / 0.5 - 0.2) = 4.8.
            if (approach > 0.0001f) length = System.Math.Min(length, (height - radius) / approach - margin);
            return length;
        }
    }

    /// <summary>
    /// Reads and rewrites gear records as raw JSON text, so fields are found by pattern rather than
    /// by parsing.
    /// </summary>
    internal static class GearJson
    {
        // The game's search fields tag their values - "c" the component, "v" the value.
        internal static string DisplayName(string name) => name + " (!)";

        /// <summary>
        /// Only the first matching pair is read, and null means the component is absent. Digits
        /// only are matched, so a negative value never matches.
        /// </summary>
        internal static uint? Component(string json, int component) // "c": <component>,"v": N
        {
            Match m = Regex.Match(json, $@"""c""\s*:\s*{component}\s*,\s*""v""\s*:\s*(\d+)");
            return m.Success ? uint.Parse(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Component 2 is read as the category id; Rewrite retargets the same component.
        /// </summary>
        internal static uint? CategoryId(string json) => Component(json, 2);

        /// <summary>
        /// Component 1 is read as the fire mode, and 0 stands in when it is absent.
        /// </summary>
        internal static int FireModeId(string json) => (int)(Component(json, 1) ?? 0);

        /// <summary>
        /// Every matching pair is replaced, not just the first. "${1}" is used instead of "$1" so
        /// that a value such as 5 is not read as group 15. A match that runs past one second throws
        /// instead of hanging.
        /// </summary>
        internal static string SetComponent(string json, int component, uint value) // "c": <component>,"v": N
            => Regex.Replace(json, $@"(""c""\s*:\s*{component}\s*,\s*""v""\s*:\s*)\d+",
                             $"${{1}}{value}", default, System.TimeSpan.FromSeconds(1));

        // Retarget a gear record to another category and rename everything user-facing.
        internal static string Rewrite(string json, uint fromCategory, uint toCategory, string name)
        {
            // \b stops category 11 from also matching 110.
            Regex search = new Regex($@"""c""\s*:\s*2\s*,\s*""v""\s*:\s*{fromCategory}\b");
            // Null tells the caller nothing was rewritten.
            if (!search.IsMatch(json)) return null; // not the category we moved
            // Backslashes are escaped first so the ones added for quotes are not doubled again.
            // "$" becomes "$$" because the name is spliced into replacement patterns.
            string escaped = name.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "$$");
            // Only the first category pair is retargeted.
            json = search.Replace(json, $@"""c"":2,""v"":{toCategory}", 1);
            // Every "Name" string field in the record gets the new name.
            json = Regex.Replace(json, @"""Name""\s*:\s*""[^""]*""", "\"Name\":\"" + escaped + "\"");
            // Group 1 keeps the "publicName" prefix, so only the quoted data string is swapped.
            json = Regex.Replace(json, @"(""publicName""\s*:\s*\{\s*""data""\s*:\s*)""[^""]*""", "$1\"" + escaped + "\"");
            return json;
        }
    }

    internal static class Railgun
    {
        /// <summary>
        /// Slug reach in metres, used for the damage ray, the wall ray and the drawn beam end.
        /// </summary>
        internal static ConfigEntry<float> Range;

        const string ShotEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RailShot";
        const float BeamStartAhead = 1.2f; // clear of the camera
        /// <summary>
        /// The lock line runs this far past the first wall hit, capped at Range.
        /// </summary>
        const float LockSlack = 0.2f;

        internal static void Bind(ConfigFile config)
        {
            Range = config.Bind<float>("Railgun", "PenetrationRange", 1000, "Metres the piercing slug reaches, through every enemy and wall on the way.");
        }

        internal static void Init()
        {
            // Receivers only draw the beam and sparks; damage is dealt solely on the firing
            // client.
            RemoteEvents.Register<ShotMessage>(ShotEvent, (_, message) =>
            {
                Vector3 from = new Vector3(message.X, message.Y, message.Z);
                Vector3 to = new Vector3(message.EndX, message.EndY, message.EndZ);
                RailBeam.Spawn(from, to);
                WallSparks(new Vector3(message.EyeX, message.EyeY, message.EyeZ), to);
            });
        }

        /// <summary>
        /// Stores plain floats instead of vectors, so the message carries only primitive fields.
        /// </summary>
        readonly struct ShotMessage
        {
            public readonly float X, Y, Z;
            public readonly float EndX, EndY, EndZ;
            public readonly float EyeX, EyeY, EyeZ;
            public ShotMessage(Vector3 start, Vector3 end, Vector3 eye)
            {
                X = start.x; Y = start.y; Z = start.z;
                EndX = end.x; EndY = end.y; EndZ = end.z;
                EyeX = eye.x; EyeY = eye.y; EyeZ = eye.z;
            }
        }

        internal static void Fire(Player.PlayerAgent owner, Vector3 eye, Vector3 aim, float damage, float staggerMulti, float precisionMulti, uint gearCategoryId)
        {
            // Every damageable limb along the slug, nearest first; each enemy is struck once.
            var hits = new List<RaycastHit>(Physics.RaycastAll(eye, aim, Range.Value, LayerManager.MASK_ENEMY_DAMAGABLE));
            // RaycastAll returns hits in no set order. Sorting nearest first means the limb struck
            // for each enemy is its nearest one.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));

            // Enemies are keyed by native pointer. Add returns false for one already struck, so
            // its farther limbs are skipped.
            var struck = new HashSet<nint>();
            foreach (RaycastHit hit in hits)
            {
                var limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
                EnemyAgent agent = limb?.m_base?.Owner;
                // Colliders without a damage limb, limbs without an owner, and dead enemies are
                // all skipped.
                if (limb == null || agent == null || !agent.Alive) continue;
                if (!struck.Add(agent.Pointer)) continue;
                // Each enemy takes the full damage with no reduction by distance or by how many
                // enemies came before it.
                limb.BulletDamage(
                    damage, owner,
                    hit.point, aim, hit.normal,
                    true, // doKnockback
                    staggerMulti, precisionMulti,
                    gearCategoryId
                );
            }

            // The lock end stops at the first wall, while the visual beam keeps the full
            // configured range.
            float lockEnd = Physics.Raycast(eye, aim, out var wall, Range.Value, LayerManager.MASK_WORLD)
                ? Mathf.Min(Range.Value, wall.distance + LockSlack)
                : Range.Value;
            LockDamage.Line(eye, aim, lockEnd, damage, owner);

            // The drawn beam starts 1.2 m along the aim from the on-screen emitter point instead
            // of at the eye.
            Vector3 start = LaserGuns.ScreenStart(eye, aim, 0.45f) + aim * BeamStartAhead;
            Vector3 end = eye + aim * Range.Value;
            RailBeam.Spawn(start, end);
            // Sparks trace from the eye, not the beam start, and the message carries the eye so
            // remote sparks follow the same ray.
            WallSparks(eye, end);
            NetworkAPI.InvokeEvent(ShotEvent, new ShotMessage(start, end, eye), SNet_ChannelType.GameOrderCritical);
        }

        // Plays the game's own bullet-impact effect where the slug passes through walls.
        static void WallSparks(Vector3 from, Vector3 to)
        {
            // Failures are only logged, so a broken effect never stops Fire or the network
            // handler.
            try
            {
                Vector3 direction = to - from;
                // Every wall along the ray gets an impact effect, not just the first one.
                RaycastHit[] hits = Physics.RaycastAll(from, direction.normalized, direction.magnitude, LayerManager.MASK_WORLD);
                foreach (RaycastHit hit in hits)
                    FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.BulletImpact, hit.point, Quaternion.LookRotation(hit.normal), true);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons railgun sparks failed: {ex.Message}");
            }
        }
    }

    // The railgun's beam: two coiled strands and a short glow.
    internal sealed class RailBeam : MonoBehaviour
    {
        /// <summary>
        /// Lifetime of the beam in seconds; Update destroys it once this is reached.
        /// </summary>
        const float Seconds = 0.8f;
        const float HelixLength = 80f;        // the longest stretch of beam drawn
        const float TurnLength = 2.4f;        // metres of beam per full coil
        const int PointsPerTurn = 12;
        const float Radius = 0.06f;           // how far each strand sweeps off the axis
        const float Width = 0.03f;            // a strand's own thickness

        // Both strands orbit the one axis, so the beam is two lines.
        static readonly Color StrandA = new Color(0.15f, 1f, 0.8f, 0.6f);
        static readonly Color StrandB = new Color(0.05f, 0.6f, 0.65f, 0.6f);
        /// <summary>
        /// One material is created on first use and shared by all strands of all beams.
        /// </summary>
        static Material material;

        LineRenderer strandA, strandB;
        EffectLight glow;
        /// <summary>
        /// Time since spawn; it drives both the fade and the destruction.
        /// </summary>
        float age;

        /// <summary>
        /// Pointer constructor needed for a component type injected into IL2CPP.
        /// </summary>
        public RailBeam(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Hidden from IL2CPP, so this method is callable only from managed code.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        internal static void Spawn(Vector3 start, Vector3 end)
        {
            var go = new GameObject("GTFO.EZ.AbsurdWeapons Rail Beam");
            var beam = go.AddComponent<RailBeam>();

            // Capped by the helix length.
            int points = Mathf.Max(2, Mathf.CeilToInt(Mathf.Min(HelixLength, Vector3.Distance(start, end)) / TurnLength * PointsPerTurn) + 1);
            // The object initializer parents each strand under the beam object, so destroying the
            // beam removes the strands too.
            beam.strandA = NewLine(new GameObject("Strand A") { transform = { parent = go.transform } }, points);
            beam.strandB = NewLine(new GameObject("Strand B") { transform = { parent = go.transform } }, points);
            // Positions are set once here; later frames change only the colors.
            beam.Shape(start, end);

            // Color, Range and Intensity are plain settable properties.
            var lightGo = new GameObject("Glow");
            lightGo.transform.SetParent(go.transform, false);
            // The glow sits 1.5 m along the beam from its start.
            lightGo.transform.position = start + (end - start).normalized * 1.5f;
            beam.glow = lightGo.AddComponent<EffectLight>();
            beam.glow.Color = StrandA;
            beam.glow.Range = 6f;
            beam.glow.Intensity = 6f;
            beam.glow.enabled = true;

            // Must run after glow is assigned, because Fade also sets the glow's intensity.
            beam.Fade(1f);
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        static LineRenderer NewLine(GameObject go, int points)
        {
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = points;
            line.useWorldSpace = true;
            line.numCapVertices = 2; // round ends
            line.startWidth = line.endWidth = Width;
            // Material is created lazily the first time any strand is built.
            if (material == null) material = new Material(Shader.Find("Sprites/Default"));
            line.material = material;
            return line;
        }

        void Update()
        {
            age += Time.deltaTime;
            // Returning right after Destroy skips fading an object already being removed.
            if (age >= Seconds) { Destroy(gameObject); return; }
            try
            {
                // At age 0.4 s, life is 0.5, so the strands' start alpha and the glow intensity
                // both halve, the glow to 3.
                float life = age / Seconds;
                Fade(1f - life);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons rail beam failed: {ex.Message}");
                // On failure the beam destroys itself so a broken beam is not left in the scene.
                Destroy(gameObject);
            }
        }

        // Each strand winds around the emitter-to-target line - frame pinned to world up (or
        // right, when aiming straight up/down).
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        void Shape(Vector3 start, Vector3 end)
        {
            Vector3 axis = (end - start).normalized;
            // The side axis is perpendicular to the beam and to world up.
            Vector3 side = Vector3.Cross(Vector3.up, axis);
            // When aiming straight up or down the cross product nearly vanishes, so world right is
            // used instead.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            side.Normalize();
            // Because side and axis are perpendicular unit vectors, otherSide is already unit
            // length and completes the frame.
            Vector3 otherSide = Vector3.Cross(axis, side);

            // Points sit 0.2 m apart along the ray.
            int points = strandA.positionCount;
            for (int i = 0; i < points; i++)
            {
                // 0.2 m equals TurnLength / PointsPerTurn, so 12 points make each coil and 401
                // points span 80 m.
                float along = i * 0.2f;
                float angle = along / TurnLength * Mathf.PI * 2f;
                Vector3 onAxis = start + axis * along;
                Vector3 offset = side * Mathf.Cos(angle) + otherSide * Mathf.Sin(angle);
                strandA.SetPosition(i, onAxis + offset * Radius);
                // Strand B takes the negated offset, so it stays half a turn opposite strand A.
                strandB.SetPosition(i, onAxis - offset * Radius);
            }
        }

        // Each strand fades out toward its far end; the glow dims along.
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        void Fade(float alpha)
        {
            strandA.startColor = WithAlpha(StrandA, alpha);
            // End colors always have zero alpha, so each strand fades toward its far end whatever
            // alpha is.
            strandA.endColor = WithAlpha(StrandA, 0f);
            strandB.startColor = WithAlpha(StrandB, alpha);
            strandB.endColor = WithAlpha(StrandB, 0f);
            // Intensity tracks alpha from its starting 6, reaching 0 as the beam expires.
            glow.Intensity = 6f * alpha;
        }

        /// <summary>
        /// Scales the color's own alpha, so alpha 1 keeps the strands at 0.6.
        /// </summary>
        static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, color.a * alpha);
    }

    /// <summary>
    /// Marks the class so Harmony applies the prefix declared inside it.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class RocketLauncher
    {
        internal static ConfigEntry<float> Speed, Lifetime, BlastRadius, BlastDamage, BlastEdgeFraction,
            BlastStagger, GunShotDelay;
        internal static ConfigEntry<int> GunClipSize;

        internal static void Bind(ConfigFile config)
        {
            Speed = config.Bind<float>("Rocket Launcher", "LaunchSpeed", 32.7f, "Launch speed along the aim, m/s (Quake 1: 1000 units/s).");
            Lifetime = config.Bind<float>("Rocket Launcher", "Lifetime", 10f, "Seconds a rocket flies before it disappears unexploded if it never hits anything (Quake 1: 10 s auto-remove).");
            BlastRadius = config.Bind<float>("Rocket Launcher", "BlastRadius", 5.2f, "Metres the blast reaches (Quake 1: its 120-damage, half-distance falloff is searched out to 160 units).");
            BlastDamage = config.Bind<float>("Rocket Launcher", "BlastDamage", 110f, "Damage at the blast's center (Quake 1: 110 on a direct hit, 120 at the splash's own center).");
            BlastEdgeFraction = config.Bind<float>("Rocket Launcher", "BlastEdgeFraction", 0.33f, "Share of damage left at the blast's edge (Quake 1's falloff leaves a third at 160 units - same as the Grenade Launcher's).");
            BlastStagger = config.Bind<float>("Rocket Launcher", "BlastStagger", 5f, "Blast stagger multiplier.");
            GunShotDelay = config.Bind<float>("Rocket Launcher", "GunShotDelay", 0.8f, "Seconds between shots (semi-auto; Quake 1: 0.8 s).");
            GunClipSize = config.Bind<int>("Rocket Launcher", "GunClipSize", 5, "Magazine size.");
        }

        const string LaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RocketLaunch";
        const string DetonateEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RocketDetonate";
        /// <summary>
        /// Per-client counter; only its low 24 bits go into a rocket id.
        /// </summary>
        static uint nextId;

        internal static void Init()
        {
            // Remote rockets have no owner and a category of 0.
            RemoteEvents.Register<LaunchMessage>(LaunchEvent, (_, message) =>
                RocketProjectile.Spawn(message.Id, null, new Vector3(message.X, message.Y, message.Z), new Vector3(message.DirX, message.DirY, message.DirZ), 0));
            // Remote clients detonate the rocket with the matching id at the position sent.
            RemoteEvents.Register<DetonateMessage>(DetonateEvent, (_, message) =>
                RocketProjectile.Detonate(message.Id, new Vector3(message.X, message.Y, message.Z)));
        }

        internal static void Launch(Player.PlayerAgent owner, Vector3 position, Vector3 aim, uint gearCategoryId)
        {
            Vector3 direction = aim.normalized;
            // The slot index fills the top 8 bits and the counter the low 24, so slot 2 with count
            // 5 gives 0x02000005. The counter wraps after 16,777,215 launches, and a missing owner
            // counts as slot 0.
            uint id = ((uint)(owner.Owner?.PlayerSlotIndex() ?? 0) << 24) | (++nextId & 0xFFFFFF);
            RocketProjectile.Spawn(id, owner, position, direction, gearCategoryId);
            // The rocket is spawned locally first, then announced so other clients spawn a copy
            // with the same id.
            NetworkAPI.InvokeEvent(LaunchEvent, new LaunchMessage(id, position, direction), SNet_ChannelType.GameOrderCritical);
        }

        // The rocket launcher never aims down its sights.
        [HarmonyLib.HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.UpdateAimInput))]
        [HarmonyLib.HarmonyPrefix]
        static bool NoAiming(FirstPersonItemHolder __instance)
        {
            // Any exception falls back to the game's own aim handling.
            try
            {
                if (!IsRocketLauncher(__instance.WieldedItem)) return true; // the game's flow, untouched
                // Returning false skips the game's UpdateAimInput after clearing the aim trigger,
                // so aiming never starts.
                __instance.ItemAimTrigger = false;
                return false;
            }
            catch (System.Exception) { return true; }
        }

        internal static bool DetonatePressed(Player.PlayerAgent owner)
        {
            // Only the client that owns the player can press detonate.
            if (!owner.IsLocallyOwned) return false;
            Player.PlayerAgent local = Player.PlayerManager.GetLocalPlayerAgent();
            // True only for the local player in first-person focus, holding the rocket launcher,
            // on the frame the fire button goes down.
            return local is not null && local.Pointer == owner.Pointer
                && FocusStateManager.CurrentState == eFocusState.FPS
                && IsRocketLauncher(owner.Inventory?.WieldedItem)
                && InputMapper.GetButtonDownKeyMouse(InputAction.Fire); // attack
        }

        static bool IsRocketLauncher(ItemEquippable item)
        {
            // A zero pointer means the native item is gone, so no further lookup is tried.
            if (item is null || item.Pointer == System.IntPtr.Zero) return false;
            // The weapon is matched by a fixed persistent category id, and any exception counts as
            // no match.
            try { return item.GearCategoryData?.persistentID == 1118u; } catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Sent on the same channel as launches, so other clients can match the id they spawned.
        /// </summary>
        internal static void SendDetonate(uint id, Vector3 position) =>
            NetworkAPI.InvokeEvent(DetonateEvent, new DetonateMessage(id, position), SNet_ChannelType.GameOrderCritical);

        readonly struct LaunchMessage
        {
            public readonly uint Id;
            public readonly float X, Y, Z, DirX, DirY, DirZ;
            public LaunchMessage(uint id, Vector3 position, Vector3 direction)
            {
                Id = id; X = position.x; Y = position.y; Z = position.z; DirX = direction.x; DirY = direction.y; DirZ = direction.z;
            }
        }
        readonly struct DetonateMessage
        {
            public readonly uint Id;
            public readonly float X, Y, Z;
            public DetonateMessage(uint id, Vector3 position)
            {
                Id = id; X = position.x; Y = position.y; Z = position.z;
            }
        }
    }
}
