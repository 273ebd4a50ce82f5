/*
 * Supplies the application-wide Exit and About commands. Each property read builds a new
 * ManagedCommand whose CanExecute always returns true, with a MainMenuOption placing it under the
 * shared File or Help path from DefaultMenus. Exit shuts down the WPF application through
 * Application.Current, and About opens the IAboutViewModel dialog through DialogSvc.
 */
namespace Obsidian.Commands
{
    using System.Windows;
    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Menus;
    using Obsidian.Resources;
    using Obsidian.UI.About;

    public class ApplicationCommands : IApplicationCommands, ICommandContainer
    {
        /// <summary>
        /// Read only inside the About execute lambda, not while the command is built, so it may
        /// still be unset when the commands are gathered but must be set before About runs.
        /// </summary>
        [LazyInitService]
        public virtual Obrivan.CAL.Services.IDialogSvc DialogSvc { get; set; }
        
        public IManagedCommand Exit
        {
            get 
            {
                ManagedCommand exit = new ManagedCommand();

                exit.CanExecuteHandler = _ => true;

                exit.ExecuteHandler = _ => Application.Current.Shutdown();

                exit.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.File,
                            UserMessages.ExitMenuItem
                        }
                    });

                return exit;
            }
        }
        
        public IManagedCommand About
        {
            get
            {
                ManagedCommand about = new ManagedCommand();

                about.CanExecuteHandler = _ => true;
                about.ExecuteHandler = _ => this.DialogSvc.ShowDialog<IAboutViewModel>();

                about.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.Help,
                            UserMessages.AboutMenuItem
                        }
                    });

                return about;
            }
        }
    }
}
