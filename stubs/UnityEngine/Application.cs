// Stand-in for UnityEngine.Application: the host's game window never loses focus.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused => true;
    }
}
