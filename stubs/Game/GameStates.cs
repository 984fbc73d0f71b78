// Stand-in for the game's state manager: the name of the state the game is in.
public enum eGameStateName { NoLobby, Lobby, Generating, ReadyToStopElevatorRide, InLevel, ExpeditionSuccess, ExpeditionFail, AfterLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Lobby;
    public static void ChangeState(eGameStateName state) => CurrentStateName = state;
}
