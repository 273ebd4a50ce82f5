/*
 * A solution item that holds a settable link to its parent object.
 */
namespace Obsidian.Solution
{
    public interface ISolutionObject
    {
        ISolutionObject Parent { get; set; }
    }
}
