using System.Collections.Generic;

namespace GTFO.EZ.Core;

/// <summary>
/// For example, with reached 1 and migration 2, a value still at the old default moves. The match
/// is exact, so 0.5000001 stays as it is.
/// </summary>
public static class ConfigMigrationRules
{
    /// <summary>
    /// A versioned default migration may move only a value still equal to
    /// the exact older default. Changed values always belong to the user.
    /// </summary>
    public static bool ShouldMigrate<T>(int reachedVersion, int migrationVersion, T currentValue, T oldDefault)
        => reachedVersion < migrationVersion && EqualityComparer<T>.Default.Equals(currentValue, oldDefault);
}
