namespace Obsidian.Solution
{
    using Obrivan.Data;
    using Obrivan.Utils;
    using System.Linq;

    /// <summary>
    /// Per-LED intensity pairs; LedPulses.Clone copies each item rather than sharing them.
    /// </summary>
    public class LedIntensityCollection : SolutionObjectCollection<LedIntensity>
    {
        public LedIntensityCollection()
        {
        }

        /// <summary>
        /// Adds each item, so each gets this collection as its Parent.
        /// </summary>
        public LedIntensityCollection(System.Collections.Generic.IEnumerable<LedIntensity> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public override string ToString()
        {
            return this.Select(b => b.ToString()).Aggregate(",");
        }
    }
}
