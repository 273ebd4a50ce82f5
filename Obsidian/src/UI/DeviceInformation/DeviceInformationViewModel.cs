/*
 * Presents the selected device's identity fields as display strings and, for LED devices, loads a
 * configuration asynchronously to fill the UID, Overdrive and VBat properties. HardwareId,
 * FirmawareId, SerialNumber, SecurityKey and the two type flags are computed from Device on every
 * read, so each reflects whatever SelectedDevice currently holds. The three config-backed
 * properties keep their own fields and raise change notifications through SetProperty when
 * GetConfig assigns them. Device dereferences SelectedDevice, so that property must be set before
 * any of these members is read.
 */
using System;
using System.ComponentModel;
using System.Text;

using Obsidian.Services;
using Obsidian.Events;
using Obsidian.Services.Devices;

using Obrivan.Utils;
using Obrivan.CAL.Services;
using System.Security.Cryptography;
using System.Globalization;
using Obsidian.Solution;
using Obrivan.CAL.Selection;

namespace Obsidian.UI.DeviceInformation
{
    class DeviceInformationViewModel : Obrivan.Core.ObservableObject, IDeviceInformationViewModel
    {
        /// <summary>
        /// Event args are built once from a property expression and held in static fields, so
        /// notifications reuse one instance per property.
        /// </summary>
        public static PropertyChangedEventArgs HardwareIdEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.HardwareId);

        public static PropertyChangedEventArgs FirmawareIdEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.FirmawareId);


        public static PropertyChangedEventArgs SerialNumberEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.SerialNumber);

        public static PropertyChangedEventArgs SecurityKeyEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.SecurityKey);

        public DeviceInformationViewModel(IObjectInitializationService initSvc)
        {
            // Initialize must run before GetConfig, because GetConfig reads Device through
            // SelectedDevice and would throw a NullReferenceException if it were still unset.
            initSvc.Initialize(this);
            GetConfig();
        }


        [Selection]
        public SelectedDevice SelectedDevice { get; set; }

        public Device Device
        {
            // Throws if SelectedDevice is null.
            get { return SelectedDevice.Value; }
        }

        public string HardwareId
        {
            get
            {
                // The invariant culture keeps the text the same whatever the user's locale is.
                return Device.HardwareId.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string FirmawareId
        {
            get
            {
                return Device.FirmwareVersion.ToString();
            }
        }

        public string SerialNumber
        {
            get
            {
                return Device.SerialNumber;
            }
        }

        public string SecurityKey
        {
            get
            {
                // The displayed value is the MD5 hash of the key's bytes, not the key itself.
                var md5 = new MD5CryptoServiceProvider();

                // GetBytes uses the machine's byte order, so the hash depends on that order.
                var data = BitConverter.GetBytes(Device.SecurityKey);
                var hash = md5.ComputeHash(data);

                // This gives dash-separated uppercase hex pairs, so a 16-byte MD5 hash becomes 47
                // characters.
                var sHash = BitConverter.ToString(hash);

                return sHash;
            }
        }

        #region UID

        string _UID;
        public string UID
        {
            get { return _UID; }
            set { SetProperty(ref _UID, value, UIDEventArgs); }
        }

        public static PropertyChangedEventArgs UIDEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.UID);


        /// <summary>
        /// Because the method is async void, the constructor does not wait for it, and callers
        /// cannot observe its exceptions. For a device that is not an LedDevice, nothing is
        /// assigned and all three values stay null.
        /// </summary>
        public async void GetConfig()
        {
            if (IsLEDDevice)
            {
                var d = (LedDevice)Device;
                var conf = await d.GetConfig();
                Overdrive = conf.Overdrive.ToString();
                UID = conf.UID.ToString();
                // The raw value is in tenths. For example, 37 becomes 3.7, formatted with the
                // current culture, so some locales show "3,7".
                VBat = ((double)conf.VBat / 10).ToString();
            }
        }

        #endregion

        #region Overdrive

        string _Overdrive;
        public string Overdrive
        {
            get { return _Overdrive; }
            set { SetProperty(ref _Overdrive, value, OverdriveEventArgs); }
        }


        public static PropertyChangedEventArgs OverdriveEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.Overdrive);


        #endregion

        #region VBat

        string _VBat;
        public string VBat
        {
            get { return _VBat; }
            set { SetProperty(ref _VBat, value, VBatEventArgs); }
        }


        public static PropertyChangedEventArgs VBatEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.VBat);

        #endregion

        public static PropertyChangedEventArgs IsLEDDeviceEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.IsLEDDevice);
        public bool IsLEDDevice
        {
            get
            {
                return Device is LedDevice;
            }
        }

        public static PropertyChangedEventArgs IsSoundDeviceEventArgs = ReflectionUtils.GetPropertyChangedEventArgs((DeviceInformationViewModel _) => _.IsSoundDevice);
        public bool IsSoundDevice
        {
            get
            {
                // Sound capability is decided by the runtime type alone, with LightSaberDevice
                // counting as a sound device.
                return Device is LightSaberDevice;
            }
        }
    }
}
