/*
 * A toolbar button that switches between connect and disconnect commands depending on whether a
 * device is selected. The constructor passes the instance to the initialization service, and the
 * attributed properties are set nowhere else here. When the selection changes, notifications for
 * CurrentCommand and Tooltip are raised at once, and the notification for Image follows a second
 * later.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Obsidian.Commands;
using Obsidian.Controls;
using Obrivan.CAL.Selection;
using Obsidian.Events;
using Obrivan.CAL.Services;
using Obsidian.Modules;
using Obsidian.Services;
using Obrivan.UIComposition.Commanding;
using Obrivan.Core;
using Obrivan.UIComposition;
using ToolTip = Obrivan.UIComposition.Commanding.ToolTip;
using Obsidian.Services.Devices;
using Obrivan.Utils;

namespace Obsidian.ToolbarElements.ConnectionButton
{
    class ConnectionButtonViewModel : ObservableObject, IConnectionButtonViewModel, INotifyPropertyChanged
    {
        [Selection]
        public SelectedDevice SelectedDevice { get; set; }
        [Service]
        public DeviceManager DeviceManager { get; set; }
        [Command(typeof(IDeviceCommands))]
        public IManagedCommand ConnectToDevice { get; set; }
        [Command(typeof(IDeviceCommands))]
        public IManagedCommand DisconnectFromDevice { get; set; }

        public IManagedCommand CurrentCommand
        {
            // With a selection the button offers Disconnect, otherwise Connect.
            get { return SelectedDevice.HasSelection ? DisconnectFromDevice : ConnectToDevice; }
        }

        public String Tooltip
        {
            // The tooltip is derived from the current command, so it must be re-announced whenever
            // CurrentCommand changes.
            get { return CurrentCommand.Metadata.GetValue((ToolTip tt) => tt.DisplayText, null); }
        }

        /// <summary>
        /// The argument objects are built once per type and reused on every notification.
        /// </summary>
        public static PropertyChangedEventArgs CurrentCommandEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((ConnectionButtonViewModel _) => _.CurrentCommand);
        public static PropertyChangedEventArgs TooltipEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((ConnectionButtonViewModel _) => _.Tooltip);
        public static PropertyChangedEventArgs ImageEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((ConnectionButtonViewModel _) => _.Image);


        public ConnectionButtonViewModel(IObjectInitializationService initSvc)
        {
            initSvc.Initialize(this);
        }

        [Handles(typeof(SelectedDevice))]
        protected async void OnSelectedDevice()
        {
            RaisePropertyChanged(CurrentCommandEventArgs);
            RaisePropertyChanged(TooltipEventArgs);
            if (SelectedDevice.Value != null)
            {
                // Image is refreshed only when a device value exists, and only after a one-second
                // wait.
                await Task.Delay(1000);
                RaisePropertyChanged(ImageEventArgs);
            }
        }

        public Object Image
        {
            get
            {
                // An auto-connect setting chooses the "ConnectA" icon key, otherwise "Connect".
                if (DeviceManager.AutoConnect)
                {
                    return LSToolbarButton<IToolbar>.CreateContent("", "ConnectA");
                }
                else
                {
                    return LSToolbarButton<IToolbar>.CreateContent("", "Connect");
                }
            }
        }
    }
}
