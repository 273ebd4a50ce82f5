/*
 * Watches for a USB HID device with a fixed vendor and product id and turns it into the
 * application's selected light saber or LED device. Arrival and removal events, Initialize and
 * ConnectToDevice all lead into UpdateDevice. UpdateDevice clears the current selection, probes
 * the raw device for its hardware id and serial number, and publishes the wrapped device through
 * the SelectedDevice, SelectedPerspective and SelectedConfig selections. DisconnectFromDevice ends
 * the session and waits briefly for the matching removal event through a shared
 * TaskCompletionSource. Initialize must run before the other members, since it creates
 * HidDeviceManager.
 */
using Obrivan.CAL.Services;
using Obrivan.Utils;
using JalsaLor.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Forms;

using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services.Devices;
using Obsidian.Services.Hid;
using Obsidian.Solution;


namespace Obsidian.Services
{
    public class DeviceManager
    {
        const int VendorId = 1240;
        const int ProductId = 64055;
        /// <summary>
        /// Hardware ids checked by IsLightSaber and IsLEDDevice; UpdateDevice rejects a device with
        /// any other id as unsupported.
        /// </summary>
        const int LightSaberId = 2;
        const int LEDSaberId = 0;

        /// <summary>
        /// Set only by DisconnectFromDevice; the next removal event completes and clears it instead
        /// of starting a reconnect.
        /// </summary>
        private TaskCompletionSource<bool> deviceDisconnectEvent;

        /// <summary>
        /// Gets the selected LightSaber
        /// </summary>
        [Selection]
        public SelectedDevice SelectedDevice { get; set; }

        /// <summary>
        /// Gets the selected perspective (ILightSaberPerspective, ILedPerspective etc.)
        /// </summary>
        [Selection]
        public SelectedPerspective SelectedPerspective { get; set; }

        /// <summary>
        /// Gets the selected config
        /// </summary>
        [Selection]
        public SelectedConfig SelectedConfig { get; set; }

        [Selection]
        public CommandExecuting CommandExecuting { get; set; }

        [Service]
        public IDialogSvc DialogSvc { get; set; }

        [Service]
        public AsyncProgressDialogSvc AsyncProgressDialogSvc { get; set; }

        /// <summary>
        /// When false, arrival and removal events do not call UpdateDevice, though a pending
        /// disconnect wait is still completed; UpdateDevice sets it false after a
        /// ConnectionLostException.
        /// </summary>
        public bool AutoConnect { get; set; }

        /// <summary>
        /// True while UpdateDevice is probing a device, so any UpdateDevice call made in that time
        /// returns at once.
        /// </summary>
        private ScopedValue<bool> isConnecting = new ScopedValue<bool>();


        public DeviceManager(IObjectInitializationService initSvc)
        {
            AutoConnect = true;
            initSvc.Initialize(this);
        }


        /// <summary>
        /// The first UpdateDevice picks up a device already connected at startup, while the two
        /// handlers deal with later changes.
        /// </summary>
        public async void Initialize(Window mainWnd)
        {
            HidDeviceManager = new HidDeviceManager();
            HidDeviceManager.Attach(mainWnd);
            
            HidDeviceManager.DeviceArrived += HidDeviceManager_DeviceArrived;
            HidDeviceManager.DeviceRemoved += HidDeviceManager_DeviceRemoved;
            using (var waitForConnectionModalView = AsyncProgressDialogSvc.ShowProgress(UserMessages.ConnectingToDeviceMessage))
            {
                await UpdateDevice();
            }

        }


        /// <summary>
        /// Handle a device being removed (lost in the sunder)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void HidDeviceManager_DeviceRemoved(object sender, EventArgs e)
        {
            // A disconnect is waiting, so this removal is the expected one: release the waiter and
            // skip reconnecting.
            if (deviceDisconnectEvent != null)
            {
                deviceDisconnectEvent.SetResult(true);
                deviceDisconnectEvent = null;
                return;
            }
            if (!AutoConnect)
                return;

            using (var waitForDeviceToDisconnectView = AsyncProgressDialogSvc.ShowProgress(UserMessages.DisconnectingFromDeviceMessage))
            {
                await UpdateDevice();
            }
        }

        private async void HidDeviceManager_DeviceArrived(object sender, EventArgs e)
        {
            if (!AutoConnect)
                return;
            using (var waitForConnectionModalView = AsyncProgressDialogSvc.ShowProgress(UserMessages.ConnectingToDeviceMessage))
            {
                await UpdateDevice();
            }
        }

        /// <summary>
        /// UpdateDevice treats a null result as no device present.
        /// </summary>
        public IRawDevice GetDevice()
        {
            //it doesnt matter what protocol driver/reader/writer we need, just want device itself
            return HidDeviceManager.FindDevice(VendorId, ProductId);
        }

        public bool IsLightSaber(Device device)
        {
            return device.HardwareId == LightSaberId;
        }

        public bool IsLEDDevice(Device device)
        {
            return device.HardwareId == LEDSaberId;
        }


        async Task UpdateDevice()
        {
            if (isConnecting.Value)
                return;

            // The old selection is cleared first, so a failed probe leaves nothing selected.
            ForceDisconnectDevice();

            try
            {


                var rawDevice = GetDevice();
                // No matching device is not an error: the selection stays null and nothing is
                // thrown.
                if (rawDevice == null)
                {
                    SelectedDevice.Value = null;
                    return;
                }

                // Hooked before the handshake, so the probe traffic is logged too.
                rawDevice.DataEvent += OnHidDeviceDataEvent;

                using (CommandExecuting.Begin())
                using (isConnecting.BeginValueScope(true))
                using (var d = new Device(rawDevice, false))
                {
                    Exception innerEx = null;

                    try
                    {
                        await d.UpdateId();
                        await d.UpdateSerialNumbar();
                        // Hardware id decides the wrapper and the perspective: id 2 gives a
                        // LightSaberDevice, and id 0 gives a LedDevice.
                        if (IsLightSaber(d))
                        {
                            SelectedDevice.Value = await CreateLightSaberDevice(d);
                            SelectedPerspective.Value = typeof(ILightSaberPerspective);
                        }
                        else if (IsLEDDevice(d))
                        {
                            SelectedDevice.Value = await CreateLedDevice(d);
                            SelectedPerspective.Value = typeof(ILedPerspective);
                        }
                        else
                        {
                            // Unknown id: the session is ended and the raw device released before
                            // throwing, and the outer catch wraps the exception.
                            await d.Bye();
                            rawDevice.Dispose();
                            throw new UnrecognizedOrUnsupportedDevice(d.HardwareId);
                        }                  

                    }
                    catch (ConnectionLostException ex)
                    {
                        // A lost connection also stops automatic reconnects from later arrival and
                        // removal events until AutoConnect is set again.
                        AutoConnect = false;
                        innerEx = ex;
                    }
                    catch (Exception ex)
                    {
                        innerEx = ex;
                    }
                    // On any failure the session end is attempted and its errors are ignored,
                    // logging is unhooked and the raw device is released before the exception is
                    // thrown again.
                    if(innerEx != null)
                    {
                        try
                        {
                            await d.Bye();
                        }
                        catch
                        {
                            //IGNORED
                        }
                        rawDevice.DataEvent -= OnHidDeviceDataEvent;
                        rawDevice.Dispose();
                        throw innerEx;
                    }

                    
                }
            }
            catch (Exception ex)
            {
                // Every failure, including an unsupported device, ends with no selection and a
                // DeviceConnectionFailedException that wraps the cause.
                SelectedDevice.Value = null;
                throw new DeviceConnectionFailedException(ex);
            }
        }

        private void OnHidDeviceDataEvent(object sender, RawDeviceEventArgs e)
        {
            // Null when nothing is selected, which includes the probe itself, because UpdateDevice
            // cleared the selection; the buffer is written as dashed hex, so bytes 0x01 0xAB log
            // as "01-AB".
            var serialNumber = SelectedDevice.Value.IfNotNull(b => b.SerialNumber, null);
            Logger.Instance.WriteLogLine("Serial Number {0}, Type: {1}, Buffer: {2} " ,serialNumber
                ,e.TransmisionType ,BitConverter.ToString(e.Buffer));
        }

        protected virtual Task<LedDevice> CreateLedDevice(Device rawDevice)
        {
            return Task.FromResult(new LedDevice(rawDevice, true));
        }

        /// <summary>
        /// The security key is read before the parameters; the parameters fill a new configuration,
        /// which becomes SelectedConfig.
        /// </summary>
        protected virtual async Task<LightSaberDevice> CreateLightSaberDevice(Device rawDevice)
        {
            var ret = new LightSaberDevice(rawDevice, true);
            await ret.UpdateSecurityKey();
            var param = new LightSaberConfiguration();
            
            await ret.UpdateParameters(param);
            SelectedConfig.Value = param;
            return ret;
        }

        public HidDeviceManager HidDeviceManager { get; private set; }

        public async Task Shutdown()
        {
            await DisconnectFromDevice();
        }

        /// <summary>
        /// Tears down without talking to the device: it unhooks logging, disposes the selection if
        /// there is one, stamps LastDisconnect and clears the device and config selections, even
        /// when nothing was selected.
        /// </summary>
        public void ForceDisconnectDevice()
        {
            var d = SelectedDevice.Value;
            d.IfNotNull(b =>
            {
                b.RawDevice.DataEvent -= OnHidDeviceDataEvent;
                b.Dispose();
            });
            
            LastDisconnect = DateTime.Now;
            SelectedDevice.Value = null;
            SelectedConfig.Value = null;
        }

        /// <summary>
        /// Sends the session end, then waits for the removal event or 1000 ms, whichever comes
        /// first, and then clears everything either way.
        /// </summary>
        public async Task DisconnectFromDevice()
        {
           
            using (CommandExecuting.Begin())
            {
               var device = SelectedDevice.Value;
                if (device != null)
                {
                    await device.Bye();
                    deviceDisconnectEvent = new TaskCompletionSource<bool>();
                    await Task.WhenAny(new Task[] { deviceDisconnectEvent.Task, Task.Delay(1000) });
                }
                ForceDisconnectDevice();
            }
        }



        /// <summary>
        /// Makes one attempt, then up to three more one second apart; if the fourth attempt still
        /// finds nothing, it throws DeviceNotFoundException after about three seconds. A failed
        /// probe throws from UpdateDevice and is not retried.
        /// </summary>
        public async Task ConnectToDevice()
        {
            //we should have gotten the insert event...
            //but in case we didnt (window bug?)
            //wait for 3 seconds 
            int waitCount = 3;
            await UpdateDevice();
            while (!SelectedDevice.HasSelection)
            {
                if (waitCount == 0)
                    throw new DeviceNotFoundException();


                //sleep for a bit to try to catch insert event..
                await Task.Delay(1000);
                waitCount--;
                await UpdateDevice();

            }
        }

        /// <summary>
        /// When we last disconnected from device
        /// </summary>
        public DateTime LastDisconnect { get; set; }
    }
}
