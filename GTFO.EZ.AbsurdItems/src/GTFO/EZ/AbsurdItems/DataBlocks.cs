using System.Reflection;

namespace GTFO.EZ.AbsurdItems;

// reflection off the property names, so a future alternate data block inherits every field automatically
internal static class DataBlocks
{
    /// <summary>
    /// Copies every public instance property that can be read and written and takes no index, since
    /// GetValue on an indexer needs arguments. The clone keeps the source's persistentID and name
    /// until the caller changes them.
    /// </summary>
    internal static T Clone<T>(T source) where T : GameData.GameDataBlockBase<T>, new()
    {
        var clone = new T();
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // persistentID, name and internalEnabled included
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
            {
                property.SetValue(clone, property.GetValue(source));
            }
        }

        return clone;
    }
}
