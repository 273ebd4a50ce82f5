/*
 * Tells the idle pulse apart from the impact pulse.
 */
namespace Obsidian.Solution
{
    public enum PulseType
    {
        Idle = 0,
        Impact = 1
    }
}
