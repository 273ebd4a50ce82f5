/*
 * Defines the four LED driver commands (read and write the LED configuration, read and write the
 * colour pulse settings) against the currently selected LED device and solution. Each property
 * getter builds a new ManagedCommand on every access, with a can-execute check and an async
 * execute handler. Every can-execute check requires a selected LedDevice and solution, and
 * CommandExecuting being false, so one command runs at a time. Every handler does its device work
 * inside a CommandExecuting.Begin() scope. Metadata names the selections and events that
 * re-evaluate can-execute and places each command in the LedDriver menu.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using Obrivan.Utils;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition;
using Obsidian.Commands;
using Obsidian.Controls;
using Obsidian.Modules;
using Obsidian.Resources;
using Obsidian.Events;
using Obsidian.Services;
using Obsidian.Services.Devices;
using Obsidian.UI.Laser;

namespace Obsidian.Commands
{
	/// <summary>
	/// Main commands for Solution
	/// </summary>
	public class LedMainCommands:ILedMainCommands, ICommandContainer
	{
		/// <summary>
		/// Selected device
		/// </summary>
		[LazyInitSelection]
		public virtual SelectedDevice SelectedDevice { get; set; }

		/// <summary>
		/// Selected solution selection
		/// </summary>
		[LazyInitSelection]
		public virtual SelectedSolution SelectedSolution { get; set; }

		/// <summary>
		/// Selected new LED configuration
		/// </summary>
		[LazyInitSelection]
		public virtual SelectedLedNewConfig SelectedLedNewConfig { get; set; }

		/// <summary>
		/// Device manager
		/// </summary>
		[LazyInitService]
		public virtual DeviceManager DeviceManager { get; set; }

		/// <summary>
		/// LED configurator
		/// </summary>
		[LazyInitService]
		public virtual LedConfigurator Configurator { get; set; }

		/// <summary>
		/// Indicates whether a command is executing
		/// </summary>
		[LazyInitSelection]
		public virtual CommandExecuting CommandExecuting { get; set; }

		/// <summary>
		/// Selected solution
		/// </summary>
		public Solution.LightSaberSolution Solution
		{
			get
			{
				return SelectedSolution.Value;
			}
		}

		/// <summary>
		/// LedData
		/// </summary>
		public Solution.LedDeviceData LedData
		{
			get
			{
				// LedDeviceData must be a reference type, since the assignment through this
				// property in ReadLEDConfiguration compiles, so the fallback passed to IfNotNull
				// is null.
				return Solution.IfNotNull(b => b.LedData, default(Solution.LedDeviceData));
			}
		}


        /// <summary>
        /// LED Device
        /// </summary>
        public LedDevice LedDevice
        {
            get
            {
                // The as cast gives null when the selected device is not an LedDevice, which keeps
                // every command below disabled for other device kinds.
                return SelectedDevice.Value as LedDevice;
            }
        }

		/// <summary>
		/// Command to read LED configuration from device
		/// </summary>
		public IManagedCommand ReadLEDConfiguration
		{
			get
			{
				// The CommandExecuting check stops this command from starting while another
				// command's Begin() scope is open.
				var command = new ManagedCommand { CanExecuteHandler = _ => LedDevice != null
					  && SelectedSolution.HasSelection
					  && CommandExecuting.Value == false,
					  ExecuteHandler = async x =>
						  {
							  // The using statement disposes the Begin() scope both when the read
							  // completes and when GetConfig throws.
							  using (CommandExecuting.Begin())
                                  LedData.Config = await LedDevice.GetConfig();
						  }
				};
				// These three entries re-evaluate can-execute when the device, the busy flag or
				// the solution selection changes.
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Services.Devices.Device>());
				command.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, Solution.LightSaberSolution>());
				// Places the command under the LedDriver menu with its localized item text.
				command.Metadata.Add(new MainMenuOption { MenuPath = new MenuPath
					{
						{ DefaultMenus.LedDriver },
						{ UserMessages.ReadLEDConfigurationMenuItem }
					} });
				return command;
			}
		}

		/// <summary>
		/// Command to write LED configuration to device
		/// </summary>
		public IManagedCommand WriteLEDConfiguration
		{
			get
			{
				// LedType must be set on the pending config because it is passed straight to
				// ApplyConfig.
				var command = new ManagedCommand { CanExecuteHandler = _ => LedDevice != null
					  && SelectedSolution.HasSelection
					  && SelectedLedNewConfig.HasSelection
					  && SelectedLedNewConfig.Value.LedType != null
					  && CommandExecuting.Value == false,
					  ExecuteHandler = async x =>
						  {
							  using (CommandExecuting.Begin())
							  {
								  // The pending parameters are read once, so LedType, Overdrive
								  // and VBat come from the same config object.
								  var parameters = SelectedLedNewConfig.Value;

                                  await Configurator.ApplyConfig(parameters.LedType,parameters.Overdrive,parameters.VBat);
							  }
						  }
				};
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Services.Devices.Device>());
				command.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, Solution.LightSaberSolution>());
				// Unlike the read command, this one also re-evaluates when a new pending config is
				// selected.
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedLedNewConfig, ConfigParams>());
				command.Metadata.Add(new MainMenuOption { MenuPath = new MenuPath
					{
						{ DefaultMenus.LedDriver },
						{ UserMessages.WriteLEDConfigurationMenuItem }
					} });
				return command;
			}
		}

		/// <summary>
		/// Command to read LED color settings from device and store them in selected LedData
		/// </summary>
		public IManagedCommand ReadColorSettings
		{
			get
			{
				// Short-circuiting means LedData is only read after HasSelection is true.
				var command = new ManagedCommand { CanExecuteHandler = _ => LedDevice != null
					  && SelectedSolution.HasSelection
					  && LedData.LedType != null
					  && CommandExecuting.Value == false,
					ExecuteHandler = async x =>
						{
							using (CommandExecuting.Begin())
							{
								// The idle and impact reads run one after the other, each awaited
								// before the next request.
								Solution.LedData.IdlePulses = await LedDevice.GetPulses(Obsidian.Solution.PulseType.Idle);
								Solution.LedData.ImpactPulses = await LedDevice.GetPulses(Obsidian.Solution.PulseType.Impact);
							}
						}
				};
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Services.Devices.Device>());
				command.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, Solution.LightSaberSolution>());
				command.Metadata.Add(new MainMenuOption { MenuPath = new MenuPath
					{
						{ DefaultMenus.LedDriver },
						{ UserMessages.ReadColorSettingsMenuItem }
					} });
				return command;
			}
		}


		/// <summary>
		/// Command to write LED color settings to device from selected LedData
		/// </summary>
		public IManagedCommand WriteColorSettings
		{
			get
			{
				var command = new ManagedCommand { CanExecuteHandler = _ => LedDevice != null
					  && SelectedSolution.HasSelection
					  && LedData.LedType != null
					  && CommandExecuting.Value == false,
					ExecuteHandler = async x =>
						{
							// AutoConnect is set false before the busy scope opens, and this
							// handler does not set it back.
							DeviceManager.AutoConnect = false;
							using (CommandExecuting.Begin())
							{
								// Idle pulses are applied first and impact pulses second, then
								// StorePulses runs, and the device is disconnected last.
								await Configurator.ApplyPulse(Solution.LedData.IdlePulses);
								await Configurator.ApplyPulse(Solution.LedData.ImpactPulses);
								await LedDevice.StorePulses();
								await DeviceManager.DisconnectFromDevice();
							}
						}
				};
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedDevice, Services.Devices.Device>());
				command.Metadata.Add(new AutoInvalidateOnSelection<CommandExecuting, bool>());
				command.Metadata.Add(new AutoInvalidateOnSelection<SelectedSolution, Solution.LightSaberSolution>());
				// Can-execute is also re-evaluated on SolutionChangedEvent, not only when the
				// selection changes.
				command.Metadata.Add(new AutoInvalidateOnEvent<SolutionChangedEvent, SolutionChangedEventArgs>());
				// The tooltip reuses the menu item text.
				command.Metadata.Add(new ToolTip(UserMessages.WriteColorSettingsMenuItem));
				command.Metadata.Add(new MainMenuOption { MenuPath = new MenuPath
					{
						{ DefaultMenus.LedDriver },
						{ UserMessages.WriteColorSettingsMenuItem }
					} });
				// Adds a toolbar button with the "download" icon, limited to ILedPerspective
				// perspectives.
				command.Metadata.Add(new LSToolbarButton<IToolbar>()
				{
					Icon = "download",
					SupportedPerspectives = new Types<ILedPerspective>(),
				});
				return command;
			}
		}
	}
}
