/*
 * Checks each AbsurdMoves move by driving the host the way a player would, with key presses, held
 * keys and timed waits. Then it asserts on locomotion state, position, health, time scale, the
 * event log and the packets sent. Moves start off in every level, so most tests drop and press
 * Home first. Hold records every key it holds so Dispose can release them before leaving.
 * Otherwise a key held in one test would still be down in the next. Run fails the test on any
 * command the host does not accept.
 */
using Enemies;
using GameData;
using Gear;
using GTFO.API;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace Tests.Host;

/// <summary>AbsurdMoves: each move driven by the host's keys and frames, as a player plays it.</summary>
[Collection("Host")]
public class AbsurdMovesTests(HostFixture host) : IDisposable
{
    private const string Guid = "WelraDor.GTFO.EZ.AbsurdMoves";
    /// <summary>
    /// These are the keys to release in Dispose. A test that releases a key itself clears this
    /// list, and one that holds a key through raw Run adds it here.
    /// </summary>
    private readonly List<string> _held = new();

    public void Dispose()
    {
        foreach (var key in _held) host.Game.Run("release " + key);
        host.Game.Run("leave");
    }

    private static PlayerAgent Me => PlayerManager.GetLocalPlayerAgent()!;
    private static PlayerLocomotion Loc => Me.Locomotion;

    private void Run(params string[] lines)
    {
        // The command text is the failure message, so a rejected command shows which line failed.
        foreach (var line in lines) Assert.True(host.Game.Run(line), line);
    }

    private void Hold(params string[] keys)
    {
        foreach (var key in keys) { _held.Add(key); Run("hold " + key); }
    }

    /// <summary>
    /// Moves start off in each new level, so Home is pressed right after the drop.
    /// </summary>
    private void DropWithMovesOn() => Run("drop", "press Home");

    /// <summary>
    /// This places a static box collider named Wall, centred on center, with size as its full
    /// extents.
    /// </summary>
    private static void Box(Vector3 center, Vector3 size)
    {
        var go = new GameObject("Wall");
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// The enemy spawns hibernating on the first course node, so it does not move or attack on its
    /// own.
    /// </summary>
    private static EnemyAgent Enemy(Vector3 at)
        => EnemyAllocator.Current.SpawnEnemy(1, AIGraph.AIG_CourseNode.s_allNodes[0], Agents.AgentMode.Hibernate, at, Quaternion.identity);

    private static List<(string EventName, byte[] Payload)> SentSince(int mark) => SNet_Transport.Sent.Skip(mark).Select(p => NetworkAPI.Unpack(p.Bytes)).ToList();

    [Fact]
    public void HomeSwitchesEveryMoveCancelsWhatRunsAndEachLevelStartsOff()
    {
        var mark = host.Log.Mark();
        DropWithMovesOn();
        Assert.Equal("Absurd Moves: ON", GuiManager.InteractionLayer!.TimedMessage);
        Hold("Run", "MoveVertical");
        Run("wait 0.3");
        Hold("Crouch");
        Run("wait 0.2");
        // A zero input vector while Crouch and the move key are held shows the slide is running.
        // After Home, the input returns to forward, which shows the slide was stopped.
        Assert.Equal(Vector3.zero, Loc.GetInputMoveVector()); // sliding
        Run("press Home");
        Assert.Equal("Absurd Moves: OFF", GuiManager.InteractionLayer.TimedMessage);
        Assert.Equal(Vector3.forward, Loc.GetInputMoveVector()); // the slide was cancelled
        Assert.Contains(host.Log.Since(mark), l => l.EndsWith("GTFO.EZ.AbsurdMoves: Absurd Moves: OFF"));
        // Home turns moves back off before leaving. Then the ON shown after the next drop's Home
        // proves the new level started off again.
        Run("press Home", "leave", "drop", "press Home");
        Assert.Equal("Absurd Moves: ON", GuiManager.InteractionLayer.TimedMessage);
    }

    [Fact]
    public void ShiftDoubleTapDashesSidewaysHoldsItsCooldownAndStopsAtAWall()
    {
        DropWithMovesOn();
        Hold("LeftShift");
        Run("press D", "press D", "wait 0.5");
        // A double tap of D with Shift held dashes about 6 m right. A repeat right away leaves x
        // nearly where it was, because of the cooldown.
        Assert.InRange(Me.Position.x, 5.9f, 6.3f);
        Run("press D", "press D", "wait 0.5");
        Assert.InRange(Me.Position.x, 5.9f, 6.5f); // cooling down
        Box(new Vector3(10f, 2f, 0f), new Vector3(1f, 4f, 4f));
        // The wall spans x 9.5 to 10.5. After the cooldown, the dash must stop short of its face,
        // between 8.5 and 9.45.
        Run("wait 1", "press D", "press D", "wait 0.5");
        Assert.InRange(Me.Position.x, 8.5f, 9.45f);
    }

    [Fact]
    public void LeftAltTapSlowsTimeAndSoundTellsTheTeamAndCoolsDown()
    {
        var log = GuiManager.PlayerLayer!.m_gameEventLog.Items;
        DropWithMovesOn();
        var sent = SNet_Transport.Sent.Count;
        var items = log.Count;
        var muffle = AkSoundEngine.GetIDFromString("SOUND_EFFECT_MUFFLE");
        Run("press LeftAlt", "wait 1");
        Assert.Equal(0.3f, Time.timeScale, 3);
        // fixedDeltaTime is scaled with time, 0.02 × 0.3 = 0.006, and the muffle RTPC is raised to
        // 100.
        Assert.Equal(0.006f, Time.fixedDeltaTime, 4);
        Assert.Equal(100f, CellSound.GetGlobalRTPCValue(muffle), 2);
        var trigger = SentSince(sent).Single(p => p.EventName == "WelraDor.GTFO.EZ.AbsurdMoves.BulletTime.v2").Payload;
        // The payload holds two floats, 5 and 0.3, the second being the same time scale the host
        // applied.
        Assert.Equal((5f, 0.3f), (BitConverter.ToSingle(trigger, 0), BitConverter.ToSingle(trigger, 4)));
        Assert.Contains("Bullet time - triggered by Player", log.Skip(items));
        Run("wait 4.5");
        // After 4.5 s more, time scale, fixed step and muffle are all restored.
        Assert.Equal((1f, 0.02f, 0f), (Time.timeScale, Time.fixedDeltaTime, CellSound.GetGlobalRTPCValue(muffle)));
        Run("press LeftAlt", "wait 1");
        // A second press during the cooldown leaves time unslowed. The "ready" message appears
        // only after the further 9 s.
        Assert.Equal(1f, Time.timeScale); // cooldown
        Assert.DoesNotContain("Bullet time ready", log.Skip(items));
        Run("wait 9");
        Assert.Contains("Bullet time ready", log.Skip(items));

        var teammate = SNet.AddPlayer(77, "Teammate", false);
        try
        {
            // The teammate's packet carries 2 and 0.5. The host applies a time scale of 0.5 and
            // names the teammate in the log, then is back to 1 by 2.5 s later.
            SNet_Transport.Deliver(77, NetworkAPI.Packet("WelraDor.GTFO.EZ.AbsurdMoves.BulletTime.v2", BitConverter.GetBytes(2f).Concat(BitConverter.GetBytes(0.5f)).ToArray()));
            Run("wait 1");
            Assert.Equal(0.5f, Time.timeScale, 3);
            Assert.Contains("Bullet time - triggered by Teammate", log.Skip(items));
            Run("wait 1.5");
            Assert.Equal(1f, Time.timeScale);
        }
        finally { SNet.RemovePlayer(teammate); }
    }

    [Fact]
    public void SecondJumpBesideAWallRunsAlongItAndAThirdKicksOff()
    {
        DropWithMovesOn();
        // The wall stands from x −1.2 to −0.8 and runs from z −2 to 22, beside the player's path.
        Box(new Vector3(-1f, 2f, 10f), new Vector3(0.4f, 4f, 24f)); // a long wall on the left
        Run("press Jump", "wait 0.2", "press Jump", "wait 0.5");
        // While running on the wall, the fall is held at −0.4 per second. Meanwhile the player
        // moves on along z and stays off the ground.
        Assert.Equal(-0.4f, Loc.m_verticalVelocity.y, 3); // held up, sinking slowly
        Assert.True(Me.Position.z > 3f && Me.Position.y > 0.3f, Me.Position.ToString());
        Run("press Jump");
        Assert.Equal(6f, Loc.m_verticalVelocity.y, 3);
        // The third jump gives 6 up and 5 along +x, away from the wall on the left.
        Assert.Equal(5f, Loc.m_horizontalVelocity.x, 3); // away from the wall
    }

    [Fact]
    public void SecondJumpInTheAirJumpsAgainOncePerJump()
    {
        DropWithMovesOn();
        Run("press Jump", "wait 0.2", "press Jump");
        // The second jump in the air restores full jump speed. A third, 0.2 s later, is refused,
        // and gravity has already taken vertical speed below 3.
        Assert.Equal(PlayerLocomotion.JumpSpeed, Loc.m_verticalVelocity.y, 3);
        Run("wait 0.2", "press Jump");
        Assert.True(Loc.m_verticalVelocity.y < 3f);
    }

    [Fact]
    public void CrouchingFromASprintSlidesOnWithTheMoveKeysIgnored()
    {
        DropWithMovesOn();
        Hold("Run", "MoveVertical");
        Run("wait 0.5");
        var from = Me.Position.z;
        Hold("Crouch");
        Run("wait 0.6");
        Assert.Equal(Vector3.zero, Loc.GetInputMoveVector());
        Run("wait 0.7");
        Assert.Equal(Vector3.forward, Loc.GetInputMoveVector()); // over: crouch-walking again
        // Over 1.3 s of crouch the slide covers more than 6 m, against about 2 m for
        // crouch-walking alone.
        Assert.True(Me.Position.z - from > 6f, $"{Me.Position.z - from}"); // crouch-walking alone covers 2 m
    }

    [Fact]
    public void CrouchInTheAirSlamsDownWithoutFallDamageAndTheLandingPushesHurtsAndIsSent()
    {
        DropWithMovesOn();
        var near = Enemy(new Vector3(0f, 0f, 2.5f));
        var far = Enemy(new Vector3(0f, 0f, 12f));
        // The player is placed 8 m up, a fall that would hurt. The slam must land with full health
        // of 25 and ignore the dodge keys, leaving x at 0.
        Me.transform.position = new Vector3(0f, 8f, 0f); // over a drop that hurts
        var sent = SNet_Transport.Sent.Count;
        Run("wait 0.1", "press Crouch");
        Hold("LeftShift");
        Run("press D", "press D", "wait 1.5"); // no dodge out of a slam
        Assert.Equal((0f, 0f, 25f), (Me.Position.x, Me.Position.y, Me.Damage.Health));
        // Enemies here start at 20, as far shows. The near one at 2.5 m drops to 12.5 and is
        // pushed to about z 5.2, while the far one at 12 m stays untouched.
        Assert.Equal(12.5f, near.Damage.Health, 2);
        Assert.Equal(5.2f, near.Position.z, 1);
        Assert.Equal((20f, 12f), (far.Damage.Health, far.Position.z));
        var impact = SentSince(sent).Single(p => p.EventName == "WelraDor.GTFO.EZ.AbsurdMoves.GroundPound").Payload;
        // Only the float at offset 4 of the sent GroundPound payload is checked, and it is 0.
        Assert.Equal(0f, BitConverter.ToSingle(impact, 4), 3);
    }

    [Fact]
    public void JumpingAtALedgeWhileHoldingForwardPullsYouOnTop()
    {
        DropWithMovesOn();
        // The box spans y 0 to 1.5 and z 1 to 2, so its face is 1 m ahead of the start.
        Box(new Vector3(0f, 0.75f, 1.5f), new Vector3(2f, 1.5f, 1f)); // 1.5 m high, its face 1 m ahead
        Hold("MoveVertical");
        Run("wait 0.5", "press Jump", "release MoveVertical", "wait 1");
        // MoveVertical was released inside Run, so Dispose has nothing left to release.
        _held.Clear();
        Assert.InRange(Me.Position.y, 1.5f, 1.52f); // on top
        Assert.True(Me.Position.z > 1f);
        Assert.Equal(PlayerLocomotion.PLOC_State.Stand, Loc.m_currentStateEnum);
    }

    [Fact]
    public void ChargedCrouchThenJumpLaunchesHighAndLandsUnhurt()
    {
        DropWithMovesOn();
        Hold("Crouch");
        Run("wait 1.2", "press Jump");
        // The launch speed is sqrt(2 × 9.81 × 10) ≈ 14.0 m/s, enough to rise 10 m. After 1 s the
        // player is above 8 m, and after 3 s more is back on the ground with full health.
        Assert.Equal(MathF.Sqrt(2f * 9.81f * 10f), Loc.m_verticalVelocity.y, 2);
        Run("wait 1");
        Assert.True(Me.Position.y > 8f);
        Run("wait 3");
        Assert.Equal((0f, 25f), (Me.Position.y, Me.Damage.Health));
    }

    [Fact]
    public void GunsFireInTheAir()
    {
        DropWithMovesOn();
        var gun = (BulletWeapon)Me.Inventory.WieldedItem!;
        Run("press Jump", "hold Fire", "wait 0.3");
        // Fire was held through a raw Run command, so it is added by hand for Dispose to release.
        _held.Add("Fire");
        Assert.True(gun.GetCurrentClip() < gun.ClipSize);
        Assert.True(Loc.m_currentStateEnum is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall);
    }

    [Fact]
    public void GunsFireWhileSprintingAndStayRaised()
    {
        DropWithMovesOn();
        var gun = (BulletWeapon)Me.Inventory.WieldedItem!;
        Hold("Run", "MoveVertical");
        Run("wait 0.3");
        // A run weight of 1 means the weapon is lowered for sprinting. Firing must bring it to 0
        // while IsRunning stays true.
        Assert.Equal(1f, Me.FPItemHolder!.m_runWeight, 2);
        Hold("Fire");
        Run("wait 0.3");
        Assert.True(gun.GetCurrentClip() < gun.ClipSize);
        Assert.True(Loc.IsRunning);
        Assert.Equal(0f, Me.FPItemHolder.m_runWeight, 2);
    }

    [Fact]
    public void StartUpScalesRunSpeedAndStamina()
    {
        var block = GameDataBlockBase<PlayerDataBlock>.GetBlock(1u)!;
        // A freshly constructed block serves as the baseline. Block 1 must have run speed × 1.25,
        // the run and jump stamina costs ÷ 1.5, and resting regen × 1.5.
        var vanilla = new PlayerDataBlock();
        Assert.Equal(vanilla.runMoveSpeed * 1.25f, block.runMoveSpeed, 4);
        Assert.Equal(vanilla.StaminaRunCost.baseStaminaCostInCombat / 1.5f, block.StaminaRunCost.baseStaminaCostInCombat, 4);
        Assert.Equal(vanilla.StaminaJumpCost.baseStaminaCostOutOfCombat / 1.5f, block.StaminaJumpCost.baseStaminaCostOutOfCombat, 4);
        Assert.Equal(vanilla.StaminaRegenRestingOutOfCombat * 1.5f, block.StaminaRegenRestingOutOfCombat, 4);
    }

    [Fact]
    public void AnOldDefaultMovesOncePerFile()
    {
        // The fixture's config file held the old default End, and loading moved it to Home once.
        // The migration version written to the file keeps the move from repeating.
        var text = File.ReadAllText(host.Plugin(Guid).Config.ConfigFilePath); // it held End, the old default (HostFixture.OldDefaults)
        Assert.Contains("ToggleAbsurdMovesKey = Home\n", text);
        Assert.Contains("Config Migration Version = 2\n", text);
        Assert.Contains(host.Log.Since(0), l => l.EndsWith("GTFO.EZ.AbsurdMoves config: [Moves Toggle] ToggleAbsurdMovesKey moved from its old default End to Home."));
    }

    [Fact]
    public void MasterSwitchOffLoadsNothing()
    {
        var (plugin, _, before, after) = host.LoadCopy(typeof(GTFO.EZ.AbsurdMoves.Plugin), "moves-off", HostFixture.SwitchedOff);
        Assert.Equal(new[] { "0. Mod/Enabled" }, plugin.Config.Keys.Select(k => k.Section + "/" + k.Key));
        // The fixture's own before and after values must match, so loading a switched-off copy
        // changed nothing they record.
        Assert.Equal(before, after);
    }
}
