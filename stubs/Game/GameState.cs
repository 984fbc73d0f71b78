// Stand-in for the game's GameStateManager: the game state it is in (in a level, or back in the lobby).
public enum eGameStateName { Lobby, InLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Lobby;

    public static void ChangeState(eGameStateName nextState) => CurrentStateName = nextState;
}
