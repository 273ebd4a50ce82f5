/*
 * Holds the fixed top-level menu paths that the command classes put at the front of their own menu
 * entries, such as File, Connection and Help.
 */
namespace Obsidian.Commands
{
    using Obrivan.UIComposition.Menus;
    using Obsidian.Resources;

    public class DefaultMenus
    {
        public static readonly MenuPath File;
        public static readonly MenuPath Config;
        public static readonly MenuPath Connection;
        public static readonly MenuPath SoundBoard;
        public static readonly MenuPath LedDriver;
        public static readonly MenuPath Help;

        /// <summary>
        /// Runs once before any field is first used, so every command reading DefaultMenus shares
        /// the same MenuPath instances. Each path pairs a UserMessages label with a number rising
        /// by 100, from File (100) to Help (600).
        /// </summary>
        static DefaultMenus()
        {
            File = new MenuPath()
            {
                UserMessages.FileMenuItem,
                100
            };

            Config = new MenuPath()
            {
                UserMessages.ConfigMenuItem,
                200
            };

            Connection = new MenuPath()
            {
                UserMessages.ConnectionMenuItem,
                300
            };

            SoundBoard = new MenuPath()
            {
                UserMessages.SoundBoardMenuItem,
                400
            };

            LedDriver = new MenuPath()
            {
                UserMessages.LedDriverMenuItem,
                500
            };

            Help = new MenuPath()
            {
                UserMessages.HelpMenuItem,
                600
            };
        }
    }
}
