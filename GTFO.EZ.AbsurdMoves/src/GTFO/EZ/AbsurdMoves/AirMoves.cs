using BepInEx.Configuration;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>Wall running and the double jump - the two moves of thin air.</summary>
/// <remarks>
/// Wall running: while airborne and beside a wall, a second press of Jump turns into a run along
/// it - you keep no fall pain while you're on it - and a third press kicks off it, given back a
/// double jump.
///
/// The double jump is the game's own jump: when you've left the ground, a second press is the very
/// same state the ordinary jump goes through, so it looks, sounds and lands like one - just in the
/// air. Once per jump; reaching solid ground earns the next one back.
/// </remarks>
internal static class AirMoves
{
	// ---------- config ----------

	internal static ConfigEntry<bool> WallRunEnabled = null!;          // default true
	internal static ConfigEntry<float> WallRunSpeed = null!;           // default 8 m/s
	internal static ConfigEntry<float> WallRunMaxSeconds = null!;      // default 2.5
	internal static ConfigEntry<float> WallRunReach = null!;           // default 1.2 m
	internal static ConfigEntry<float> WallRunSinkSpeed = null!;       // default 0.4 m/s (down)
	internal static ConfigEntry<float> WallJumpUpSpeed = null!;        // default 6 m/s
	internal static ConfigEntry<float> WallJumpPushSpeed = null!;      // default 5 m/s
	internal static ConfigEntry<bool> DoubleJumpEnabled = null!;       // default true
	internal static ConfigEntry<string> BurnLoopSound = null!;         // default FLAMERRESIDUALFIRELOOP
	internal static ConfigEntry<string> BurnLoopStopSound = null!;     // default FLAMERRESIDUALFIRELOOPEND

	/// <summary>A second Jump press counts from this long after the first one.</summary>
	private const float SecondPressAfter = 0.1f;

	/// <summary>No regrab for this long after leaving a wall, so the wall you left doesn't grab
	/// you straight back.</summary>
	private const float WallRegrabDelay = 0.35f;

	/// <summary>Held against the wall while wall running, so the contact doesn't break.</summary>
	private const float WallStick = 0.5f;

	internal static void Bind(ConfigFile config)
	{
		WallRunEnabled = config.Bind("Wall Running", "Wall Running Enabled", true,
				"Turns wall running on or off. On: while in the air next to a wall, press Jump a second time to run along the wall in the direction you're looking. Press Jump again to kick off it.");
		WallRunSpeed = config.Bind("Wall Running", "Wall Run Speed (m/s)", 8f, "How fast you run along the wall.");
		WallRunMaxSeconds = config.Bind("Wall Running", "Wall Run Max Duration (seconds)", 2.5f,
				"Longest a single wall run lasts before you drop off.");
		WallRunReach = config.Bind("Wall Running", "Wall Reach (meters)", 1.2f,
				"How close a wall has to be to start (and keep) a wall run.");
		WallRunSinkSpeed = config.Bind("Wall Running", "Wall Run Sink Speed (m/s)", 0.4f,
				"How fast you slide down the wall while running on it. 0 = level.");
		WallJumpUpSpeed = config.Bind("Wall Running", "Wall Jump Up Speed (m/s)", 6f, "Upward speed when you jump off a wall.");
		WallJumpPushSpeed = config.Bind("Wall Running", "Wall Jump Push Speed (m/s)", 5f, "Speed away from the wall when you jump off it.");
		DoubleJumpEnabled = config.Bind("Double Jump", "Double Jump Enabled", true,
				"Turns the double jump on or off. On: press Jump a second time in the air (away from a wall) to jump again - a whole new jump, the game's own, from wherever you are. Once per jump; kicking off a wall gives it back.");
		BurnLoopSound = config.Bind("Air Move Sounds", "Burn Loop Sound", "FLAMERRESIDUALFIRELOOP",
				"A small burning loop while wall running (a game sound event name). Empty = silent.");
		BurnLoopStopSound = config.Bind("Air Move Sounds", "Burn Loop Stop Sound", "FLAMERRESIDUALFIRELOOPEND", "Stops the burn loop.");
	}

	/// <summary>Map unload / relog: no half-finished run carries into the next map.</summary>
	internal static void Reset()
	{
		_airborneSince = -1f;
		_doubleJumpUsed = false;
		_wallRunning = false;
		_wallRegrabAt = 0;
	}

	// ---------- the per-update pass ----------

	private static float _airborneSince = -1f;
	private static bool _doubleJumpUsed;

	private static bool _wallRunning;
	private static float _wallRunUntil;
	private static float _wallRegrabAt;
	private static Vector3 _wallNormal;
	private static Vector3 _wallTangent;

	/// <summary>
	/// Runs once per update. On the ground it only clears state; in the air a press first kicks off
	/// a running wall, then grabs a wall in reach, and only then spends the double jump.
	/// </summary>
	internal static void Tick(PlayerAgent agent, PlayerLocomotion loc)
	{
		if (!Moves.InAir(loc))
		{
			// On solid ground: the air moves start over, and it's not a wall run either.
			_airborneSince = -1f;
			_doubleJumpUsed = false;
			_wallRunning = false;
			return;
		}

		// Stamped on the first airborne update only, so the press delay counts from leaving the
		// ground rather than from each update.
		if (_airborneSince < 0)
		{
			_airborneSince = Time.time;
		}

		if (GroundPound.Active)
		{
			// The slam owns the air right now - no wall runs through its hold.
			_wallRunning = false;
			return;
		}

		// New presses only count in play, and only a moment after leaving the ground.
		bool pressed = Moves.InPlay && InputMapper.GetButtonDown.Invoke(InputAction.Jump, eFocusState.FPS)
				&& Time.time - _airborneSince > SecondPressAfter;

		if (_wallRunning)
		{
			if (pressed)
			{
				WallJump(agent, loc);
				return;
			}

			// Any one of these ends the run: the setting turned off mid-run, the time limit
			// reached, or no wall left in reach. Ending it starts the regrab delay.
			if (!WallRunEnabled.Value || Time.time > _wallRunUntil || !FindWall(agent, out Vector3 seen))
			{
				_wallRunning = false;
				_wallRegrabAt = Time.time + WallRegrabDelay;
			}
			else
			{
				// The wall normal is refreshed every update, so the run follows a curved wall
				// instead of holding the first normal it found.
				_wallNormal = seen;
				WallRun(agent, loc);
				return;
			}
		}

		if (pressed)
		{
			// The wall check comes before the double jump, so a press beside a wall always starts
			// a run. The regrab delay stops the wall you just left from catching you again.
			if (WallRunEnabled.Value && Time.time >= _wallRegrabAt && FindWall(agent, out Vector3 wall))
			{
				_wallNormal = wall;
				// Cleared so that WallRun picks a fresh direction from the view instead of reusing
				// the one from the last wall.
				_wallTangent = Vector3.zero;
				_wallRunning = true;
				_wallRunUntil = Time.time + WallRunMaxSeconds.Value;
				WallRun(agent, loc);
			}
			else if (DoubleJumpEnabled.Value && !_doubleJumpUsed)
			{
				_doubleJumpUsed = true;
				// Resetting the fall start keeps the height already fallen from adding to fall
				// damage once the new jump lands.
				Moves.ResetFallStart(agent, loc);
				loc.ChangeState(PlayerLocomotion.PLOC_State.Jump, false); // the game's own jump, mid-air
			}
		}
	}

	private static void WallRun(PlayerAgent agent, PlayerLocomotion loc)
	{
		// The view direction is flattened onto the wall plane. Looking straight into the wall
		// leaves almost nothing, so the last direction is kept, or a sideways one is made from the
		// normal.
		Vector3 along = Vector3.ProjectOnPlane(Moves.FlatForward(agent), _wallNormal);
		along.y = 0;
		if (along.sqrMagnitude > 0.01f)
		{
			_wallTangent = along.normalized;
		}
		else if (_wallTangent == Vector3.zero)
		{
			_wallTangent = Vector3.Cross(_wallNormal, Vector3.up).normalized;
		}

		float speed = WallRunSpeed.Value;
		// The small pull toward the wall (-normal * WallStick) keeps the contact from breaking, so
		// FindWall keeps hitting it.
		loc.m_horizontalVelocity = _wallTangent * speed - _wallNormal * WallStick;
		// Clamped at zero, so a negative sink setting can't lift you up the wall.
		loc.m_verticalVelocity = Vector3.down * Mathf.Max(0f, WallRunSinkSpeed.Value);

		Moves.AllowAirSpeed(loc, speed);
		// This runs every update of the run, so no fall damage builds up while you're on the wall.
		Moves.ResetFallStart(agent, loc);
		Burn(agent);
	}

	private static void WallJump(PlayerAgent agent, PlayerLocomotion loc)
	{
		_wallRunning = false;
		_wallRegrabAt = Time.time + WallRegrabDelay;
		_doubleJumpUsed = false; // the run earns the next leap back

		// Pushes away along the normal and carries half the run speed forward. With the defaults
		// that's 5 m/s out plus 4 m/s along, about 6.4 m/s flat.
		Vector3 kick = _wallNormal * WallJumpPushSpeed.Value + _wallTangent * WallRunSpeed.Value * 0.5f;
		loc.m_horizontalVelocity = kick;
		loc.m_verticalVelocity = Vector3.up * WallJumpUpSpeed.Value;

		// Lets the air speed limit go up to the kick's full magnitude so the push isn't clipped.
		Moves.AllowAirSpeed(loc, kick.magnitude);
		Moves.ResetFallStart(agent, loc);
		Moves.JumpSway(agent);
	}

	private static void Burn(PlayerAgent agent)
	{
		// Touched on every run update under one key, "air-burn", so a single loop stays going
		// while the run lasts.
		LoopSounds.Touch("air-burn", BurnLoopSound.Value, BurnLoopStopSound.Value, agent.Position);
	}

	private static bool FindWall(PlayerAgent agent, out Vector3 normal)
	{
		normal = Vector3.zero;

		Vector3 ahead = Moves.FlatForward(agent);
		Vector3 side = Vector3.Cross(Vector3.up, ahead);
		// Rays start one metre above the agent's position so a low ledge or the floor doesn't
		// count as a wall.
		Vector3 from = agent.Position + Vector3.up; // hip height

		float best = float.MaxValue;
		// Five rays, left, right, both forward diagonals and straight ahead, and the closest hit
		// wins. A wall behind you is never found.
		foreach (Vector3 dir in new[] { side, -side, (ahead + side).normalized, (ahead - side).normalized, ahead })
		{
			if (!Physics.Raycast(from, dir, out RaycastHit hit, WallRunReach.Value, LayerManager.MASK_WORLD))
			{
				continue;
			}

			// Normals with more than 0.35 vertical are skipped, so only surfaces close to upright
			// count.
			if (Mathf.Abs(hit.normal.y) > 0.35f)
			{
				continue; // too flat to be a wall - a slope or a floor
			}

			if (hit.distance >= best)
			{
				continue;
			}

			best = hit.distance;
			// The vertical part is dropped so the run and the kick stay horizontal.
			normal = new Vector3(hit.normal.x, 0, hit.normal.z).normalized;
		}

		return best < float.MaxValue;
	}
}
