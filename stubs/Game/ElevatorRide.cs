// Stand-in for the game's ElevatorRide: the drop from the lobby. The opening animation and each ride state last
// as long as the ride's own timing properties say, shortened by Global.FastElevator; nothing is shown.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ElevatorRideState
{
    None,
    PreReleaseSequence,
    Released,
    CommandPromptBeforeStart,
    CommandPromptStart,
    InLevel,
}

public class ElevatorRide : MonoBehaviour
{
    public const float PreReleaseSeconds = 10f;
    public const float PromptSeconds = 1f;
    public const float DropSeconds = 3f;

    private static float _preReleaseEndsAt = float.MinValue;
    private float _stateStartedAt;

    public ElevatorRide(IntPtr pointer) : base(pointer) { }

    public static ElevatorRide? Current { get; private set; }
    public static float MinTimeLooping { get; set; } = 5f;
    public static bool PreReleasePlaying => Current != null && Current.State == ElevatorRideState.PreReleaseSequence && Time.time < _preReleaseEndsAt;

    public float m_startDelay { get; set; } = 8f;
    public float m_engineStartDelay { get; set; } = 2f;
    public float m_endDur { get; set; } = 10f;
    public ElevatorRideState State { get; private set; }

    /// <summary>How long the ride stays in a state: the descent (Released) is its delays and the looping time; FastElevator halves every state.</summary>
    public float SecondsIn(ElevatorRideState state)
    {
        var seconds = state switch
        {
            ElevatorRideState.Released => m_startDelay + m_engineStartDelay + m_endDur + MinTimeLooping,
            ElevatorRideState.CommandPromptBeforeStart => PromptSeconds,
            ElevatorRideState.CommandPromptStart => DropSeconds,
            _ => float.PositiveInfinity,
        };
        return Globals.Global.FastElevator ? seconds / 2f : seconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartPreReleaseSequence()
    {
        if (Current == null) Current = new GameObject("ElevatorRide").AddComponent<ElevatorRide>();
        Current.State = ElevatorRideState.PreReleaseSequence;
        _preReleaseEndsAt = Time.time + PreReleaseSeconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SkipPreReleaseSequence() => _preReleaseEndsAt = Time.time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartElevatorRide()
    {
        if (Current == null) Current = new GameObject("ElevatorRide").AddComponent<ElevatorRide>();
        Current.ChangeState(ElevatorRideState.Released);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeState(ElevatorRideState state)
    {
        State = state;
        _stateStartedAt = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StopElevatorRide()
    {
        if (Current == null) return;
        Destroy(Current.gameObject);
        Current = null;
    }

    private void Update()
    {
        if (State < ElevatorRideState.Released || State >= ElevatorRideState.InLevel) return;
        if (Time.time - _stateStartedAt >= SecondsIn(State)) ChangeState(State + 1);
    }
}
