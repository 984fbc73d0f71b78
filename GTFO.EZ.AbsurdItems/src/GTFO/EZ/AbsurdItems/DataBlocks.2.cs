/*
 * Creates a field-by-field copy of a game data block by reflection, so an existing block can be
 * used as a template for a new one.
 */
using System;
using System.Reflection;
using GameData;

namespace GTFO.EZ.AbsurdItems;

internal static class DataBlocks
{
    // A shallow copy: every public readable and writable, non-indexed instance property.
    internal static T Clone<T>(T source) where T : GameDataBlockBase<T>, new()
    {
        // The new() constraint guarantees a parameterless constructor, and the copy starts from
        // that type's defaults before properties are copied.
        T copy = Activator.CreateInstance<T>();
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
            {
                // Values are assigned as they are, so a reference-typed property such as a list is
                // shared between the source and the copy, not duplicated.
                property.SetValue(copy, property.GetValue(source));
            }
        }
        return copy;
    }
}
