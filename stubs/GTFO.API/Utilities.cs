// Stand-in for GTFO.API.Utilities: GroundPound imports the namespace and calls nothing in it.
namespace GTFO.API.Utilities
{
    internal static class UtilitiesNamespace { }
}
