/*
 * Turns a fully charged release of one melee archetype into a thrown projectile. A Harmony postfix
 * on the weapon's state change records when the charge starts. On release it checks the elapsed
 * time against the animation set's full-charge time, spawns a ThrownHammer locally with an owner,
 * and broadcasts the start point and direction so other clients spawn a copy with no owner. Each
 * ThrownHammer moves itself in Update: outbound until a wall or the reach limit, then homing on
 * the thrower. Only the copy with an owner deals damage and lightning. The config entries are read
 * on every frame, so Bind must run before any throw.
 */
using System;
using BepInEx.Configuration;
using GTFO.API;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    // Releasing a fully charged hammer swing throws it: a copy of the held model flies forward, tumbling end
    // over end, striking enemies and pulsing chain lightning, then flies back to the thrower.
    [HarmonyPatch]
    internal static class MjolnirThrow
    {
        /// <summary>
        /// Each setting is read through .Value on every frame of the flight, so a changed value
        /// takes effect on the hammer already in the air.
        /// </summary>
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> ReturnSpeed;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> SpinDegreesPerSecond;
        internal static ConfigEntry<float> HitRadius;
        internal static ConfigEntry<float> HitDamage;
        internal static ConfigEntry<float> HitStagger;
        internal static ConfigEntry<float> PulseSeconds;
        internal static ConfigEntry<float> PulseRange;
        internal static ConfigEntry<float> PulseDamage;
        internal static ConfigEntry<int> PulseJumps;

        /// <summary>
        /// Passed as the leeway to Formulas.IsFullCharge together with the charged and required
        /// seconds.
        /// </summary>
        private const float FullChargeLeeway = 0.95f;
        /// <summary>
        /// One string serves both to register the receiver in Init and to send in AfterChangeState,
        /// so every client must use the same value.
        /// </summary>
        private const string ThrowEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.MjolnirThrow";

        /// <summary>
        /// Every throw setting goes under the "Mjolnir" section. Only PulseJumps carries an
        /// accepted range (0 to 5); the float settings are bound with no range.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Speed = config.Bind("Mjolnir", "ThrowSpeed", 26f, "The thrown hammer's outbound speed, m/s.");
            ReturnSpeed = config.Bind("Mjolnir", "ThrowReturnSpeed", 32f, "Its speed flying back to you, m/s.");
            Reach = config.Bind("Mjolnir", "ThrowReach", 25f,
                "Metres it flies before turning back (or the first wall).");
            SpinDegreesPerSecond = config.Bind("Mjolnir", "ThrowSpin", 1080f,
                "How fast it tumbles end over end, degrees/second.");
            HitRadius = config.Bind("Mjolnir", "ThrowHitRadius", 0.6f,
                "How wide a swath the flying hammer hits.");
            HitDamage = config.Bind("Mjolnir", "ThrowHitDamage", 20f, "Damage per enemy hit, each way.");
            HitStagger = config.Bind("Mjolnir", "ThrowHitStagger", 4f, "Stagger multiplier per hit.");
            PulseSeconds = config.Bind("Mjolnir", "ThrowPulseSeconds", 0.12f,
                "Seconds between the flying hammer's lightning pulses.");
            PulseRange = config.Bind("Mjolnir", "ThrowPulseRange", 3f,
                "The flying hammer casts chain lightning whenever an enemy is within this many metres of it.");
            PulseDamage = config.Bind("Mjolnir", "ThrowPulseDamage", 6f,
                "Damage of a pulse's first strike.");
            PulseJumps = config.Bind("Mjolnir", "ThrowPulseJumps", 2,
                new ConfigDescription("Chain-lightning jumps per pulse, after the first strike (at most 5).",
                    new AcceptableValueRange<int>(0, 5)));
        }

        /// <summary>
        /// The sender id is turned into the thrower through Knockback.PlayerFor. The hammer is
        /// spawned with a null owner and no model, so it flies and returns using the box fallback,
        /// and its Update never calls Strike.
        /// </summary>
        internal static void Init()
        {
            WelraDor.GTFO.Shared.RemoteEvents.Register<ThrowMessage>(ThrowEvent, delegate (ulong sender, ThrowMessage message)
            {
                ThrownHammer.Spawn(null, Knockback.PlayerFor(sender),
                    new Vector3(message.X, message.Y, message.Z),
                    new Vector3(message.DirX, message.DirY, message.DirZ), null);
            });
        }

        /// <summary>
        /// Time.time when the local charge began, or -1 when no charge is pending. Every release
        /// resets it to -1, so one charge can throw at most once.
        /// </summary>
        private static float chargeStarted = -1f;

        // Starting a charge starts the clock; releasing a swing that was fully charged throws the hammer.
        [HarmonyPatch(typeof(Gear.MeleeWeaponFirstPerson), nameof(Gear.MeleeWeaponFirstPerson.ChangeState))]
        [HarmonyPostfix]
        private static void AfterChangeState(Gear.MeleeWeaponFirstPerson __instance, Gear.eMeleeWeaponState newState)
        {
            try
            {
                // Only the archetype whose persistentID is 1003 throws. The same number is passed
                // on to BulletDamage and ChainLightning.Pulse in Strike.
                GameData.MeleeArchetypeDataBlock data = __instance.MeleeArchetypeData;
                if (data == null || data.persistentID != 1003u)
                {
                    return;
                }

                PlayerAgent owner = __instance.Owner;
                // Remote players' weapons change state here too. Only the local weapon starts a
                // throw, because remote throws arrive through the network event.
                if (owner == null || !owner.IsLocallyOwned)
                {
                    return;
                }

                // Charge starts the instant the game begins charging.
                if (newState == Gear.eMeleeWeaponState.AttackChargeUpLeft
                    || newState == Gear.eMeleeWeaponState.AttackChargeUpRight)
                {
                    chargeStarted = Time.time;
                    return;
                }

                // Only a charge release can throw.
                if (newState != Gear.eMeleeWeaponState.AttackChargeReleaseLeft
                    && newState != Gear.eMeleeWeaponState.AttackChargeReleaseRight)
                {
                    return;
                }

                // A release with no recorded start is ignored.
                if (chargeStarted < 0f)
                {
                    return;
                }

                // The start is cleared before the check, so a short charge also uses it up.
                // Example: charge at t=10.0 and release at t=11.0 give chargedSeconds 1.0, checked
                // against MaxDamageChargeTime with the 0.95 leeway.
                float chargedSeconds = Time.time - chargeStarted;
                chargeStarted = -1f;
                GameData.MeleeAnimationSetDataBlock set = GameData.MeleeAnimationSetDataBlock.GetBlock(data.MeleeAnimationSet);
                // Falls back to one second when the animation set block is missing.
                float requiredCharge = set != null ? set.MaxDamageChargeTime : 1f;
                if (!Formulas.IsFullCharge(chargedSeconds, requiredCharge, FullChargeLeeway))
                {
                    return;
                }

                FPSCamera camera = owner.FPSCamera;
                // At most one local hammer is in flight at a time; LocalInFlight clears when that
                // hammer's GameObject is destroyed.
                if (camera == null || ThrownHammer.LocalInFlight)
                {
                    return;
                }

                Vector3 forward = camera.Forward;
                // Leave from the front of the view, below eye level, never through a wall.
                Vector3 origin = camera.Position + (forward * 0.8f) + (Vector3.down * 0.15f);
                // If world geometry lies between the eye and that point, the start is pulled back
                // to 0.2 m short of the hit along the same line, so the flight doesn't begin
                // inside or behind the wall.
                if (Physics.Linecast(camera.Position, origin, out RaycastHit front, LayerManager.MASK_WORLD))
                {
                    origin = front.point - ((origin - camera.Position).normalized * 0.2f);
                }

                // The local spawn sets the owner, which enables damage, and passes the held weapon
                // so its meshes are copied. The message carries only the start and direction,
                // which is why remote copies get the fallback model.
                ThrownHammer.Spawn(owner, owner, origin, forward, __instance.gameObject);
                NetworkAPI.InvokeEvent(ThrowEvent, new ThrowMessage(origin, forward), SNetwork.SNet_ChannelType.GameOrderCritical);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a throw failure doesn't propagate
                // out of the patched state change.
                Plugin.Logger.LogError($"{Plugin.NAME} Mjolnir throw failed: {ex}");
            }
        }

        /// <summary>
        /// The throw event payload: start point, then direction, as six floats that Init's receiver
        /// rebuilds into two Vector3s.
        /// </summary>
        private readonly struct ThrowMessage
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;
            public readonly float DirX;
            public readonly float DirY;
            public readonly float DirZ;

            public ThrowMessage(Vector3 start, Vector3 direction)
            {
                X = start.x;
                Y = start.y;
                Z = start.z;
                DirX = direction.x;
                DirY = direction.y;
                DirZ = direction.z;
            }
        }
    }

    // The thrown hammer: flies out tumbling, strikes every enemy it passes, casts chain lightning while
    // anything is close, then turns back for the thrower.
    internal sealed class ThrownHammer : MonoBehaviour
    {
        /// <summary>
        /// Non-null only for the local throw. It gates Strike and is cast to the attacking Agent
        /// for damage.
        /// </summary>
        private Player.PlayerAgent owner;
        /// <summary>
        /// The player the hammer flies back to, set on both local and remote copies.
        /// </summary>
        private Player.PlayerAgent thrower;
        /// <summary>
        /// The return target used when the thrower is null or dead.
        /// </summary>
        private Vector3 origin;
        private Vector3 direction;
        private Vector3 spinAxis;
        /// <summary>
        /// Native pointers of enemies already struck on the outbound leg (hitOut) and the return
        /// leg (hitBack). Each enemy takes at most one direct hit per leg, so two per throw.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<IntPtr> hitOut = new System.Collections.Generic.HashSet<IntPtr>();
        private readonly System.Collections.Generic.HashSet<IntPtr> hitBack = new System.Collections.Generic.HashSet<IntPtr>();

        /// <summary>
        /// An injected IL2CPP type needs this pointer constructor. Plugin registers ThrownHammer
        /// with ClassInjector before any spawn.
        /// </summary>
        public ThrownHammer(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Set in Spawn only when an owner is given, and cleared in OnDestroy.
        /// </summary>
        private static ThrownHammer localThrow;
        internal static bool LocalInFlight => localThrow != null;
        private bool returning;
        private float travelled;
        /// <summary>
        /// The age at which the next lightning pulse may fire. It starts at 0, so the first Strike
        /// pulses at once.
        /// </summary>
        private float nextPulse;
        /// <summary>
        /// Seconds since spawn. Drives the pulse timing, the glow flicker and the six-second cutoff
        /// on the way back.
        /// </summary>
        private float age;
        private EffectLight glow;
        private static readonly Color GlowColor = new Color(0.45f, 0.75f, 1f);

        private void OnDestroy()
        {
            // The slot is cleared only if it still holds this hammer, so destroying a remote copy
            // leaves the local flag alone.
            if (localThrow == this) localThrow = null;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        internal static void Spawn(Player.PlayerAgent owner, Player.PlayerAgent thrower, Vector3 start,
            Vector3 direction, GameObject heldModel)
        {
            // The object is placed and faced along the throw before the model is copied under it.
            // The component's fields are filled after AddComponent.
            GameObject gameObject = new GameObject("GTFO.EZ.AbsurdWeapons Thrown Mjolnir");
            gameObject.transform.position = start;
            gameObject.transform.rotation = Quaternion.LookRotation(direction);

            // The held model's geometry, copied off your hand where there is one (remote throws have no
            // local model - a plain box and handle stand in for those).
            CopyModel(heldModel, gameObject.transform);
            ThrownHammer thrown = gameObject.AddComponent<ThrownHammer>();
            thrown.owner = owner;
            thrown.thrower = thrower;
            if (owner != null) localThrow = thrown;
            thrown.origin = start;
            thrown.direction = direction.normalized;
            // The spin axis is horizontal and perpendicular to the flight, giving the end-over-end
            // tumble. For example, direction (0,0,1) gives across (1,0,0). A throw straight up or
            // down makes the cross product near zero, so Vector3.right is used.
            Vector3 across = Vector3.Cross(Vector3.up, thrown.direction);
            thrown.spinAxis = across.sqrMagnitude > 0.001f ? across.normalized : Vector3.right;

            // A flickering glow carried with it.
            GameObject glowObject = new GameObject("Glow");
            // Parented with no world offset, so the light rides at the hammer's position.
            glowObject.transform.SetParent(gameObject.transform, false);
            thrown.glow = glowObject.AddComponent<EffectLight>();
            thrown.glow.Color = GlowColor;
            thrown.glow.Range = 4.0f;
            thrown.glow.Intensity = 4.0f;
            thrown.glow.enabled = true;
        }

        private void Update()
        {
            try
            {
                float step = Time.deltaTime;
                age += step;

                Vector3 from = transform.position;
                Vector3 to;
                if (!returning)
                {
                    // Outbound it moves Speed × deltaTime along a fixed direction. Example: 26 m/s
                    // at 60 fps is about 0.43 m a frame, passing the 25 m reach after about 58
                    // frames.
                    float advance = MjolnirThrow.Speed.Value * step;
                    to = from + (direction * advance);
                    travelled += advance;
                    // A wall stops it and turns it back.
                    if (Physics.Linecast(from, to, out RaycastHit wall, LayerManager.MASK_WORLD))
                    {
                        // It stops 0.2 m short of the wall hit, so the first return step doesn't
                        // start inside geometry.
                        to = wall.point - (direction * 0.2f);
                        returning = true;
                    }
                    else if (travelled >= MjolnirThrow.Reach.Value)
                    {
                        // The reach check comes after the move, so the hammer can pass Reach by up
                        // to one step before it turns.
                        returning = true;
                    }
                }
                else
                {
                    // The home point is 1.3 m above the thrower and is recomputed every frame, so
                    // it follows a moving thrower. It falls back to the launch point when the
                    // thrower is gone or dead.
                    Vector3 home = thrower != null && thrower.Alive
                        ? thrower.Position + (Vector3.up * 1.3f)
                        : origin;
                    Vector3 toward = home - from;
                    float advance = MjolnirThrow.ReturnSpeed.Value * step;
                    // Back in your hand - in range, or after six seconds, whichever first.
                    if (toward.magnitude <= Mathf.Max(advance, 1f) || age > 6.0f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    to = from + (toward.normalized * advance);
                }

                // Remote copies have no owner and only move and glow.
                if (owner != null)
                {
                    // Called before the move with the old and new positions, so the sweep covers
                    // exactly the segment travelled this frame.
                    Strike(from, to);
                }

                transform.position = to;
                // End-over-end tumble.
                transform.Rotate(spinAxis, MjolnirThrow.SpinDegreesPerSecond.Value * step, Space.World);

                // The flicker runs between roughly 3 and 7 intensity as age advances through the
                // noise.
                glow.Intensity = 3.0f + (Mathf.PerlinNoise(age * 20f, 0f) * 4.0f);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"{Plugin.NAME} thrown Mjolnir failed: {ex.Message}");
                // Destroying on error also frees the local throw slot through OnDestroy.
                Destroy(gameObject);
            }
        }

        // Each enemy is hit ONCE per leg (out / back) along the path travelled this frame.
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void Strike(Vector3 from, Vector3 to)
        {
            // A wall stop sets returning before Strike runs in that frame, so hits on that last
            // outbound segment are recorded in hitBack.
            System.Collections.Generic.HashSet<IntPtr> memory = returning ? hitBack : hitOut;
            Vector3 swing = to - from;
            float reach = swing.magnitude;
            // A zero-length step, as when deltaTime is 0, skips the sweep but can still pulse.
            if (reach > 0.0001f)
            {
                var hits = Physics.SphereCastAll(from, MjolnirThrow.HitRadius.Value, swing / reach,
                    reach, LayerManager.MASK_ENEMY_DAMAGABLE);
                foreach (RaycastHit hit in hits)
                {
                    Dam_EnemyDamageLimb limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
                    Enemies.EnemyAgent agent = limb?.m_base?.Owner;
                    // Skips colliders that aren't enemy limbs, dead enemies, and enemies already
                    // hit on this leg. Limbs of one enemy share one agent pointer, so only the
                    // first limb swept is damaged.
                    if (limb == null || agent == null || !agent.Alive || memory.Contains(agent.Pointer))
                    {
                        continue;
                    }
                    // A sweep that starts already overlapping a collider reports a zero point, so
                    // the limb's own position is used instead.
                    Vector3 point = hit.point == Vector3.zero ? limb.transform.position : hit.point;
                    // A wall between the sweep and the enemy - no hits through walls.
                    float along = Mathf.Clamp(Vector3.Dot(point - from, swing / reach), 0f, reach);
                    // Add runs only after the wall test passes, so an enemy screened by a wall
                    // this frame can still be hit later on the same leg.
                    if (Physics.Linecast(from + (swing / reach * along), point, LayerManager.MASK_WORLD)
                        || !memory.Add(agent.Pointer))
                    {
                        continue;
                    }
                    // Damage is applied along the flight direction.
                    limb.BulletDamage(MjolnirThrow.HitDamage.Value, owner.Cast<Agents.Agent>(), point,
                        swing / reach, -swing / reach, false, MjolnirThrow.HitStagger.Value, 1f,
                        1003u);
                }
                // The same segment and damage also go to LockDamage.Line once per frame, whether
                // or not any enemy was hit.
                LockDamage.Line(from, swing / reach, reach, MjolnirThrow.HitDamage.Value, owner.Cast<Agents.Agent>());
            }

            // Chain lightning pulses at a fixed interval, riding the throw both ways.
            if (age < nextPulse)
            {
                return;
            }
            // The next pulse is timed from the current age. At 0.12 s and 60 fps it falls due on
            // about every eighth frame, cast from the hammer's new position.
            nextPulse = age + MjolnirThrow.PulseSeconds.Value;
            ChainLightning.Pulse(owner, to, MjolnirThrow.PulseRange.Value, MjolnirThrow.PulseDamage.Value,
                MjolnirThrow.PulseJumps.Value, 1003u);
        }

        // The model's geometry, copied under a "Model" child of the projectile; a box stand-in when there is
        // no model.
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static void CopyModel(GameObject source, Transform parent)
        {
            Transform model = new GameObject("Model").transform;
            model.SetParent(parent, false);
            // Orientation reads the copied parts, so it must follow the copy.
            CopyParts(source, model);
            OrientEndOverEnd(model);
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static void CopyParts(GameObject source, Transform parent)
        {
            int copied = 0;
            if (source != null)
            {
                Transform sourceRoot = source.transform;
                // Inactive children are included, but parts with no mesh, no renderer or a
                // disabled renderer are skipped.
                foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh == null || renderer == null || !renderer.enabled)
                    {
                        continue;
                    }
                    // The part's placement relative to the source root.
                    Matrix4x4 relative = sourceRoot.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    GameObject part = new GameObject("Part");
                    part.transform.SetParent(parent, false);
                    part.transform.localPosition = relative.GetColumn(3);
                    part.transform.localRotation = relative.rotation;
                    part.transform.localScale = relative.lossyScale;
                    MeshFilter copy = part.AddComponent<MeshFilter>();
                    // The mesh and materials are shared, not cloned.
                    copy.sharedMesh = filter.sharedMesh;
                    MeshRenderer copyRenderer = part.AddComponent<MeshRenderer>();
                    copyRenderer.sharedMaterials = renderer.sharedMaterials;
                    copied++;
                }
            }
            if (copied > 0)
            {
                return;
            }
            // No model available: a box and a handle, so the throw still has a body.
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(parent, false);
            // A 0.18 × 0.18 × 0.32 m head. The cylinder primitive is 2 units tall, so at 0.2 scale
            // the handle is 0.4 m, centred 0.25 m below.
            body.transform.localScale = new Vector3(0.18f, 0.18f, 0.32f);
            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(handle.GetComponent<Collider>());
            handle.transform.SetParent(parent, false);
            handle.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            handle.transform.localScale = new Vector3(0.05f, 0.2f, 0.05f);
        }

        // Measures the mesh's own axes off its bounds and rotates the model so the LONGEST axis - the handle -
        // points up and the longest span perpendicular to it points forward. Then the model is shifted so the
        // spin pivots about its visual centre, wherever the mesh's origin sits.
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static void OrientEndOverEnd(Transform model)
        {
            // Includes the fallback primitives, which carry MeshFilters too.
            var filters = model.GetComponentsInChildren<MeshFilter>(true);
            // Pass 1: the handle is the part with the longest span.
            MeshFilter handle = null;
            Vector3 handleAxis = Vector3.zero;
            float handleLength = 0f;
            // Example: a part with bounds 0.1 × 0.6 × 0.1 beats one at 0.3 × 0.2 × 0.2, so its 0.6
            // m axis becomes the handle.
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                (Vector3 axis, float length) = LongestAxis(model, filter, null);
                if (length > handleLength)
                {
                    handleLength = length;
                    handleAxis = axis;
                    handle = filter;
                }
            }
            if (handle == null)
            {
                return;
            }
            // Pass 2: the head axis is the longest span of the other parts that is not along the handle.
            Vector3 headAxis = Vector3.zero;
            float headLength = 0f;
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null || filter == handle)
                {
                    continue;
                }
                (Vector3 axis, float length) = LongestAxis(model, filter, handleAxis);
                if (length > headLength)
                {
                    headLength = length;
                    headAxis = axis;
                }
            }
            if (headLength <= 0f)
            {
                // A single-mesh model has no other parts, so the head is the handle part's own
                // longest span away from its long axis.
                headAxis = LongestAxis(model, handle, handleAxis).Item1;
            }
            // Strips any remaining handle component, so head and handle are exactly perpendicular
            // for LookRotation.
            headAxis = Vector3.ProjectOnPlane(headAxis, handleAxis);
            if (headAxis.sqrMagnitude < 0.0001f)
            {
                Vector3 perpendicular = Vector3.Cross(handleAxis, Vector3.right);
                headAxis = perpendicular.sqrMagnitude > 0.0001f ? Vector3.Cross(handleAxis, Vector3.right) : Vector3.forward;
            }
            // The rotation taking the handle onto +up and the head axis onto +forward.
            Quaternion align = Quaternion.Inverse(Quaternion.LookRotation(headAxis.normalized, handleAxis.normalized));
            model.localRotation = align;
            // Pivot on the visual centre.
            bool boundsSet = false;
            Bounds bounds = default;
            foreach (MeshFilter filter in filters)
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                Bounds local = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose the minus or plus side on x, y
                    // and z, giving all 8 corners of the mesh's local box.
                    Vector3 point = local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1));
                    Vector3 world = filter.transform.TransformPoint(point);
                    Vector3 aligned = model.parent.InverseTransformPoint(world);
                    if (!boundsSet)
                    {
                        bounds = new Bounds(aligned, Vector3.zero);
                        boundsSet = true;
                    }
                    else
                    {
                        bounds.Encapsulate(aligned);
                    }
                }
            }
            if (boundsSet)
            {
                model.localPosition -= bounds.center;
            }

            Plugin.Logger.LogInfo($"{Plugin.NAME} thrown Mjolnir oriented: handle {handleAxis.normalized} " +
                                  $"({handleLength:0.00} m), head {headAxis.normalized} ({headLength:0.00} m), " +
                                  $"{filters.Length} meshes.");
        }

        // The longest of a part's three size axes, as a direction in the model's frame - and its span - taken
        // off the actual geometry. An optional reference leaves out spans too close to it, so a
        // perpendicular span is found.
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private static (Vector3 axis, float length) LongestAxis(Transform model, MeshFilter filter, Vector3? across)
        {
            // The three size vectors are carried through the part's transform into the model's
            // frame, so the part's own rotation and scale count. If every span is excluded, the
            // result is (zero, 0).
            Vector3 size = filter.sharedMesh.bounds.size;
            (Vector3 axis, float length) best = (Vector3.zero, 0f);
            foreach (Vector3 spanLocal in new[] { Vector3.right * size.x, Vector3.up * size.y, Vector3.forward * size.z })
            {
                Vector3 span = model.InverseTransformVector(filter.transform.TransformVector(spanLocal));
                if (across.HasValue
                    && Mathf.Abs(Vector3.Dot(span.normalized, across.Value.normalized)) > 0.7f)
                {
                    continue;
                }
                if (span.magnitude > best.length)
                {
                    best = (span, span.magnitude);
                }
            }
            return best;
        }
    }
}
