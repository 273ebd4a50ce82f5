/*
 * Keeps the light saber solution that is currently selected. It loads a device configuration when
 * constructed and loads, saves and creates solution files through one SCML serializer. Every
 * SolutionObject in the solution tree gets property and collection change handlers, and those
 * handlers republish edits as SolutionChangedEvent. OnSolutionChangedEvent applies the LED and
 * pulse rules and keeps SolutionSize current. Objects built inside a SolutionObject.OnCreated
 * scope are hooked up as they are created, and no change is published while that scope is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Obrivan.Data.ScmlParser;
using Obrivan.Utils;
using Obsidian.Events;
using Obsidian.Resources;
using Obsidian.Services.Devices;
using Obsidian.Solution;
using System.IO;
using System.Reflection;
using Obsidian.UI.Laser;
using Obsidian.Utils;
using System.Windows;

namespace Obsidian.Services
{
    public class LightSaberSolutionManager
    {
        /// <summary>
        /// Set by LoadConfiguration during construction; MemSize and LedConfigrations read straight
        /// from it.
        /// </summary>
        ObsidianConfiguration configuration;

        protected void LoadConfiguration()
        {
            // The setup file must sit beside the executing assembly; AssertNotNull guards against
            // a null directory name.
            var fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).AssertNotNull(), "olsetup.xml");
            var serializer = new GenericScmlSerializer<ObsidianConfiguration>();
            // FileMode.Open makes a missing file throw out of the constructor; the text is read
            // through LibCryptoStream in read mode before it is deserialized.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                using (var cs = new LibCryptoStream(fs, System.Security.Cryptography.CryptoStreamMode.Read))
            using (var reader = new StreamReader(cs))
            {
                configuration = serializer.Deserialize(reader);
            }
        }

        #region Our events
        [Selection]
        public SelectedLedNewConfig SelectedLedNewConfig { get; set; }
        #endregion

        public int MemSize
        {
            get { return configuration.MaximumDeviceSize; }
        }

        public IEnumerable<LedType> LedConfigrations
        {
            get { return configuration.LedTypes; }
        }

        public string SolutionExtension
        {
            get { return ".lscfgx"; }
        }

        public string SolutionFileFilter
        {
            // Standard file-dialog filter made of description|pattern pairs: the solution
            // extension first, then all files.
            get { return "Light Saber Configuration (*.lscfgx)|*.lscfgx|All files|*.*"; }
        }


        #region Our events
        [Selection]
        public SelectedSolution SelectedSolution { get; set; }
        public LightSaberSolution Solution
        {
            // Shortcut to the selected solution; it is null whenever nothing is selected.
            get { return SelectedSolution.Value; }
        }

        [Selection]
        public SolutionChangedEvent SolutionChangedEvent { get; set; }
        [Selection]
        public SelectedConfig SelectedConfig { get; set; }
        [Selection]
        public SelectedDevice SelectedDevice { get; set; }
        #endregion

        #region Exposed services

        [Service]
        public LedConfigurator LedConfigurator { get; set; }
        [Service]
        public IDialogSvc DialogSvc { get; set; }
        [Service]
        public AsyncProgressDialogSvc AsyncProgressDialogSvc { get; set; }
        #endregion


        /// <summary>
        /// A single serializer instance is reused for every load and save of solution files.
        /// </summary>
        readonly GenericScmlSerializer<LightSaberSolution> solutionSerializer = new GenericScmlSerializer<LightSaberSolution>();


        /// <summary>
        /// Reentrancy guard: it is true inside BeginValueScope(true) blocks, and
        /// OnSolutionChangedEvent returns at once while it is set, so the handler's own writes do
        /// not feed back into it.
        /// </summary>
        ScopedValue<bool> updateValues = new ScopedValue<bool>();

        #region Constructors

        public LightSaberSolutionManager(IObjectInitializationService initSvc)
        {
            initSvc.Initialize(this);
            // Runs after the instance is handed to the initialization service; a failure while
            // reading the configuration propagates out of the constructor.
            LoadConfiguration();
        }

        #endregion



        #region Solution Load / Save / Create
        public void LoadSolution(string fileName)
        {
            // Changes the process-wide current directory to the solution's folder, so relative
            // paths resolved later anywhere in the process are resolved against that folder.
            Environment.CurrentDirectory = Path.GetDirectoryName(fileName).AssertNotNull();            
            // While this scope is active, each SolutionObject created during deserialization is
            // hooked up, and the change handlers skip publishing.
            using (SolutionObject.OnCreated.BeginValueScope(HookupSolutionObjectEvents))
            using (var textReader = File.OpenText(fileName))
            {
                SelectedSolution.Value = solutionSerializer.Deserialize(textReader);
                SelectedSolution.Value.FileName = fileName;
                SelectedConfig.Value = SelectedSolution.Value.Configuration;

                // When the selected device is an LedDevice, the loaded LED config is compared
                // against the config last read from that device.
                SelectedDevice.Value.IfIs<LedDevice>(b => Solution.LedData.Config.UpdateIsDeviceConfig(b.LastReadConfig));
                // The handler is called directly rather than published, with the wildcard property
                // name "*".
                OnSolutionChangedEvent(new SolutionChangedEventArgs { ChangedProperty = new PropertyChangedEventArgs("*") });
            }
        }

        /// <summary>
        /// Unlike LoadSolution, this leaves the selections untouched and wraps any failure,
        /// including a missing file, in FailedToLoadSolutionFileException.
        /// </summary>
        protected LightSaberSolution LoadSolutionInternal(string fileName)
        {
            try
            {
                using (SolutionObject.OnCreated.BeginValueScope(HookupSolutionObjectEvents))
                using (var textReader = File.OpenText(fileName))
                    return solutionSerializer.Deserialize(textReader);
            } catch (Exception e) {
                throw new FailedToLoadSolutionFileException(e);
            }
        }

        

        /// <summary>
        /// Loads default solution.
        /// </summary>
        public void LoadDefaultSolution()
        {
            LoadSolution(DefaultSolutionPath);
            // ensure we don't have name so it would be save as first time
            SelectedSolution.Value.FileName = null;
        }


        void HookupSolutionObjectEvents(SolutionObject obj)
        {
            // Unhooking first keeps handlers from being attached twice when an object is hooked
            // again, for example once when it is created and once more when it is added to a
            // collection.
            UnHookupSolutionObjectEvents(obj);
            (obj.Notificator as INotifyPropertyChanged).PropertyChanged += OnSolutionObjectPropertyChanged;
            (obj.Notificator as INotifyCollectionChanged).CollectionChanged += OnSolutionObjectCollectionChanged;
            // Recurses into direct SolutionObject children and, on the next line, into children
            // that are collections of solution objects, so the whole subtree is covered.
            obj.Children.OfType<SolutionObject>().ForEach(HookupSolutionObjectEvents);
            obj.Children.OfType<IEnumerable<ISolutionObject>>().SelectMany(b => b).OfType<SolutionObject>().ForEach(HookupSolutionObjectEvents);
        }
        void UnHookupSolutionObjectEvents(SolutionObject obj)
        {
            (obj.Notificator as INotifyPropertyChanged).PropertyChanged -= OnSolutionObjectPropertyChanged;
            (obj.Notificator as INotifyCollectionChanged).CollectionChanged -= OnSolutionObjectCollectionChanged;
            obj.Children.OfType<SolutionObject>().ForEach(UnHookupSolutionObjectEvents);
            obj.Children.OfType<IEnumerable<ISolutionObject>>().SelectMany(b => b).OfType<SolutionObject>().ForEach(UnHookupSolutionObjectEvents);
        }

        private void OnSolutionObjectCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Added items are hooked and removed items unhooked, whether an item is a single
            // object or a nested collection; a null NewItems or OldItems is treated as empty.
            e.NewItems.EmptyIfNull().OfType<IEnumerable<SolutionObject>>().SelectMany(b => b).ForEach(HookupSolutionObjectEvents);
            e.NewItems.EmptyIfNull().OfType<SolutionObject>().ForEach(HookupSolutionObjectEvents);
            e.OldItems.EmptyIfNull().OfType<IEnumerable<SolutionObject>>().SelectMany(b => b).ForEach(UnHookupSolutionObjectEvents);
            e.OldItems.EmptyIfNull().OfType<SolutionObject>().ForEach(UnHookupSolutionObjectEvents);
            // A non-null OnCreated value means a creation scope is active, so the change is not
            // published.
            if (SolutionObject.OnCreated.Value != null)
                return;
            SolutionChangedEvent.Publish(new SolutionChangedEventArgs
                {
                    CollectionArgs = e,
                    Object = sender.SafeCast<ISolutionObject>(ExceptionMessages.UnexpectedSender)
                });
        }

        private void OnSolutionObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only PropertyChangedEventArgsExt carries the old and new values needed below; any
            // other args type is rejected by SafeCast.
            var changed = e.SafeCast<PropertyChangedEventArgsExt>(ExceptionMessages.UnexpectedEventsArgs); 
            // When a child object is replaced, the old subtree stops reporting and the new subtree
            // starts.
            changed.OldValue.IfIs<SolutionObject>(b => UnHookupSolutionObjectEvents(b));
            changed.NewValue.IfIs<SolutionObject>(b => HookupSolutionObjectEvents(b));
            if (SolutionObject.OnCreated.Value != null)
                return;
            SolutionChangedEvent.Publish(new SolutionChangedEventArgs
                {
                    ChangedProperty = e,
                    Object = sender.SafeCast<ISolutionObject>(ExceptionMessages.UnexpectedSender)
                });
        }

        /// <summary>
        /// Saves the solution to a file.
        /// </summary>
        /// <param name="fileName">Name of the file, if not provided, overwrites <see cref="LightSaberSolution.FileName"/>.</param>
        public void SaveSolution(string fileName = null)
        {
            var solution = SelectedSolution.Value;
            // A null argument falls back to the current FileName, and the chosen name is written
            // back to the solution, so passing a name acts as "save as".
            fileName = solution.FileName = fileName ?? SelectedSolution.Value.FileName;

            if (SelectedConfig.HasSelection)
            {
                SelectedSolution.Value.Configuration = SelectedConfig.Value;
            }

            // Pending LED settings are copied into the solution's LED config before writing;
            // LedType may be absent, so the UID is read only when it is present.
            SelectedLedNewConfig.Value.IfNotNull(c =>
            {
                var config = Solution.LedData.Config;
                config.Overdrive = c.Overdrive;
                config.UID = c.LedType.IfNotNull(b => b.UID);
                config.VBat = c.VBat;
            });

            // File.Create truncates an existing file.
            using (var fs = File.Create(fileName))
            using (var textWriter = new StreamWriter(fs))
            {
                solutionSerializer.Serialize(SelectedSolution.Value, textWriter);
            }
            // Republishes the selection even though the solution object is the same one.
            SelectedSolution.ForcePublish();
        }

        /// <summary>
        /// Creates an new solution.
        /// </summary>
        public void CreateSolution()
        {
            // The new solution is created inside the creation scope so its objects are hooked up;
            // only the configuration is taken from the default file.
            using (SolutionObject.OnCreated.BeginValueScope(HookupSolutionObjectEvents))
            {
                SelectedSolution.Value = new LightSaberSolution();
                LoadDefaultConfiguration();
            }
        }
        #endregion


        #region Event Handlers
        [HandlesAttribute(typeof(SolutionChangedEvent))]
        public void OnSolutionChangedEvent(SolutionChangedEventArgs e)
        {
            if (updateValues.Value)
                return;

            // The LED type is looked up by UID among the configured types. For example, UID 7 with
            // no matching type shows a warning, while UID 0 with no match stays silent.
            if (e.ChangedProperty.Is(LedDeviceData.ConfigEventArgs))
            {
                using (updateValues.BeginValueScope(true))
                    Solution.LedData.LedType = LedConfigrations.FirstOrDefault(b => b.UID == Solution.LedData.Config.UID);
                if (Solution.LedData.LedType == null && Solution.LedData.Config.UID != 0)
                {
                    DialogSvc.ShowMessageBox(UserMessages.UnknownLEDTypeLabel, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            if (e.ChangedProperty.Is(LedPulses.EnablePulseEventArgs))
            {
                using (updateValues.BeginValueScope(true))
                {
                    var pulse = (LedPulses)e.Object;
                    // A null EnablePulse counts as enabled; only an explicit false flattens each
                    // LED, setting High to Low, and zeroes all timing values.
                    if (!(pulse.EnablePulse ?? true))
                    {
                        pulse.LED.ForEach(b => b.High = b.Low);
                        pulse.Fall = pulse.Rise = pulse.On = pulse.Off = pulse.Repetitions = 0;
                    }
                }
            }

            var idlePulses = Solution.LedData.IdlePulses;
            var impactPulses = Solution.LedData.ImpactPulses;
            // Runs when an LED of the idle or impact pulses changes, or when a pulse is enabled or
            // disabled.
            if (e.Object.Parent == idlePulses.LED || e.Object.Parent == impactPulses.LED || e.ChangedProperty.Is(LedPulses.EnablePulseEventArgs))
            {
                using (updateValues.BeginValueScope(true))
                {
                    if (!(idlePulses.EnablePulse ?? true))
                    {
                        idlePulses.LED.ForEach(b => b.Low = b.High);
                    }
                    // Each impact LED gets its Low value from the idle LED at the same position;
                    // Zip stops at the shorter list.
                    idlePulses.LED
                        .Zip(impactPulses.LED, (idle, impact) => new { idle, impact })
                        .ForEach(b => b.impact.Low = b.idle.Low);

                    if (!(impactPulses.EnablePulse ?? true))
                    {
                        impactPulses.LED.ForEach(b => b.High = b.Low);
                    } 
                }
            }

            // Any timing change sets EnablePulse to true exactly when the new value is nonzero;
            // for example, setting Repetitions to 0 gives false.
            if (e.ChangedProperty.Is(LedPulses.FallEventArgs) || e.ChangedProperty.Is(LedPulses.RiseEventArgs) || 
                e.ChangedProperty.Is(LedPulses.OffEventArgs) || e.ChangedProperty.Is(LedPulses.OnEventArgs) ||
                e.ChangedProperty.Is(LedPulses.RepetitionsEventArgs))
            {
                var pulse = (LedPulses)e.Object;
                var newValue = (short)((PropertyChangedEventArgsExt)e.ChangedProperty).NewValue;
                pulse.EnablePulse = (newValue != 0);
            }

            // A LedType change writes its UID back to the config. Every other change except
            // SolutionSize itself recomputes the size, so the assignment made by UpdateSize does
            // not trigger it again.
            if (e.ChangedProperty.Is(LedDeviceData.LedTypeEventArgs))
            {
                Solution.LedData.Config.UID = Solution.LedData.LedType.UID;
            }
            else if (!e.ChangedProperty.Is(LightSaberSolution.SolutionSizeEventArgs))
            {
                UpdateSize();
            }
        }

        [HandlesAttribute(typeof(SelectedSolution))]
        public void OnSelectedSolution()
        {
            UpdateSize();

        }

        [HandlesAttribute(typeof(SelectedDevice))]
        protected async void OnSelectedDevice()
        {
            var device = SelectedDevice.Value as LedDevice;
            var solution = SelectedSolution.Value;

            if (device != null && solution != null)
            {
                using (var progress = AsyncProgressDialogSvc.ShowProgress(UserMessages.RetriveingDeviceConfiguration))
                {
                    solution.LedData.Config = await device.GetConfig();
                    solution.LedData.ImpactPulses = await device.GetPulses(PulseType.Impact);
                    solution.LedData.IdlePulses = await device.GetPulses(PulseType.Idle);
                }
            }
        }

        #endregion

        private void UpdateSize()
        {
            var solution = SelectedSolution.Value;
            if (solution == null)
                return;
            // For example, three impact sounds of 1000 each plus four single sounds of 200 each,
            // with empty motion and lockup lists, give 512 + 3000 + 800 = 4312.
            const int soundTableOverhead = 512;
            solution.SolutionSize =
                soundTableOverhead +
                solution.Impact.Sum(b => b.GetDeviceSize()) +
                solution.Motion.Sum(b => b.GetDeviceSize()) +
                solution.Lockup.Sum(b => b.GetDeviceSize()) +
                solution.Idle.GetDeviceSize() +
                solution.Boot.GetDeviceSize() +
                solution.PowerOff.GetDeviceSize() +
                solution.PowerOn.GetDeviceSize();
        }

        protected string DefaultSolutionPath
        {
            get
            {
                // The default solution is Sounds/Default.lscfgx under the assembly's folder.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).AssertNotNull(), "Sounds", "Default.lscfgx");
            }
        }

        public void LoadDefaultConfiguration()
        {
            // The default file is read without replacing the selected solution; only its
            // Configuration is taken.
            var solution = LoadSolutionInternal(DefaultSolutionPath);
            SelectedConfig.Value = solution.Configuration;
        }
    }
}
