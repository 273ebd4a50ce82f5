/*
 * Provides Help menu commands that open local HTML help pages. Each property builds a new
 * ManagedCommand whose handler passes a fixed file name to OpenHelpFile, along with a Help menu
 * entry; the launcher page also gets an F1 shortcut.
 */
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition;
using Obsidian.Resources;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Obrivan.Utils;

using System.Windows.Input;
using Obrivan.UIComposition.Shortcuts;

namespace Obsidian.Commands
{
    public class HelpCommands : IHelpCommands, ICommandContainer
    {
        /// <summary>
        /// Resolves the file relative to the entry assembly's folder, under Help\scr. For example,
        /// an app in C:\App opening "LED_Driver_Wiring.htm" resolves to
        /// C:\App\Help\scr\LED_Driver_Wiring.htm.
        /// </summary>
        public void OpenHelpFile(string file)
        {
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                .AssertNotNull();
            var fullPath = Path.Combine(assemblyLocation, @"Help", @"scr", file);
            // UseShellExecute = true makes the OS open the page with its associated program
            // instead of trying to run the .htm file as an executable.
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
        }

        public IManagedCommand SoundBoardWiring
        {
            get
            {
                // No CanExecuteHandler is set; the handler only opens the wiring page.
                var c = new ManagedCommand()
                {
                    ExecuteHandler = _ => OpenHelpFile("Sound_Board_Wiring.htm")
                };

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                        DefaultMenus.Help, UserMessages.SoundBoardWiringMenuItem
                    }
                });

                return c;
            }
        }

        public IManagedCommand LEDDriverWiring
        {
            get
            {
                var c = new ManagedCommand()
                {
                    ExecuteHandler = _ => OpenHelpFile("LED_Driver_Wiring.htm")
                };

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                        DefaultMenus.Help, UserMessages.LEDDriverWiringMenuItem
                    }
                });
                return c;
            }
        }

        public IManagedCommand ObsidianLauncherHelp
        {
            get
            {
                var c = new ManagedCommand()
                {
                    ExecuteHandler = _ => OpenHelpFile("Obsidian_Launcher.htm")
                };

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                        DefaultMenus.Help, UserMessages.ObsidianLauncherHelpMenuItem
                    }
                });

                // F1 opens this page as well as the menu entry.
                c.Metadata.Add(new KeyShortcut { Key = Key.F1 });

                return c;
            }
        }
    }
}
