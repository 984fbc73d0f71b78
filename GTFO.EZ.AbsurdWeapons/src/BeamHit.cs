using LevelGeneration;

using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// What a beam blade struck: not at all, solid surface, or an enemy body.
/// </summary>
internal enum BeamHit : byte
{
    /// <summary>
    /// Zero value, so a default BeamHit means nothing was struck.
    /// </summary>
    Miss,
    Surface,
    Enemy,
}
