/*
 * Builds the device commands for connecting, disconnecting, resetting and showing information
 * about the selected device. Their CanExecute handlers read the SelectedDevice and
 * CommandExecuting selections, and AutoInvalidateOnSelection metadata names those same selections
 * on each command. The guarded commands can start only while CommandExecuting.Value is false, and
 * their handlers hold CommandExecuting.Begin for the length of their work. Connect and disconnect
 * also show a progress dialog from AsyncProgressDialogSvc while they call DeviceManager. Every
 * getter returns a newly built command.
 */
namespace Obsidian.Commands
{
    using System;
    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Common;
    using Obrivan.UIComposition.Menus;
    using Unity;
    using Obsidian.Events;
    using Obsidian.Resources;
    using Obsidian.Services;
    using Obsidian.Services.Devices;
    using Obsidian.UI.DeviceInformation;

    public class DeviceCommands : IDeviceCommands, ICommandContainer
    {
        [LazyInitService]
        public virtual Obrivan.CAL.Services.IDialogSvc DialogSvc { get; set; }

        [LazyInitService]
        public virtual AsyncProgressDialogSvc AsyncProgressDialogSvc { get; set; }

        [LazyInitService]
        public virtual DeviceManager DeviceManager { get; set; }

        /// <summary>
        /// These selection values are read each time CanExecute or an execute handler runs, not
        /// when a command is built, so later changes are seen.
        /// </summary>
        [LazyInitSelection]
        public virtual SelectedDevice SelectedDevice { get; set; }

        [LazyInitSelection]
        public virtual CommandExecuting CommandExecuting { get; set;}

        [LazyInitService]
        public virtual IUnityContainer UnityContainer { get; set; }

        public IManagedCommand DeviceConnection
        {
            get
            {
                ManagedCommand deviceConnection = new ManagedCommand();

                deviceConnection.CanExecuteHandler = _ => this.SelectedDevice.HasSelection;
                deviceConnection.ExecuteHandler = _ => 
                { };

                deviceConnection.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());

                return deviceConnection;
            }
        }

        public IManagedCommand DisconnectFromDevice
        {
            get
            {
                ManagedCommand disconnect = new ManagedCommand();

                // Requires a selected device and no guarded command running. This is the opposite
                // device condition from ConnectToDevice, so at most one of connect and disconnect
                // is enabled at a time.
                disconnect.CanExecuteHandler = _ => this.SelectedDevice.HasSelection && this.CommandExecuting.Value == false;
                disconnect.ExecuteHandler = async _ =>
                {
                    // Both handles start null so the finally block disposes only what was
                    // obtained: if Begin or ShowProgress throws, the handle not yet assigned is
                    // skipped.
                    IDisposable executing = null;
                    IAsyncDialogHandle progress = null;

                    try
                    {
                        executing = this.CommandExecuting.Begin();
                        progress = this.AsyncProgressDialogSvc.ShowProgress(UserMessages.DisconnectingFromDeviceMessage, null, null);

                        // AutoConnect is cleared before the await, so it stays off even when
                        // DisconnectFromDevice throws.
                        this.DeviceManager.AutoConnect = false;
                        await this.DeviceManager.DisconnectFromDevice();
                    }

                    finally
                    {
                        // Released in the reverse order of acquisition: the progress dialog first,
                        // then the executing state. Both run whether or not the await threw.
                        if (progress != null) progress.Dispose();
                        if (executing != null) executing.Dispose();
                    }
                };

                // Both selections that CanExecute reads are listed, so a new CanExecute condition
                // on another selection would need its own entry here.
                disconnect.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                disconnect.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());

                disconnect.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.Connection,
                            UserMessages.DisconnectMenuItem
                        }
                    });

                disconnect.Metadata.Add(new ToolTip(UserMessages.DisconnectToolTip));

                return disconnect;
            }
        }

        public IManagedCommand ConnectToDevice
        {
            get
            {
                ManagedCommand connect = new ManagedCommand();

                // Requires no selected device and no guarded command running, the exact opposite
                // device condition from DisconnectFromDevice.
                connect.CanExecuteHandler = _ => this.SelectedDevice.HasSelection == false && this.CommandExecuting.Value == false;
                connect.ExecuteHandler = async _ =>
                {
                    IDisposable executing = null;
                    IAsyncDialogHandle progress = null;

                    try
                    {
                        executing = this.CommandExecuting.Begin();
                        progress = this.AsyncProgressDialogSvc.ShowProgress(UserMessages.ConnectingToDeviceMessage, null, null);

                        // AutoConnect is set only after ConnectToDevice completes, so a failed
                        // connect leaves the previous AutoConnect value as it was.
                        await this.DeviceManager.ConnectToDevice();
                        this.DeviceManager.AutoConnect = true;
                    }

                    finally
                    {
                        if (progress != null) progress.Dispose();
                        if (executing != null) executing.Dispose();
                    }
                };

                connect.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                connect.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());

                connect.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.Connection,
                            UserMessages.ConnectMenuItem
                        }
                    });

                connect.Metadata.Add(new ToolTip(UserMessages.ConnectToolTip));

                return connect;
            }
        }

        public IManagedCommand DeviceInformation
        {
            get
            {
                ManagedCommand information = new ManagedCommand();

                information.CanExecuteHandler = _ => this.SelectedDevice.HasSelection;
                // No CommandExecuting check here, so the dialog can still be opened while a
                // disconnect or reset holds the executing state.
                information.ExecuteHandler = _ => this.DialogSvc.ShowDialog<IDeviceInformationViewModel>();

                information.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());

                information.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.Connection,
                            UserMessages.DeviceInformatioMenuItem
                        }
                    });


                return information;
            }
        }

        public IManagedCommand ResetDevice
        {
            get
            {
                ManagedCommand reset = new ManagedCommand();

                reset.CanExecuteHandler = _ => this.SelectedDevice.HasSelection && this.CommandExecuting.Value == false;
                reset.ExecuteHandler = async _ =>
                {
                    IDisposable executing = null;

                    try
                    {
                        executing = this.CommandExecuting.Begin();

                        // SelectedDevice.Value is read when the command runs. No progress dialog
                        // is shown; only the executing state is held until the reset finishes.
                        await this.SelectedDevice.Value.Reset();
                    }

                    finally
                    {
                        // Reset acquires just this one handle, so it is the only one released,
                        // even when Reset throws.
                        if (executing != null) executing.Dispose();
                    }
                };

                reset.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
                reset.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());

                reset.Metadata.Add(
                    new MainMenuOption()
                    {
                        MenuPath = new MenuPath()
                        { 
                            DefaultMenus.Connection,
                            UserMessages.ResetDeviceMenuItem
                        }
                    });

                return reset;
            }
        }
    }
}
