namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Which of the blade model's own axes stretching runs along - its length.
/// </summary>
internal enum BladeAxis
{
    /// <summary>
    /// The longest of the model's three dimensions, wherever the model happens to put it:
    /// its local Y for GTFO's melee parts, but on a hammer head that's its width.
    /// </summary>
    Auto,
    X,
    /// <summary>
    /// Y is the axis each weapon binds with unless given another.
    /// </summary>
    Y,
    Z,

    /// <summary>
    /// Scale every axis by the same factor instead: a bigger part rather than a longer one.
    /// </summary>
    All,
}
