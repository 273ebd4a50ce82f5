/*
 * Holds one settable name string as command metadata, reports false for SupportsMultiple, and
 * makes copies through ReflectionUtils.CloneByProperties.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class DisplayName : CommandMetadata, INameCommandMetadata
    {
        /// <summary>
        /// Name stays null until it is assigned.
        /// </summary>
        public DisplayName()
        {
        }

        public DisplayName(string name)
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
