/*
 * Turns LED colour and pulse intensities into per-channel on/off timings and sends them to the
 * selected LED device, along with supply voltage and overdrive settings. The settings live in the
 * selected solution's LED data, but when a device has a last-read config, reading prefers that.
 * GetColorConfig is the shared conversion used both for setting a colour and for updating pulses,
 * and a pulse is recomputed before every send. Applying a config writes the solution data first,
 * then pushes it to the device, resets the device and drops the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Obrivan.Utils;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Obsidian.Services {
	public class LedConfigurator {
		DeviceManager deviceManager;
		SelectedDevice selectedDevice;
		SelectedSolution selectedSolution;
		IDialogSvc dialogSvc;

		public LedConfigurator(IObjectInitializationService initSvc) {
			initSvc.Initialize(this);
		}

		[Service]
		public DeviceManager DeviceManager { get => deviceManager; set => deviceManager = value; }

		[Selection]
		public SelectedDevice SelectedDevice { get => selectedDevice; set => selectedDevice = value; }
		[Selection]
		public SelectedSolution SelectedSolution { get => selectedSolution; set => selectedSolution = value; }
		[Service]
		public IDialogSvc DialogSvc { get => dialogSvc; set => dialogSvc = value; }

		/// <summary>
		/// Uses the config last read from a selected LED device, falls back to the solution's
		/// stored config, and is null when neither exists.
		/// </summary>
		public LedConfig Config => SelectedDevice.Value.IfIs((LedDevice b) => b.LastReadConfig, null) ?? LedData.IfNotNull((LedDeviceData b) => b.Config, null);
		/// <summary>
		/// Yields 0 when there is no config.
		/// </summary>
		public short ConfiguredVBat => Config.IfNotNull((LedConfig b) => b.VBat, (short)0);
		public LedDeviceData LedData {
			get { return SelectedSolution.Value.IfNotNull((LightSaberSolution b) => b.LedData, null); }
		}

		public LedDevice Device => SelectedDevice.Value as LedDevice;

		public LedOnOffCollection GetColorConfig(LedType ledType, short overdrive, IEnumerable<byte> colorComponents) {
			// Pairs channels with components by position, and extra items on either side are
			// dropped. Example: component 255, DcMax 100 and overdrive 100 give 1/100*100*100/100
			// = 1.0.
			IEnumerable<double> dutyCycles = ledType.Channels.Zip(colorComponents, delegate (Channel ch, byte v) {
				return (v / 255.0) / 100.0 * ch.DcMax * overdrive / 100.0;
			});
			return (LedOnOffCollection) dutyCycles.Select(delegate (double dc) {
				// The duty cycle is clamped: zero or less gives On 0, Off 1, and 1 or more gives
				// On 1, Off Period+1. Anything in between scales Off by the period.
				if (dc <= 0) return new LedOnOff { On = 0, Off = 1 };
				else if (dc >= 1) return new LedOnOff { On = 1, Off = (short) (ledType.Period + 1) };
				return new LedOnOff {
					On = 1,
					Off = (short) ((dc * ledType.Period) + 1)
				};
			}).ToArray();
		}

		public async Task SetColor(IEnumerable<byte> colorComponents) {
			var ledType = SelectedSolution.Value.LedData.LedType;
			// Silently does nothing when there is no LED type or no selected LED device.
			if (ledType == null) return;

			var config = SelectedSolution.Value.LedData.Config;
			var dev = Device;
			if (dev == null) return;

			var paramters = new LedParamters();
			paramters.Period = ledType.Period;
			paramters.LED = GetColorConfig(ledType, config.Overdrive, colorComponents);

			await dev.SetParameters(paramters);
		}

		public async Task ApplyConfig(LedType ledType, short overdrive, short vBat) {
			// The highest channel minimum is multiplied by 10 to compare with vBat, then divided
			// back for the message. For example, VMin 3.2 gives 32, so vBat 30 prompts the user.
			double minimumVBat = ledType.Channels.Max(ls => ls.VMin)*10;
			if (vBat < minimumVBat) {
				var popRes = DialogSvc.ShowMessageBox(UserMessages.InvalidVBatWarning.FormatStr(minimumVBat/10), UserMessages.InvalidVBatTitle, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
				if (popRes == System.Windows.MessageBoxResult.No) return;
			}
			// The solution data is updated before the send, and the config sent is that same
			// object.
			LedData.LedType = ledType;
			LedData.Config.VBat = vBat;
			LedData.Config.Overdrive = overdrive;
			var cfg = SelectedSolution.Value.LedData.Config;
			await Device.SetConfig(cfg);

			// After sending, the device is reset and the connection is dropped.
			await Device.Reset();
			DeviceManager.ForceDisconnectDevice();
		}

		/// <summary>
		/// Overwrites High and Low on the given pulse in place, from its per-LED intensities and
		/// the current overdrive.
		/// </summary>
		public void UpdatePulseConfig(LedPulses pulse) {
			var ledType = SelectedSolution.Value.LedData.LedType;
			if (ledType == null) return;

			var config = SelectedSolution.Value.LedData.Config;
			pulse.High = GetColorConfig(ledType, config.Overdrive, pulse.LED.Select((LedIntensity b) => b.High));
			pulse.Low = GetColorConfig(ledType, config.Overdrive, pulse.LED.Select((LedIntensity b) => b.Low));
		}

		public async Task ApplyPulse(LedPulses pulse) {

			// Recomputes the timings so the sent pulse reflects the current LED type and
			// overdrive.
			UpdatePulseConfig(pulse);
			await Device.SetPulses(pulse);
		}

		public async Task StartPulse(LedPulses pulse) {
			UpdatePulseConfig(pulse);
			await Device.SetPulses(pulse);

			await Device.StartPulse(pulse.PulseType);
		}
	}
}
