/*
 * Exposes the selected light saber configuration's fields as bindable properties, reading and
 * writing each one through Config and falling back to a default of zero or false when no
 * configuration is held. When the configuration selection changes, OnSelectedConfig swaps Config,
 * raises change notifications for the eight exposed fields and then updates HasConfig. Later edits
 * to that same configuration object arrive through OnSolutionChangedEvent and are forwarded as
 * notifications, so bound controls refresh after writes. Services, selections and commands are
 * marked by attributes and are not assigned anywhere in this class.
 */
using Obrivan.CAL.Services;
using Obrivan.Core;
using Obsidian.Commands;
using Obsidian.Events;
using Obsidian.Services;
using Obsidian.Services.Devices;
using System;
using Obrivan.UIComposition.Commanding;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obsidian.UI.LightSaberConfiguration
{
    internal class LightSaberConfigurationViewModel : ObservableObject, ILightSaberConfigurationViewModel
    {
        public LightSaberConfigurationViewModel(IObjectInitializationService initSvc)
        {
            // The injected service receives this instance during construction, before any property
            // is read.
            initSvc.Initialize(this);
        }
        
        #region ILightSaberConfigurationViewModel Members

        Solution.LightSaberConfiguration _Config;
        /// <summary>
        /// Built once and shared, so every Config notification reuses the same event args instance.
        /// </summary>
        public static PropertyChangedEventArgs ConfigEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs((LightSaberConfigurationViewModel _) => _.Config);
        public Solution.LightSaberConfiguration Config
        {
            get { return _Config; }
            set { SetProperty(ref _Config, value, ConfigEventArgs); }
        }

        bool _HasConfig;
        public static PropertyChangedEventArgs HasConfigEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs((LightSaberConfigurationViewModel _) => _.HasConfig);
        public bool HasConfig
        {
            get { return _HasConfig; }
            set { SetProperty(ref _HasConfig, value, HasConfigEventArgs); }
        }

        #region Services
        [Service]
        public AsyncProgressDialogSvc AsyncProgressDialogSvc { get; set; }
        #endregion
        #region Selection
        [Selection]
        public SelectedDevice SelectedDevice { get; set; }
        [Selection]
        public SelectedConfig SelectedConfig { get; set; }

        /// <summary>
        /// Runs when the SelectedConfig selection changes; SelectedConfig must be non-null here,
        /// though its Value may be null.
        /// </summary>
        [Handles(typeof(SelectedConfig))]
        public void OnSelectedConfig()
        {
            // Config is assigned before the notifications so that bindings re-reading the field
            // properties see the new configuration, or the defaults when it is null.
            Config = SelectedConfig.Value;
            RaisePropertyChanged(Solution.LightSaberConfiguration.ImpactDebouncingTimeEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.ImpactThresholdEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.LockupFlashTimeEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.MinimumTimeBetweenImpactsEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.MotionIntegrationTimeEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.MotionThresholdEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.EnableFlashOnCrashEventArgs);
            RaisePropertyChanged(Solution.LightSaberConfiguration.EnableLockupEventArgs);
            // Set last, after Config is in place; it becomes false when the selection holds no
            // configuration.
            HasConfig = Config != null;
        }

        [Handles(typeof(SolutionChangedEvent))]
        public void OnSolutionChangedEvent(SolutionChangedEventArgs e)
        {
            // A reference comparison, so changes to any other object in the solution are ignored.
            // The changed property's own event args are re-raised, which refreshes this view
            // model's property of the same name.
            if (e.Object == Config)
                RaisePropertyChanged(e.ChangedProperty);
        }
        #endregion

        public int LockupFlashTime
        {
            get
            {
                // Yields 0 while no configuration is selected.
                return Config.IfNotNull(b => b.LockupFlashTime, 0);
            }
            set
            {
                // Integer division rounds toward zero to a multiple of 4, for example 10 becomes
                // (10/4)*4 = 8, 3 becomes 0 and -5 becomes -4. With no configuration the write is
                // dropped. The trailing argument is only the fallback result, and no notification
                // is raised here.
                Config.IfNotNull(b =>
                    b.LockupFlashTime = (value/4)*4,
                    0);
            }
        }

        public byte MotionThreshold
        {
            get
            {
                return Config.IfNotNull(b => b.MotionThreshold, (byte)0);
            }
            set
            {
                // Like the other byte and bool setters, this writes the value unchanged and does
                // nothing when Config is null.
                Config.IfNotNull(b =>
                    b.MotionThreshold = value,
                    (byte)0);
            }
        }

        public byte MotionIntegrationTime
        {
            get
            {
                return Config.IfNotNull(b => b.MotionIntegrationTime, (byte)0);
            }
            set
            {
                Config.IfNotNull(b =>
                    b.MotionIntegrationTime = value,
                    (byte)0);
            }
        }

        public byte ImpactThreshold
        {
            get
            {
                return Config.IfNotNull(b => b.ImpactThreshold, (byte)0);
            }
            set
            {
                Config.IfNotNull(b =>
                    b.ImpactThreshold = value,
                    (byte)0);
            }
        }

        public byte ImpactDebouncingTime
        {
            get
            {
                return Config.IfNotNull(b => b.ImpactDebouncingTime, (byte)0);
            }
            set
            {
                Config.IfNotNull(b => 
                    b.ImpactDebouncingTime = value, 
                    (byte)0);
            }
        }

        public byte MinimumTimeBetweenImpacts
        {
            get
            {
                return Config.IfNotNull(b => b.MinimumTimeBetweenImpacts, (byte)0);
            }
            set
            {
                Config.IfNotNull(b =>
                    b.MinimumTimeBetweenImpacts = value,
                    (byte)0);
            }
        }

        public bool EnableLockup
        {
            get
            {
                return Config.IfNotNull(b => b.EnableLockup, false);
            }
            set
            {
                Config.IfNotNull(b =>
                    b.EnableLockup = value,
                    false);
            }
        }

        public bool EnableFlashOnCrash
        {
            get
            {
                return Config.IfNotNull(b => b.EnableFlashOnCrash, false);
            }
            set
            {
                Config.IfNotNull(b =>
                    b.EnableFlashOnCrash = value,
                    false);
            }
        }

        /// <summary>
        /// The cast yields null when the selected device is not a LightSaberDevice. Reading this
        /// property throws if SelectedDevice itself is null.
        /// </summary>
        public LightSaberDevice Device { get { return SelectedDevice.Value as LightSaberDevice; } }

        /// <summary>
        /// Typed by ILightSaberCommands through the attribute; this class never assigns or invokes
        /// either command.
        /// </summary>
        [Command(typeof(ILightSaberCommands))]
        public IManagedCommand LoadDefaultConfiguration { get; set; }

        [Command(typeof(ILightSaberCommands))]
        public IManagedCommand WriteParameters { get; set; }

        #endregion
    }
}
