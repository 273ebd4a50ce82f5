/*
 * Provides commands for editing the idle and impact LED pulse colors of the selected solution and
 * for sending those pulses to the selected LED device. Each command property builds a new
 * ManagedCommand on every get. Its can-execute check reads the current selections, and its
 * metadata re-runs that check when the device, the solution or, for the apply commands, the
 * CommandExecuting value changes. The edit commands go through EditColor, while the apply commands
 * await the configurator inside a CommandExecuting scope.
 */
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Unity;
using System.Linq;
using Obrivan.Utils;
using System;
using Obsidian.Events;
using Obrivan.UIComposition.Common;
using Obrivan.CAL.Services;
using Obrivan.CAL.Selection;
using Obsidian.Services;
using Obsidian.Services.Devices;
using System.Windows.Forms;
using Obsidian.Solution;
using Obsidian.UI.ColorConfig;

namespace Obsidian.UI.Laser
{
	public class LedCommands : ILedCommands, ICommandContainer
	{
		[LazyInitService]
		public virtual IUnityContainer UnityContainer { get; set; }

		[LazyInitService]
		public virtual IDialogSvc DialogSvc { get; set; }

		[LazyInitService]
		public virtual LedConfigurator Configurator { get; set; }

		[LazyInitService]
		public virtual LightSaberSolutionManager LightSaberSolutionManager { get; set; }

		[LazyInitSelection]
		public virtual SelectedDevice SelectedDevice { get; set; }

		[LazyInitSelection]
		public virtual SelectedSolution SelectedSolution { get; set; }

		[LazyInitSelection]
		public virtual CommandExecuting CommandExecuting { get; set; }

		public LedDeviceData LedDeviceData
		{
			// Null when no solution is selected, so every command checks it before dereferencing
			// pulses.
			get { return SelectedSolution.Value.IfNotNull(b => b.LedData); }
		}

		public LedType LedType
		{
			get { 
				// Prefers the stored configuration whose UID matches the config last read from the
				// device. The result is null if there is no device, no read config or no UID
				// match.
				var ledType = (LedDevice.IfNotNull(b => b.LastReadConfig).IfNotNull(_ => LightSaberSolutionManager.LedConfigrations.FirstOrDefault(l => l.UID == _.UID)));
				// Falls back to the solution's own LedType, which is still null when no solution
				// is selected.
				if(ledType == null)
				{
					ledType = LedDeviceData.IfNotNull(b => b.LedType);
				}

				return ledType;
			}
		}

		public LedDevice LedDevice
		{
			// Null when nothing is selected or the selection is not an LedDevice.
			get { return SelectedDevice.Value as LedDevice; }
		}

		/// <summary>
		/// The getter and setter pick which intensity channel (High or Low) of each LedIntensity in
		/// pulse.LED the dialog reads and writes.
		/// </summary>
		public void EditColor(LedType ledType, LedPulses pulse, Func<LedIntensity, byte> getter, Action<LedIntensity, byte> setter)
		{
			var vm = UnityContainer.Resolve<IColorConfigViewModel>();
			vm.LedType = ledType;
			vm.IntensityGetter = getter;
			vm.IntensitySetter = setter;
			vm.Intensities = pulse.LED;
			vm.LedConfig = LedDeviceData.IfNotNull(b => b.Config);
			vm.IsColorFidelity = pulse.IsColorFidelity;

			var result = DialogSvc.ShowDialog(vm);
			// Only an explicit true result copies IsColorFidelity back; a false or null result
			// leaves the pulse's flag unchanged.
			if(result.HasValue == true && result.Value == true)
			{
				pulse.IsColorFidelity = vm.IsColorFidelity;
			}
		}

		public IManagedCommand SetIdleHigh
		{
			get
			{
				var cmd = new ManagedCommand();
				cmd.CanExecuteHandler = _ => LedDevice != null && LedType != null && LedDeviceData != null;
				cmd.ExecuteHandler =
					o =>
						{
							EditColor(LedType, LedDeviceData.IdlePulses, b => b.High, (b, v) => b.High = v);
							// Copies each idle entry's High onto the impact entry at the same
							// position so impact mirrors idle. Zip stops at the shorter list, so
							// with 3 idle and 2 impact entries only the first two are copied.
							LedDeviceData.IdlePulses.LED.Zip(LedDeviceData.ImpactPulses.LED, (idle, impact) => new { idle, impact }).ForEach(b => b.impact.High = b.idle.High);
						};
				// Re-runs the can-execute check when the device or solution selection changes or a
				// SolutionChangedEvent fires.
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
				cmd.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				return cmd;
			}
		}

		public IManagedCommand SetIdleLow
		{
			get
			{
				var cmd = new ManagedCommand();
				// Low editing is offered only while idle pulsing is not disabled.
				cmd.CanExecuteHandler = _ => LedDevice != null && LedType != null && LedDeviceData != null && LedDeviceData.IdlePulses.EnablePulse != false;
				cmd.ExecuteHandler =
					o =>
						{
							EditColor(LedType, LedDeviceData.IdlePulses, b => b.Low, (b, v) => b.Low = v);
							// Mirrors the edited idle Low values onto impact by position, in the
							// same way as the High copy.
							LedDeviceData.IdlePulses.LED.Zip(LedDeviceData.ImpactPulses.LED, (idle, impact) => new { idle, impact }).ForEach(b => b.impact.Low = b.idle.Low);
						};
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
				cmd.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				return cmd;
			}
		}

		public IManagedCommand SetImpactHigh
		{
			get
			{
				var cmd = new ManagedCommand();
				cmd.CanExecuteHandler = o => LedDevice != null && LedType != null && LedDeviceData != null && LedDeviceData.ImpactPulses.EnablePulse != false;
				// Impact High is edited on its own, with nothing copied back to idle.
				cmd.ExecuteHandler = o => EditColor(LedType, LedDeviceData.ImpactPulses, b => b.High, (b, v) => b.High = v);
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
				cmd.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				return cmd;
			}
		}

		public IManagedCommand ApplyIdle
		{
			get
			{
				var cmd = new ManagedCommand();
				// Checks the solution's stored LedType rather than the LedType property, and
				// refuses to run while CommandExecuting is true.
				cmd.CanExecuteHandler =
					_ =>
					LedDevice != null && LedDeviceData != null && LedDeviceData.LedType != null && LedDeviceData.IdlePulses.EnablePulse != false && CommandExecuting.Value != true;
				cmd.ExecuteHandler =
					async _ =>
						{
							// The scope is disposed only after StartPulse completes or throws, so
							// it spans the whole device operation.
							using (CommandExecuting.Begin())
							{
								await Configurator.StartPulse(LedDeviceData.IdlePulses);
							}
						};
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
				// Re-runs the check when CommandExecuting changes, so the command is re-enabled
				// after the pulse finishes.
				cmd.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				cmd.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				return cmd;
			}
		}

		public IManagedCommand ApplyImpact
		{
			get
			{
				var cmd = new ManagedCommand();
				cmd.CanExecuteHandler =
					_ =>
						LedDevice != null && LedDeviceData != null && LedDeviceData.LedType != null && LedDeviceData.ImpactPulses.EnablePulse != false && CommandExecuting.Value != true;

				cmd.ExecuteHandler =
					async _ =>
						{
							// Same flow as ApplyIdle, but sends the impact pulses.
							using (CommandExecuting.Begin())
							{
								await Configurator.StartPulse(LedDeviceData.ImpactPulses);
							}
						};
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Device>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, LightSaberSolution>());
				cmd.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				cmd.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				return cmd;
			}
		}
	}
}
