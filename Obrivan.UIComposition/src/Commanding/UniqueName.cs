/*
 * Keeps one settable name as command metadata, reports false for SupportsMultiple, and builds
 * copies through ReflectionUtils.CloneByProperties.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class UniqueName : CommandMetadata, INameCommandMetadata
    {
        public string Name { get; set; }

        /// <summary>
        /// With this constructor Name remains null until set.
        /// </summary>
        public UniqueName()
        {
        }

        public UniqueName(string name)
        {
            Name = name;
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties(this);
        }

        public override bool SupportsMultiple
        {
            get { return false; }
        }
    }
}
