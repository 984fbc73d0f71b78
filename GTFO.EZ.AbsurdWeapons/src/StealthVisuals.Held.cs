using Gear;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

internal sealed partial class StealthVisuals
{
    // A held Shadow Dagger glows in the stealth colour; another item, or none, puts the glow out.
    [HideFromIl2Cpp]
    private void Wielding(PlayerAgent player)
    {
        MeleeWeaponFirstPerson? dagger = player.Inventory?.WieldedItem?.TryCast<MeleeWeaponFirstPerson>();
        if (dagger == null || dagger.MeleeArchetypeData?.persistentID != 1006u)
        {
            PutOutGlow(player.Pointer);
            return;
        }
        if (held.TryGetValue(player.Pointer, out Held? state) && state.Item == dagger.Pointer && state.Glow != null)
        {
            return;
        }
        PutOutGlow(player.Pointer);
        var holder = new GameObject("GTFO.EZ.AbsurdWeapons Shadow Dagger Glow");
        holder.transform.SetParent(dagger.transform, false);
        var glow = holder.AddComponent<EffectLight>();
        glow.Color = GlowColor;
        glow.Range = 1.5f;
        glow.Intensity = 1f;
        held[player.Pointer] = new Held { Item = dagger.Pointer, Glow = glow };
    }
}
