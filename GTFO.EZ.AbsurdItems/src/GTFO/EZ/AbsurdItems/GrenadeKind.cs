namespace GTFO.EZ.AbsurdItems;

/// <summary>The grenades this mod adds. The values index two-slot arrays and travel as a byte, so they stay 0 and 1.</summary>
internal enum GrenadeKind : byte
{
    Frag = 0,
    Plasma = 1,
}
