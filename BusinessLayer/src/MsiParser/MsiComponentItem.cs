/*
 * An immutable record of one Component table row, with every value set once by the constructor.
 * DirId is the Directory key that FormattedResolveHelper reads as a property when it resolves
 * [$Component].
 */
namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// A row of the Component table.
    /// </summary>
    public class MsiComponentItem
    {
        public MsiComponentItem(string name, string componentId, string dirId, uint attributes, string keyPath)
        {
            Name = name;
            ComponentId = componentId;
            DirId = dirId;
            Attributes = attributes;
            KeyPath = keyPath;
        }

        public string Name { get; private set; }

        public string ComponentId { get; private set; }

        public string DirId { get; private set; }

        public uint Attributes { get; private set; }

        public string KeyPath { get; private set; }
    }
}
