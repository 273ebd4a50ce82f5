using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Obrivan.Utils;

namespace Obsidian.Services.Hid
{
	/// <summary>
	/// Watches the machine's HID devices through HidSharp's device list and opens the device the
	/// program looks for. DeviceArrived and DeviceRemoved are raised on the attached window's
	/// dispatcher, because their handlers update the UI.
	/// </summary>
	public class HidDeviceManager
	{
		Dispatcher _dispatcher;
		HashSet<string> _devicePaths;

		public event EventHandler DeviceArrived;
		public event EventHandler DeviceRemoved;

		public void Attach(Window window)
		{
			_dispatcher = window.Dispatcher;
			_devicePaths = GetDevicePaths();
			HidSharp.DeviceList.Local.Changed += OnDeviceListChanged;
		}

		/// <summary>
		/// HidSharp raises Changed on its own thread; the lists are compared on the dispatcher, and
		/// a HID device gone raises DeviceRemoved, a new one DeviceArrived.
		/// </summary>
		void OnDeviceListChanged(object sender, HidSharp.DeviceListChangedEventArgs e)
		{
			_dispatcher.BeginInvoke(new Action(() =>
			{
				var oldPaths = _devicePaths;
				_devicePaths = GetDevicePaths();
				if (oldPaths.Except(_devicePaths).Any())
					DeviceRemoved.RaiseIfExits(this, EventArgs.Empty);
				if (_devicePaths.Except(oldPaths).Any())
					DeviceArrived.RaiseIfExits(this, EventArgs.Empty);
			}));
		}

		static HashSet<string> GetDevicePaths()
		{
			return new HashSet<string>(HidSharp.DeviceList.Local.GetHidDevices().Select(b => b.DevicePath));
		}

		/// <summary>
		/// Opens the first HID device with this vendor and product id, or returns null when none is
		/// plugged in.
		/// </summary>
		public HidDevice FindDevice(int vendorId, int productId)
		{
			var hidDevice = HidSharp.DeviceList.Local.GetHidDevices(vendorId, productId).FirstOrDefault();
			if (hidDevice == null)
				return null;

			var device = new HidDevice();
			device.Initialise(hidDevice.DevicePath);
			return device;
		}
	}
}
