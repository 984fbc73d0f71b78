// Stand-in for the game's GameData.GameDataInit: start-up of the game's data; the plugins patch Initialize.
using System.Runtime.CompilerServices;

namespace GameData
{
    public class GameDataInit
    {
        public static bool Initialized { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() => Initialized = true;
    }
}
