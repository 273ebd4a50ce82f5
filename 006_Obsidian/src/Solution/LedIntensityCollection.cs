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

        public override string ToString()
        {
            return this.Select(b => b.ToString()).Aggregate(",");
        }
    }
}
