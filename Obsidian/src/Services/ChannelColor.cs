namespace Obsidian.Services
{
    /// <summary>
    /// Color 'channels' of the LEDs
    /// </summary>
    public enum ChannelColor
    {
        /// <summary>
        /// Numeric values are explicit, so keep them unchanged if they are stored or sent as
        /// numbers.
        /// </summary>
        Red = 0,
        Blue = 1,
        Green = 2,
        White = 3,
        Amber = 4
    }
}
