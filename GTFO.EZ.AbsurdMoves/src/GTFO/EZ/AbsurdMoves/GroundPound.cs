/*
 * Adds a ground pound for the local player: pressing Crouch while airborne and at least MinHeight
 * above the floor starts a slam that forces a fast straight drop with fall damage off. When the
 * player lands on their feet, Land plays sound and debris, and the landing point is broadcast so
 * every teammate replays the same impact. Only the master applies the shockwave push and damage.
 * The game's own fall-damage flag is saved in _gameImmunity when a pound starts. It is restored
 * after a short grace period, or at once by Reset.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GTFO.API;
using GTFO.API.Utilities;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using WelraDor.GTFO.Shared;
using SNetwork;
using Player;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace GTFO.EZ.AbsurdMoves
{
    internal static class GroundPound
    {
        private const string ImpactEvent = "WelraDor.GTFO.EZ.AbsurdMoves.GroundPound";
        /// <summary>
        /// Fall damage stays off for this long after landing, so the game does not register the
        /// hard impact one frame late.
        /// </summary>
        private const float FallDamageGraceSeconds = .5f;
        private const int MaxDebris = 50;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MinHeight;
        internal static ConfigEntry<float> MinSpeed;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> PushDistance;
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Stagger;
        internal static ConfigEntry<int> DebrisCount;
        internal static ConfigEntry<string> ImpactSound;

        private static bool _pounding;
        /// <summary>
        /// Slowest downward speed enforced for the current pound, fixed when it starts.
        /// </summary>
        private static float _speed;
        private const float MaxPoundSeconds = 6f;
        /// <summary>
        /// Zero means no grace is pending; otherwise it is the time at which the saved fall-damage
        /// flag gets put back.
        /// </summary>
        private static float _graceUntil;
        private static float _startedAt;
        /// <summary>
        /// The game's own DisableFallDamageTemporarily value from before the pound, restored once
        /// the pound and its grace are over.
        /// </summary>
        private static bool _gameImmunity;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind<bool>("Ground Pound", "Ground Pound Enabled", true,
                "Turns the ground pound on or off. On: press Crouch in mid-air to slam down at double fall speed, " +
                "taking no fall damage, and land in a shockwave that pushes enemies back. " +
                "Only works high enough above the floor (below).");
            MinHeight = config.Bind<float>("Ground Pound", "Min Height (meters)", 2f,
                "How far above the floor you must be for a ground pound to start.");
            MinSpeed = config.Bind<float>("Ground Pound", "Min Slam Speed (m/s)", 12f,
                "Slowest the slam drops at, even if you were barely falling yet. " +
                "It doubles your fall speed when that's faster.");
            Radius = config.Bind<float>("Ground Pound", "Shockwave Radius (meters)", 5f,
                "How far from where you land the shockwave reaches.");
            PushDistance = config.Bind<float>("Ground Pound", "Pushback Distance (meters)", 4f,
                "How far an enemy right next to you is shoved (less further out).");
            Damage = config.Bind<float>("Ground Pound", "Shockwave Damage", 10f,
                "Damage to each enemy in the shockwave (less further out). 0 = push only.");
            Stagger = config.Bind<float>("Ground Pound", "Shockwave Stagger", 3f,
                "Stagger multiplier of the shockwave's hit.");
            DebrisCount = config.Bind<int>("Ground Pound", "Debris Count", 10,
                "Dust-and-scorch bursts scattered around the landing - a crater, not a single puff. At most 50.");
            ImpactSound = config.Bind<string>("Ground Pound", "Impact Sound", "STINGER_LOW_BOOM",
                "Played on landing (a game sound event name). Empty = silent.");
        }

        internal static void Init()
        {
            // Teammates' impacts are replayed here. The sender's lookup is mapped to their agent,
            // and if no match is found the pounder is null, so the master still pushes enemies but
            // deals no damage.
            RemoteEvents.Register<ImpactMessage>(ImpactEvent, (sender, message) =>
            {
                try
                {
                    Land(new Vector3(message.X, message.Y, message.Z), PlayerFor(sender));
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves teammate's ground pound failed: {ex.Message}");
                }
            });
        }

        internal static bool Active => _pounding;

        internal static void Reset(PlayerLocomotion loc)
        {
            // Nothing to undo means the game's flag is left alone, so an old _gameImmunity value
            // never overwrites it.
            if (!_pounding && _graceUntil <= 0f) return;
            _pounding = false;
            _graceUntil = 0f;
            try
            {
                // The locomotion may already be gone, for example on a level change, so it is
                // checked first and any failure is ignored.
                if (loc != null && !loc.WasCollected) loc.DisableFallDamageTemporarily = _gameImmunity;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Grounded states that count as a real landing; any other non-air state ends the pound
        /// with no shockwave.
        /// </summary>
        private static bool OnFeet(PlayerLocomotion loc)
        {
            PlayerLocomotion.PLOC_State state = loc.m_currentStateEnum;
            return state == PlayerLocomotion.PLOC_State.Stand ||
                   state == PlayerLocomotion.PLOC_State.Crouch ||
                   state == PlayerLocomotion.PLOC_State.Run ||
                   state == PlayerLocomotion.PLOC_State.ClimbLadder ||
                   state == PlayerLocomotion.PLOC_State.Slide;
        }

        internal static void Tick(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            // Grace has expired with no new pound, so the game's original fall-damage setting
            // comes back.
            if (!_pounding && _graceUntil > 0f && Time.time > _graceUntil)
            {
                _graceUntil = 0f;
                loc.DisableFallDamageTemporarily = _gameImmunity;
            }

            if (_pounding)
            {
                if (!Moves.InAir(loc))
                {
                    if (!OnFeet(loc))
                    {
                        Reset(loc);
                        return;
                    }

                    // Pounding is cleared and grace started before Land runs, and the same
                    // captured position is used locally and in the message sent to others.
                    _pounding = false;
                    _graceUntil = Time.time + FallDamageGraceSeconds;
                    Vector3 at = agent.Position;
                    Land(at, agent);
                    NetworkAPI.InvokeEvent(ImpactEvent, new ImpactMessage(at), SNet_ChannelType.GameNonCritical);
                    return;
                }

                // Safety timeout: a pound still airborne after six seconds is cancelled.
                if (Time.time - _startedAt > MaxPoundSeconds)
                {
                    Reset(loc);
                    return;
                }

                Vector3 velocity = loc.m_verticalVelocity;
                // Gravity keeps acting, but Min keeps the speed at least _speed downward. With
                // _speed 12 and velocity.y at -5, the result is -12; at -20 it keeps accelerating.
                velocity.y = Mathf.Min(velocity.y + (Physics.gravity.y * Time.deltaTime), -_speed);
                loc.m_verticalVelocity = velocity;
                // Horizontal motion is cleared so the slam goes straight down.
                loc.m_horizontalVelocity = Vector3.zero;
                loc.DisableFallDamageTemporarily = true;
                // The fall's recorded start point follows the player every frame while pounding.
                Moves.ResetFallStart(agent, loc);
                return;
            }

            // The checks of Mantle.Active here and of GroundPound.Active in Mantle keep the two
            // moves from running together.
            if (!Enabled.Value || Mantle.Active || !Moves.InAir(loc) || !Moves.InPlay) return;
            if (!InputMapper.GetButtonDown.Invoke(InputAction.Crouch, eFocusState.InLevel)) return;
            // The ray starts 0.2 m above the feet and reaches MinHeight below them. With MinHeight
            // 2 it is 2.2 m long, and any world hit means the player is too low to pound.
            if (Physics.Raycast(agent.Position + (Vector3.up * 0.2f), Vector3.down, MinHeight.Value + 0.2f,
                    LayerManager.MASK_WORLD)) return;

            _pounding = true;
            _startedAt = Time.time;
            // Doubles the current fall speed, but never below MinSpeed: falling at 8 m/s gives 16,
            // and falling at 3 m/s gives 12.
            _speed = Mathf.Max(MinSpeed.Value, (-loc.m_verticalVelocity.y) * 2f);
            // During a grace period the flag holds this class's own true value, so the saved
            // original is kept rather than overwritten.
            if (_graceUntil <= 0f) _gameImmunity = loc.DisableFallDamageTemporarily;
            _graceUntil = 0f;
            loc.DisableFallDamageTemporarily = true;
        }

        [HideFromIl2Cpp]
        private static void Land(Vector3 at, Player.PlayerAgent pounder)
        {
            Sounds.Play(ImpactSound.Value, at);
            SpawnDebris(at);
            if (!SNet.IsMaster) return;

            float radius = Radius.Value;
            if (radius <= 0f) return;
            // An enemy has several damageable limb colliders, so its pointer is tracked to hit it
            // once.
            HashSet<nint> seen = new HashSet<nint>();
            Il2CppArrayBase<Collider> hit = Physics.OverlapSphere(at, radius, LayerManager.MASK_ENEMY_DAMAGABLE);
            foreach (Collider collider in hit)
            {
                Dam_EnemyDamageLimb limb = collider.GetComponent<Dam_EnemyDamageLimb>();
                Enemies.EnemyAgent enemy = limb?.m_base?.Owner;
                if (enemy == null || !enemy.Alive || !seen.Add(enemy.Pointer)) continue;

                Vector3 away = enemy.Position - at;
                away.y = 0f;
                // An enemy standing right on the landing point gets a random horizontal direction.
                // The y value is zeroed again because insideUnitSphere has height.
                if (away.sqrMagnitude < 0.01f) away = UnityEngine.Random.insideUnitSphere;
                away.y = 0f;
                // Closeness runs from 1 at the centre to 0 at the edge. With radius 5 and the
                // enemy 1 m away it is 0.8, giving a push of 4 × 0.87 ≈ 3.5 m and damage of 10 ×
                // 0.9 = 9. At the edge the push is 1.4 m and the damage is 5.
                float closeness = Mathf.Clamp01(1f - (away.magnitude / radius));
                away.Normalize();
                PoundPushes.Start(enemy, away, Mathf.Max(0f, PushDistance.Value) * Mathf.Lerp(.35f, 1f, closeness));

                // Damage needs a known pounder as its source, but the push above is applied
                // regardless.
                if (Damage.Value <= 0f || pounder == null) continue;
                try
                {
                    limb.BulletDamage(Damage.Value * Mathf.Lerp(.5f, 1f, closeness), pounder.Cast<Agents.Agent>(),
                        limb.transform.position, away, -away, false, Stagger.Value, 1f, 0);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves ground pound hit failed: {ex.Message}");
                }
            }
        }

        [HideFromIl2Cpp]
        private static void SpawnDebris(Vector3 center)
        {
            try
            {
                FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.HitVFX,
                    center + (Vector3.up * .05f), Quaternion.LookRotation(Vector3.up), true);
                float range = Mathf.Max(1f, Radius.Value * .5f);
                int count = Mathf.Clamp(DebrisCount.Value, 0, MaxDebris);
                for (int i = 0; i < count; i++)
                {
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * range;
                    Vector3 point = Physics.Raycast(center + new Vector3(offset.x, 1f, offset.y), Vector3.down,
                                        out RaycastHit hit, 2.5f, LayerManager.MASK_WORLD)
                        ? hit.point
                        : center + new Vector3(offset.x, 0f, offset.y);
                    FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.HitVFX,
                        point + (Vector3.up * .05f), Quaternion.LookRotation(Vector3.up), true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the in-level agent whose network owner has this lookup, or returns null.
        /// </summary>
        private static Player.PlayerAgent PlayerFor(ulong lookup)
        {
            foreach (Player.PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player != null && player.Owner != null && player.Owner.Lookup == lookup) return player;
            }
            return null;
        }

        /// <summary>
        /// Carries the landing position as three floats for the network event.
        /// </summary>
        private readonly struct ImpactMessage
        {
            public readonly float X, Y, Z;
            public ImpactMessage(Vector3 at) { X = at.x; Y = at.y; Z = at.z; }
        }
    }
}
