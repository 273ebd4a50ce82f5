/*
 * Exposes light-saber device actions as ready-made command objects for the UI composition
 * framework. The services and selections are virtual properties marked for lazy initialization.
 * Each command property builds its own ManagedCommand with a can-execute predicate, an async
 * execute handler and metadata for menus, toolbars and selection-driven invalidation. The
 * device-writing commands run inside a CommandExecuting scope and a progress dialog, and their
 * can-execute checks refuse to run while CommandExecuting.Value is true.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Menus;
using Unity;
using Obsidian.Commands;
using Obsidian.Controls;
using Obsidian.Events;
using Obsidian.Modules;
using Obsidian.Resources;
using Obsidian.Services;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using Obsidian.UI.WriteFilesOperation;
using Obrivan.Utils;
using System.Windows;

namespace Obsidian.Commands
{
    /// <summary>
    /// The empty constructor sets none of the service or selection properties, so they stay null
    /// until filled from outside.
    /// </summary>
    public class LightSaberCommands : ILightSaberCommands, ICommandContainer
    {
        #region Constructors

        public LightSaberCommands()
        {
        }

        #endregion
        #region Auto Services

        [LazyInitService]
        public virtual IDialogSvc DialogSvc { get; set; }

        [LazyInitService]
        public virtual AsyncProgressDialogSvc AsyncProgressDialogSvc { get; set; }

        [LazyInitService]
        public virtual DeviceManager DeviceManager { get; set; }

        [LazyInitService]
        public virtual IUnityContainer UnityContainer { get; set; }

        [LazyInitService]
        public virtual LightSaberConfigurator LightSaberConfigurator { get; set; }

        [LazyInitService]
        public virtual LightSaberSolutionManager SolutionManager { get; set; }

        #endregion
        #region Auto Selection

        [LazyInitSelection]
        public virtual SelectedDevice SelectedDevice { get; set; }

        [LazyInitSelection]
        public virtual SelectedSolution SelectedSolution { get; set; }

        [LazyInitSelection]
        public virtual SelectedConfig SelectedConfig { get; set; }

        [LazyInitSelection]
        public virtual CommandExecuting CommandExecuting { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Null both when nothing is selected and when the selected device is of another type; the
        /// can-execute checks test this before any handler dereferences it.
        /// </summary>
        public LightSaberDevice LightSaberDevice
        {
            get { return SelectedDevice.Value as LightSaberDevice; }
        }

        #endregion

        #region ICommandContainer Members

        public IManagedCommand Test
        {
            get
            {
                var c = new ManagedCommand();
                c.CanExecuteHandler = _ => LightSaberDevice != null;
                // The second WriteLess starts only after the first returned task completes.
                c.ExecuteHandler = async x =>
                {
                    await LightSaberDevice.WriteLess(1000, new byte[100]);
                    await LightSaberDevice.WriteLess(1000, new byte[100]);
                };

                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
                return c;
            }
        }

        public IManagedCommand UpdateParameters
        {
            get
            {
                // Every read of the property builds a new ManagedCommand, so handlers and metadata
                // are never shared between callers.
                var c = new ManagedCommand();
                // Enabled only with a LightSaberDevice, a selected configuration and
                // CommandExecuting false; the three AutoInvalidateOnSelection entries below name
                // exactly these selections.
                c.CanExecuteHandler = _ => LightSaberDevice != null && SelectedConfig.HasSelection && !CommandExecuting.Value;
                c.ExecuteHandler = async x =>
                    {
                        // The usings nest, so the progress dialog is disposed first and the
                        // CommandExecuting scope second, even when UpdateParameters throws.
                        using (CommandExecuting.Begin())
                        using (var dialog = AsyncProgressDialogSvc.ShowProgress(UserMessages.ReadingConfigurationMessage))
                        {
                            await LightSaberDevice.UpdateParameters(SelectedConfig.Value);
                        }
                    };

                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                c.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedConfig, LightSaberConfiguration>());
                c.Metadata.Add(new MainMenuOption()
                {
                    MenuPath = new MenuPath()
                    {
                        DefaultMenus.SoundBoard,
                        UserMessages.ReadParametersMenuItem,
                    }
                });

                return c;
            }
        }

        public IManagedCommand WriteParameters
        {
            get
            {
                var c = new ManagedCommand();
                c.CanExecuteHandler = _ => LightSaberDevice != null && SelectedConfig.HasSelection && !CommandExecuting.Value;
                c.ExecuteHandler = async x =>
                    {
                        using (CommandExecuting.Begin())
                        using (var dialog = AsyncProgressDialogSvc.ShowProgress(UserMessages.ReadingConfigurationMessage))
                        {
                            // Each await finishes before the next step, so the reset only follows
                            // a completed write and the forced disconnect only follows the reset;
                            // an exception skips the later steps while the usings still close the
                            // dialog and scope.
                            await LightSaberDevice.WriteConfiguration(SelectedConfig.Value);
                            await LightSaberDevice.Reset();
                            DeviceManager.ForceDisconnectDevice();
                        }
                    };

                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                c.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedConfig, LightSaberConfiguration>());
                c.Metadata.Add(new MainMenuOption()
                {
                    MenuPath = new MenuPath()
                    {
                        DefaultMenus.SoundBoard,
                        UserMessages.WriteParametersMenuItem,
                    }
                });

                return c;
            }
        }

        public IManagedCommand WriteSoundFiles
        {
            get
            {
                var c = new ManagedCommand();
                // Tests the device type directly instead of through LightSaberDevice, with the
                // same effect for a null selection.
                c.CanExecuteHandler = _ =>
                    SelectedSolution.HasSelection &&
                    SelectedDevice.Value is LightSaberDevice &&
                    !CommandExecuting.Value;

                c.ExecuteHandler = async @_ =>
                    {
                        // The try wraps the usings, so the dialog and CommandExecuting scope are
                        // already disposed when either catch runs.
                        try
                        {
                            // The same source goes to the progress dialog and, as a token, to the
                            // write, tying both to one cancellation.
                            var ctSource = new CancellationTokenSource();
                            var progress = new Progress<ProgressReport>(
                             p => Trace.WriteLine("{0}: {1}".FormatStr(p.CurrentStep, p.Progress))
                         );

                            using (CommandExecuting.Begin())
                            using (var dialog = AsyncProgressDialogSvc.ShowProgress<IWriteFilesOperationViewModel>(
                                UserMessages.BeginWriteConfigToDeviceMessage,
                                progress,
                                ctSource
                            ))
                            {
                                await LightSaberConfigurator.WriteSolutionToDevice(ctSource.Token, progress);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // TaskCanceledException derives from OperationCanceledException and
                            // also lands here; this clause must precede the general one or
                            // cancellation would be wrapped as a failure.
                            DialogSvc.ShowMessageBox(UserMessages.OperationCanceledMessage);
                        }
                        catch (Exception e)
                        {
                            // Any other failure, including one raised while showing the dialog,
                            // surfaces as DeviceConfigurationFailedException carrying the original
                            // exception.
                            throw new DeviceConfigurationFailedException(e);
                        }
                    };

                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
                c.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
                c.Metadata.Add(new ToolTip(UserMessages.WriteSoundFileToDeviceToolTip));
                c.Metadata.Add(new MainMenuOption()
                {
                    MenuPath = new MenuPath()
                    {
                        DefaultMenus.SoundBoard,
                        UserMessages.WriteSoundFilesMenuItem,
                    }
                });

                // Adds a toolbar button limited to perspectives of type ILightSaberPerspective,
                // alongside the menu entry above.
                c.Metadata.Add(new LSToolbarButton<IToolbar>()
                {
                    Icon = "download",
                    SupportedPerspectives = new Types<ILightSaberPerspective>(),
                });

                return c;
            }
        }

        public IManagedCommand LoadDefaultConfiguration
        {
            get
            {
                var c = new ManagedCommand();
                // Unlike the device-writing commands, this handler runs outside a CommandExecuting
                // scope and its can-execute check ignores that flag.
                c.ExecuteHandler = _ => SolutionManager.LoadDefaultConfiguration();
                c.CanExecuteHandler = _ => SelectedDevice.Value is LightSaberDevice;
                c.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                c.Metadata.Add(new MainMenuOption()
                {
                    MenuPath = new MenuPath()
                    {
                        DefaultMenus.SoundBoard,
                        UserMessages.LoadDefaultConfigMenuItem,
                    }
                });

                return c;
            }
        }
        #endregion
    }
}
