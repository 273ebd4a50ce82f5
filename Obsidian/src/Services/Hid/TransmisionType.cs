/*
 * Tells a read transfer apart from a write transfer.
 */
namespace Obsidian.Services.Hid
{
    public enum TransmisionType
    {
        Read = 0,
        Write = 1
    }
}
