using System;
using Gear;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

internal sealed partial class ChainLightningGlow
{
    // A player holding the Chain Lightning Gun glows in its colour; the light follows the gun and
    // goes out when another item is wielded.
    [HideFromIl2Cpp]
    private void Light(PlayerAgent player)
    {
        ItemEquippable? item = player.Inventory?.WieldedItem;
        BulletWeapon? gun = item?.TryCast<BulletWeapon>();
        if (gun == null || gun.ArchetypeData?.persistentID != 1109u)
        {
            PutOut(player.Pointer);
            return;
        }
        if (lit.TryGetValue(player.Pointer, out var entry) && entry.Id == gun.Pointer && entry.Light != null)
        {
            return;
        }
        PutOut(player.Pointer);
        var holder = new GameObject("GTFO.EZ.AbsurdWeapons Chain Lightning Glow");
        holder.transform.SetParent(gun.transform, false);
        var light = holder.AddComponent<EffectLight>();
        light.Color = ChainLightningGlow.GlowColor;
        light.Range = 2f;
        light.Intensity = 1.5f;
        lit[player.Pointer] = (gun.Pointer, light);
    }
}
