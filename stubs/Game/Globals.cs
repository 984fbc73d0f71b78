// Stand-in for the game's Globals.Global: the global switches the plugins read and set.
namespace Globals
{
    public static class Global
    {
        public static bool FastElevator { get; set; }
    }
}
