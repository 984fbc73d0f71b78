// Stand-in for the game's Dam_SyncedDamageBase: health and max health that heals and sets change (sent to the others in the game).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Dam_SyncedDamageBase : MonoBehaviour
{
    public Dam_SyncedDamageBase(IntPtr pointer) : base(pointer) { }

    public float HealthMax { get; set; } = 25f;
    public float Health { get; set; } = 25f;

    /// <summary>Heals, up to max health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddHealth(float addHealth, Agents.Agent? sourceAgent = null) => Health = Mathf.Min(HealthMax, Health + Mathf.Max(0f, addHealth));

    /// <summary>Sets the health outright, as the owner tells the others.</summary>
    public void SendSetHealth(float health) => Health = Mathf.Max(0f, health);
}
