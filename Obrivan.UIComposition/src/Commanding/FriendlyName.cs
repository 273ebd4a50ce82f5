/*
 * Stores a single name string as command metadata, answers false for SupportsMultiple, and hands
 * cloning to ReflectionUtils.CloneByProperties.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class FriendlyName : CommandMetadata, INameCommandMetadata
    {
        public FriendlyName()
        {
        }

        /// <summary>
        /// The given name is stored as is, so null or empty passes unchecked.
        /// </summary>
        public FriendlyName(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public override bool SupportsMultiple
        {
            get { return false; }
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
