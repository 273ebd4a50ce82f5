/*
 * View model for LED settings. It gets its services and selections from the initialization service
 * and reacts to device, solution and solution-change events by copying LED data from the selected
 * solution into bindable properties: pulses, config, LED types and colors computed from pulse
 * intensities. User edits to LED type, overdrive and battery voltage are folded into a new
 * ConfigParams that replaces the SelectedLedNewConfig selection value. After every property change
 * it recomputes MustApplyTemplate, a prompt shown while that pending config does not match the
 * solution's device config.
 */
using System;
using System.ComponentModel;
using System.Linq;


using Obrivan.UIComposition.Commanding;
using Obrivan.CAL;
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Obrivan.Core;
using Obrivan.Utils;


using Obsidian.Commands;
using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using Obsidian.Utils;

namespace Obsidian.UI.Laser
{
	internal class LaserViewModel : ObservableObject, ILaserViewModel
	{
		#region Services and Selections
		#region Services
        [Service]
        public LightSaberSolutionManager LightSaberSolutionManager { get; set; }
        [Service]
        public LedConfigurator LedConfigurator { get; set; }
		#endregion

		#region Selections
        [Selection]
        public SelectedDevice SelectedDevice { get; set; }
        [Selection]
        public SelectedSolution SelectedSolution { get; set; }
        [Selection]
        public SelectedLedNewConfig SelectedLedNewConfigSelection { get; set; }

        /// <summary>
        /// OnSolutionChangedEvent returns at once whenever this is null, so nothing is refreshed
        /// until a solution with LED data is selected.
        /// </summary>
        public LedDeviceData LedData { get { return SelectedSolution.Value.IfNotNull(b => b.LedData); } }
        /// <summary>
        /// The `as` cast gives null when the selected device is not an LedDevice, and the
        /// config-change branch uses that to decide where CurrentLedType comes from.
        /// </summary>
        public LedDevice LedDevice { get { return SelectedDevice.Value as LedDevice; } }
		#endregion
		#endregion
		#region Construction

		public LaserViewModel(IObjectInitializationService initSvc) 
		{
			// Must run first: the constructor's next step and every handler dereference the
			// [Service] and [Selection] properties.
			initSvc.Initialize(this);
            // Seeds the pending config so the setters, which build each new ConfigParams from the
            // current value, and the IsEqual check in OnPropertyChanged have a value to start
            // from.
            SelectedLedNewConfigSelection.Value = new ConfigParams();
		}
		#endregion

        #region INotifyPropertyChanged
        protected override void OnPropertyChanged(PropertyChangedEventArgs args) 
		{
			base.OnPropertyChanged(args);
            // Setting MustApplyTemplate below raises its own change notification, so without this
            // guard the method would re-enter itself.
            if (args.Is(MustApplyTemplateEventArgs)) return;
            // The message is cleared only when LedData exists, the pending config equals the
            // solution's config, and that config is a device config. Otherwise it is formatted
            // with the current LED type's name. For example, picking a different LED type rebuilds
            // the pending config, the equality fails, and the prompt appears.
            MustApplyTemplate = LedData != null && SelectedLedNewConfigSelection.Value.IsEqual(LedData.Config) && LedData.Config.IsDeviceConfig ? null : UserMessages.MustApplyLedTypeLabel.FormatStr(CurrentLedType.IfNotNull(b => b.Name));
		}
		#endregion

		#region Events
        [Handles(typeof(SelectedDevice))]
        public void OnSelectedDevice()
        {
            // Acts only when the device is an LedDevice with a last-read config. It picks the
            // known LED type whose UID matches that config, and CurrentLedType becomes null if
            // none matches.
            SelectedDevice.Value.IfIs<LedDevice, LedConfig>(b => b.LastReadConfig).IfNotNull(_ => CurrentLedType = LightSaberSolutionManager.LedConfigrations.FirstOrDefault(l => l.UID == _.UID));
        }

        [Handles(typeof(SelectedSolution))]
        public void OnSelectedSolution()
        {
            // Treats selecting a new solution as a solution change whose property name is "*".
            OnSolutionChangedEvent(new SolutionChangedEventArgs() { ChangedProperty = new PropertyChangedEventArgs("*") });
        }

        [Handles(typeof(SolutionChangedEvent))]
        public void OnSolutionChangedEvent(SolutionChangedEventArgs args)
        {
            if(LedData == null) return;
            if (args.ChangedProperty == null) return;
            // A change reported on the pulses object currently shown also refreshes Idle, not only
            // a change of the IdlePulses property itself.
            if (args.ChangedProperty.Is(LedDeviceData.IdlePulsesEventArgs) || args.Object == Idle) 
            {
                // Clearing first guarantees a real change of value, so listeners refresh even when
                // LedData returns the same instance.
                Idle = null;
                Idle = LedData.IdlePulses;
            }

            if (args.ChangedProperty.Is(LedDeviceData.ImpactPulsesEventArgs) || args.Object == Impact)
            {
                Impact = null;
                Impact = LedData.ImpactPulses;
            }

            if (args.ChangedProperty.Is(LedDeviceData.LedTypeEventArgs))
            {
                // The SelectedLedType setter resets Overderive to 100 and rebuilds the pending
                // config, so the saved overdrive is restored on the next line. This order matters.
                CurrentLedType = SelectedLedType = LedData.LedType;
                Overderive = Config.IfNotNull(b => b.Overdrive);
            }

            // Colors depend on the pulses, their Low/High intensities and the LED type, so a
            // change to any of these recomputes them.
            if (args.ChangedProperty.Is(LedDeviceData.IdlePulsesEventArgs) || args.ChangedProperty.Is(LedIntensity.HighEventArgs) || args.ChangedProperty.Is(LedIntensity.LowEventArgs) || args.ChangedProperty.Is(LedDeviceData.LedTypeEventArgs))
            {
                if (Idle != null && CurrentLedType != null)
                {
                    // Each color is derived from the per-LED intensities, the configurator's
                    // configured battery voltage and the pulses' color-fidelity flag.
                    IdleColorLow = CurrentLedType.GetColor(Idle.LED.Select(b => b.Low), LedConfigurator.ConfiguredVBat, Idle.IsColorFidelity);
                    IdleColorHigh = CurrentLedType.GetColor(Idle.LED.Select(b => b.High), LedConfigurator.ConfiguredVBat, Idle.IsColorFidelity);
                }
            }

            if (args.ChangedProperty.Is(LedDeviceData.ImpactPulsesEventArgs) || args.ChangedProperty.Is(LedIntensity.HighEventArgs) || args.ChangedProperty.Is(LedIntensity.LowEventArgs) || args.ChangedProperty.Is(LedDeviceData.LedTypeEventArgs))
            {
                if (Impact != null && CurrentLedType != null)
                {
                    ImpactColorLow = CurrentLedType.GetColor(Impact.LED.Select(b => b.Low), LedConfigurator.ConfiguredVBat, Impact.IsColorFidelity);
                    ImpactColorHigh = CurrentLedType.GetColor(Impact.LED.Select(b => b.High), LedConfigurator.ConfiguredVBat, Impact.IsColorFidelity);
                }
            }

            // A new solution config resynchronizes voltage, LED types and overdrive.
            if (args.ChangedProperty.Is(LedDeviceData.ConfigEventArgs)) 
            {
                Config = LedData.Config;
                // Config stores voltage in tenths of a volt, so a stored 37 shows as 3.7.
                VBat = Config.VBat / 10.0;
                SelectedLedType = LedData.LedType;
                // Without an LED device the solution's type counts as current. With one, the type
                // read from the device wins.
                if (SelectedDevice.Value as LedDevice == null)
                {
                    CurrentLedType = SelectedLedType;
                }
                else 
                {
                    OnSelectedDevice();
                }
                // Restores overdrive after the SelectedLedType assignment above reset it to 100.
                Overderive = Config.Overdrive;
            }
        }
        #endregion

        public System.Collections.Generic.IEnumerable<LedType> AllLedTypes { get { return LightSaberSolutionManager.LedConfigrations; } }

        public LedConfig Config
        {
            get { return _Config; }
            set
            {
                SetProperty(ref _Config, value, ConfigEventArgs);
            }
        }
        /// <summary>
        /// Cached once and shared by SetProperty and by the Is comparisons in the change handlers.
        /// </summary>
        public static PropertyChangedEventArgs ConfigEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, LedConfig>(_ => _.Config);
        private LedConfig _Config;

        public LedPulses Impact
        {
            get { return _Impact; }
            set
            {
                SetProperty(ref _Impact, value, ImpactEventArgs);
            }
        }
        public static PropertyChangedEventArgs ImpactEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, LedPulses>(_ => _.Impact);
        private LedPulses _Impact;
        
        public LedPulses Idle
        {
            get { return _Idle; }
            set
            {
                SetProperty(ref _Idle, value, IdleEventArgs);
            }
        }
        public static PropertyChangedEventArgs IdleEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, LedPulses>(_ => _.Idle); 
        private LedPulses _Idle;

        /// <summary>
        /// Type chosen by the user, which may differ from CurrentLedType. Only CurrentLedType
        /// drives colors and the apply prompt.
        /// </summary>
        public LedType SelectedLedType
        {
            get { return _SelectedLedType; }
            set
            {
                // Only the LED type slot is passed. The other two arguments are null.
                SelectedLedNewConfigSelection.Value = new ConfigParams(SelectedLedNewConfigSelection.Value, value, null, null);
                SetProperty(ref _SelectedLedType, value, SelectedLedTypeEventArgs);
                // Any assignment, even of the same type, resets overdrive to 100, and that setter
                // rebuilds the pending config once more.
                Overderive = 100;
            }
        }
        public static readonly PropertyChangedEventArgs SelectedLedTypeEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, LedType>(_ => _.SelectedLedType); 
        private LedType _SelectedLedType;

        public short Overderive
        {
            get { return _Overderive; }
            set
            {
                // Only the overdrive slot is passed to the new pending config.
                SelectedLedNewConfigSelection.Value = new ConfigParams(SelectedLedNewConfigSelection.Value, null, value, null);
                SetProperty(ref _Overderive, value, OverderiveEventArgs);
            }
        }
        public static PropertyChangedEventArgs OverderiveEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, short>(_ => _.Overderive); 
        private short _Overderive;
        
        public LedType CurrentLedType
        {
            get { return _CurrentLedType; }
            set
            {
                SetProperty(ref _CurrentLedType, value, CurrentLedTypeEventArgs);
            }
        }
        public static PropertyChangedEventArgs CurrentLedTypeEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, LedType>(_ => _.CurrentLedType); 
        private LedType _CurrentLedType;

        /// <summary>
        /// Null means nothing needs applying. Otherwise it holds the formatted prompt.
        /// </summary>
        public string MustApplyTemplate
        {
            get { return _MustApplyTemplate; }
            set
            {
                SetProperty(ref _MustApplyTemplate, value, MustApplyTemplateEventArgs);
            }
        }
        public static PropertyChangedEventArgs MustApplyTemplateEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, string>(_ => _.MustApplyTemplate);
        private string _MustApplyTemplate;

        /// <summary>
        /// Has no backing field and reads and writes the pending config, which holds tenths of a
        /// volt.
        /// </summary>
        public double VBat
        {
            get { return SelectedLedNewConfigSelection.Value.IfNotNull(b => b.VBat / 10.0); }
            set
            {
                // Only 3 to 9 volts inclusive is accepted. For example, 4.2 is stored as 42, while
                // 12 keeps the previous stored value. Either way a change is raised so a binding
                // shows the value actually kept.
                SelectedLedNewConfigSelection.Value = new ConfigParams(SelectedLedNewConfigSelection.Value, null, null, ((value >= 3) && (value <= 9)) ? (short)(value * 10) : SelectedLedNewConfigSelection.Value.VBat);
                RaisePropertyChanged(VBatEventArgs);
            }
        }
        public static PropertyChangedEventArgs VBatEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, double>(_ => _.VBat); 

        /// <summary>
        /// Set only by OnSolutionChangedEvent from the idle pulses' low intensities.
        /// </summary>
        public System.Windows.Media.Color IdleColorLow
        {
            get { return _IdleColorLow; }
            set
            {
                SetProperty(ref _IdleColorLow, value, IdleColorLowEventArgs);
            }
        }
        public static PropertyChangedEventArgs IdleColorLowEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, System.Windows.Media.Color>(_ => _.IdleColorLow);
        private System.Windows.Media.Color _IdleColorLow;

        public System.Windows.Media.Color IdleColorHigh
        {
            get { return _IdleColorHigh; }
            set
            {
                SetProperty(ref _IdleColorHigh, value, IdleColorHighEventArgs);
            }
        }
        public static PropertyChangedEventArgs IdleColorHighEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, System.Windows.Media.Color>(_ => _.IdleColorHigh); 
        private System.Windows.Media.Color _IdleColorHigh;

        public System.Windows.Media.Color ImpactColorLow
        {
            get { return _ImpactColorLow; }
            set
            {
                SetProperty(ref _ImpactColorLow, value, ImpactColorLowEventArgs);
            }
        }
        public static PropertyChangedEventArgs ImpactColorLowEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, System.Windows.Media.Color>(_ => _.ImpactColorLow); 
        private System.Windows.Media.Color _ImpactColorLow;
        
        public System.Windows.Media.Color ImpactColorHigh
        {
            get { return _ImpactColorHigh; }
            set
            {
                SetProperty(ref _ImpactColorHigh, value, ImpactColorHighEventArgs);
            }
        }
        public static PropertyChangedEventArgs ImpactColorHighEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<LaserViewModel, System.Windows.Media.Color>(_ => _.ImpactColorHigh); 
        private System.Windows.Media.Color _ImpactColorHigh;
        
        #region Commands
        /// <summary>
        /// Nothing in this class assigns or runs these commands. Each attribute names the command
        /// interface the command belongs to.
        /// </summary>
        [Command(typeof(ILedCommands))]
		public IManagedCommand SetIdleHigh { get; set; }

        [Command(typeof(ILedCommands))]
		public IManagedCommand SetIdleLow { get; set; }

        [Command(typeof(ILedCommands))]
		public IManagedCommand SetImpactHigh { get; set; }

        [Command(typeof(ILedCommands))]
		public IManagedCommand ApplyIdle { get; set; }

        [Command(typeof(ILedCommands))]
		public IManagedCommand ApplyImpact { get; set; }

        [Command(typeof(ILedMainCommands))]
		public IManagedCommand WriteLEDConfiguration { get; set; }
		#endregion
	}
}
