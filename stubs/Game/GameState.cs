// Stand-in for the game's GameStateManager: the game state the host's flow is in.
public enum eGameStateName { NoLobby, Lobby, Generating, ReadyToStopElevatorRide, InLevel, AfterLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; } = eGameStateName.Lobby;
}
