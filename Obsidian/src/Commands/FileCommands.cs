/*
 * Exposes the File menu commands for creating, opening and saving a solution and for loading the
 * default solution. Each is a ManagedCommand whose handlers hand the work to the lazily injected
 * SolutionManager. Every property getter builds a fresh command and its metadata each time it is
 * read: a menu path, and for some a tooltip and toolbar icon. The two save commands share
 * SelectedSolution. They are enabled only while a solution is selected, and after writing they
 * call InformSave, which reads the selected solution's file name for the confirmation box.
 */
using Obsidian.Services;
using Obrivan.CAL.Services;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition;
using Microsoft.Win32;
using Obrivan.UIComposition.Menus;
using Obsidian.Resources;
using Obrivan.CAL.Selection;
using Obsidian.Events;
using Obrivan.UIComposition.Common;
using Obsidian.Solution;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.Data;
using System.Windows;
using Obsidian.Utils;
using Obrivan.Utils;

namespace Obsidian.Commands
{
    public class FileCommands : IFileCommands, ICommandContainer
    {
        /// <summary>
        /// Does all solution work (create, load, save, default load) and supplies the extension and
        /// filter used by every file dialog here.
        /// </summary>
        [LazyInitService]
        public virtual LightSaberSolutionManager SolutionManager { get; set; }

        [LazyInitService]
        public virtual IDialogSvc DialogSvc { get; set; }



        /// <summary>
        /// Current solution selection; the save commands read HasSelection for CanExecute and
        /// Value.FileName to decide whether a dialog is needed.
        /// </summary>
        [LazyInitSelection]
        public virtual SelectedSolution SelectedSolution { get; set; }

        public IManagedCommand NewSolution
        {
            get
            {
                // Always enabled, because creating a solution needs no current selection.
                var c = new ManagedCommand()
                {
                    CanExecuteHandler = _ => true,
                    ExecuteHandler = _ => SolutionManager.CreateSolution()
                };

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                            DefaultMenus.File, UserMessages.NewMenuItem
                    }
                });

                return c;
            }
        }

         

        public IManagedCommand OpenSolution
        {
            get
            {
                var c = new ManagedCommand()
                {
                    CanExecuteHandler = _ => true,
                    ExecuteHandler = _ =>
                    {
                        // Extension and filter come from SolutionManager, so the dialog is limited
                        // to the solution format it defines.
                        var openFileDialog = new OpenFileDialog
                        {
                            DefaultExt = SolutionManager.SolutionExtension,
                            Filter = SolutionManager.SolutionFileFilter
                        };

                        var result = openFileDialog.ShowDialog();
                 // ShowDialog returns bool?, and null is treated like cancel, so only an explicit
                 // true loads the chosen file.
                 if (result ?? false)
                        {
                            SolutionManager.LoadSolution(openFileDialog.FileName);
                        }
                    }
                };

                c.Metadata.Add(new ToolTip(UserMessages.OpenFileToolTip));

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                            DefaultMenus.File, UserMessages.OpenMenuItem
                    }
                });
                // Also places the command on the toolbar with the "open" icon.
                c.Metadata.Add(new Controls.LSToolbarButton<Modules.IToolbar> { Icon = "open" });
                return c;
            }
        }

        public IManagedCommand SaveSolution
        {
            get
            {
                var c = new ManagedCommand()
                {
                    CanExecuteHandler = _ => SelectedSolution.HasSelection,
                    ExecuteHandler = _ =>
                    {
                        // Stays null when the solution already has a file name, so SaveSolution is
                        // called with null and no dialog appears; only a solution without a file
                        // name prompts for a path.
                        string fileNameToSave = null;
                        if (SelectedSolution.Value.FileName == null)
                        {
                            
                            var saveFileDialog = new SaveFileDialog
                            {
                                DefaultExt = SolutionManager.SolutionExtension,
                                Filter = SolutionManager.SolutionFileFilter
                            };
                            var result = saveFileDialog.ShowDialog();
                            // With result false, !result is true and the save is abandoned; with
                            // result true, !result is false and the save continues.
                            if ((!result) ?? false)
                                return;
                            fileNameToSave = saveFileDialog.FileName;
                        }
                        SolutionManager.SaveSolution(fileNameToSave);
                        // Runs after SaveSolution, so the message shows the file name as it stands
                        // once the save returns.
                        InformSave();
                    }
                };

                c.Metadata.Add(new ToolTip(UserMessages.SaveFileToolTip));

                // Pairs with the HasSelection check in CanExecuteHandler; the always-enabled
                // commands carry no such metadata.
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                            DefaultMenus.File, UserMessages.SaveMenuItem
                    }
                });
           c.Metadata.Add(new Controls.LSToolbarButton<Modules.IToolbar> { Icon = "save" });
                return c;
            }
        }

        /// <summary>
        /// Shows an OK information box whose text is SolutionSavedMessage formatted with the
        /// selected solution's file name, so it needs a selection, which the CanExecute of both
        /// save commands requires.
        /// </summary>
        protected void InformSave()
        {
            DialogSvc.ShowMessageBox(UserMessages.SolutionSavedMessage.FormatStr(SelectedSolution.Value.FileName), UserMessages.SolutionSavedTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [SingleInstanceCommand]
        public virtual IManagedCommand SaveAsSolution
        {
            get
            {
                var c = new ManagedCommand()
                {
                    CanExecuteHandler = _ => SelectedSolution.HasSelection,
                     ExecuteHandler = _ =>
                     {
                         // Unlike SaveSolution, this always prompts, even when the solution
                         // already has a file name, and saves to the chosen path.
                         var saveFileDialog = new SaveFileDialog
                                         {
                                                 DefaultExt = SolutionManager.SolutionExtension,
                                                 Filter = SolutionManager.SolutionFileFilter
                                         };

                         var result = saveFileDialog.ShowDialog();
                if ((!result) ?? false)
                                     return;

                         SolutionManager.SaveSolution(saveFileDialog.FileName);
                         InformSave();
                     }
                     };

                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());


                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                            DefaultMenus.File, UserMessages.SaveAsMenuItem
                    }
                });
                return c;
            }
        }

        public IManagedCommand DefaultSolution
        {
            get
            {
                // Loads the default solution through SolutionManager and has no selection
                // requirement.
                var c = new ManagedCommand()
                           {
                                   ExecuteHandler = _ => SolutionManager.LoadDefaultSolution(),
                                   CanExecuteHandler = _ => true
                           };

                c.Metadata.Add(new MainMenuOption
                {
                    MenuPath = new MenuPath
                    {
                            DefaultMenus.File, UserMessages.LoadDefaultSolutionMenuItem
                    }
                });

                return c;
            }
        }
    }
}
