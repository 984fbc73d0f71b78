using Gear;
using IL2CPP = Il2CppInterop.Runtime.InteropTypes;
using Player;

namespace GTFO.EZ.AbsurdMoves;

// The shooting patches act only on the local player's own guns; this is the ownership check they share.
internal static class FireGate
{
	/// <summary>The local player's locomotion when the archetype belongs to their gear, else null - ownership is compared by Il2Cpp pointer.</summary>
	internal static PlayerLocomotion LocalLocomotion(BulletWeaponArchetype archetype)
	{
		var owner = archetype.m_owner;
		if (owner == null || !PlayerManager.TryGetLocalPlayerAgent(out var me) || me == null) return null;
		// Compared by native pointer rather than by managed reference, since separate Il2Cpp
		// wrappers can stand for the same native object.
		return owner.Pointer == me.Pointer ? owner.Locomotion : null;
	}
}
