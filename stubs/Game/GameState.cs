// Stand-in for the game's GameStateManager: the state is InLevel from the level's entry (the FPS view) until the lobby.
public enum eGameStateName { NoLobby, Lobby, Generating, ReadyToStopElevatorRide, InLevel, AfterLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName
        => FocusStateManager.CurrentState is eFocusState.MainMenu or eFocusState.None ? eGameStateName.Lobby : eGameStateName.InLevel;
}
