using System.Linq;
using Il2CppInterop.Runtime.Attributes;

namespace GTFO.EZ.AbsurdWeapons;

internal sealed partial class RocketProjectile
{
    /// <summary>The owner's live rocket launched first, or null when none flies.</summary>
    [HideFromIl2Cpp]
    private static RocketProjectile? Oldest(Player.PlayerAgent owner)
        => live.Values.Where(r => r != null && r.owner != null && r.owner.Pointer == owner.Pointer)
            .OrderBy(r => r.launchedAt).FirstOrDefault();
}
