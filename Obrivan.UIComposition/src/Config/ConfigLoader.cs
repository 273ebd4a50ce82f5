/*
 * Loads, saves and resets an XML-serialized configuration object of one interface type, created
 * lazily on first access to Instance. Per-type serializer, resetters, copy method and constructor
 * come from a ConfigClassBuilder once per closed generic type. A load reads the file's version,
 * lets each updater rewrite the file, deserializes it, lets each updater adjust the data, and
 * stamps the current version. If any step throws, a default configuration takes its place.
 * Subscribers then get ConfigLoaded, and property changes reported through PublishEvent are raised
 * as ConfigPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Obrivan.Utils;
using System.Xml.Linq;

namespace Obrivan.UIComposition.Config
{
    public abstract class ConfigLoader<TInterface> : IConfigLoaderPublisher, IConfigLoader<TInterface>
        where TInterface : class, IConfiguration
    {
        /// <summary>
        /// Static fields are per closed generic type, so each TInterface gets its own serializer,
        /// resetters and copy method.
        /// </summary>
        private static readonly ConfigType<TInterface> Type;
        private static readonly XmlSerializer serializer;
        private static readonly Dictionary<string, Action<object>> resetters;
        private static readonly Action<TInterface, TInterface> copyToMethod;
        private static readonly ConfigClassBuilder<TInterface> interfaceInfo = new ConfigClassBuilder<TInterface>();

        /// <summary>
        /// Runs once per TInterface before first use, copying the builder's results into the static
        /// fields.
        /// </summary>
        static ConfigLoader()
        {
            Type = interfaceInfo.Type;
            serializer = interfaceInfo.Serializer;
            resetters = interfaceInfo.Resetters;
            copyToMethod = interfaceInfo.CopyTo;
        }

        public string CurrentVersion
        {
            get { return typeof (TInterface).GetAttributeValue<string, ConfigVersionAttribute>(a => a.Version, "1.0.0.0"); }
        }
        public abstract string ConfigFileName { get; }

        protected virtual TInterface LoadConfig(TextReader reader)
        {
            TInterface result = (TInterface)serializer.Deserialize(reader);
            // Hands this loader to the deserialized object when it implements IConfigLoaderOwner,
            // since deserialization alone cannot set it.
            result.IfIs<IConfigLoaderOwner,IConfigLoaderPublisher>(a=>a.Loader = this);
            return result;
        }
        public virtual void ResetProperty(string propName)
        {
            Action<object> resetMethod;
            // Unknown property names are ignored; reading Instance may trigger a full Load first.
            if (resetters.TryGetValue(propName, out resetMethod))
            {
                resetMethod(Instance);
            }
        }

        public virtual void ResetAllProperties()
        {
            foreach (Action<object> resetMethod in resetters.Values)
            {
                resetMethod(Instance);
            }
        }



        protected TInterface CreateDefaultConfig()
        {
            // Type.Ctor receives this loader, so the default object is tied to it without going
            // through deserialization.
            return (TInterface) Type.Ctor(this);
        }

        protected virtual void SaveConfig(TInterface config, TextWriter writer)
        {
            serializer.Serialize(writer, config);
        }

        public event EventHandler<ConfigLoadedEventArgs<TInterface>> ConfigLoaded;
        public event EventHandler<ConfigPropertyChangedEventArgs<TInterface>> ConfigPropertyChanged;
        private TInterface _Instance;

        public TInterface Instance
        {
            get
            {
                if (_Instance == null)
                    Load();
                return _Instance;
            }
        }

        public void Save()
        {
            // Does nothing when nothing has been loaded yet, so Save never forces a load.
            if (_Instance == null) return;

            using (StreamWriter writer = FileUtils.WaitForFile(ConfigFileName, 10))
            {
                SaveConfig(Instance, writer);
            }
        }
        private IEnumerable<IConfigUpdater<TInterface>> _Updaters;
        public IEnumerable<IConfigUpdater<TInterface>> Updaters
        {
            get { return _Updaters; }
            protected set { _Updaters = value; }
        }

        protected Version ExtractVersion(string fileName)
        {
            Version version;
            try
            {
                XDocument document = XDocument.Load(fileName);
                string genericVersion = document.Root
                    .IfNotNull(a => a.Element("ConfigurationVersion"))
                    .IfNotNull(a => a.Value, "0.0.0.0");
                version = Version.Parse(genericVersion);

            }
            catch (Exception)
            {
                // Any failure, such as a missing file, malformed XML or an unparsable version,
                // falls back to 0.0.0.0.
                version = new Version(0, 0, 0, 0);
            }
            return version;
        }
        protected virtual TInterface LoadConfigInternal(string fileName)
        {
            FileInfo info = new System.IO.FileInfo(fileName);
            var version = ExtractVersion(fileName);
            // UpdateFile runs before the file is opened, so whatever an updater writes to the file
            // is what gets deserialized.
            Updaters.EmptyIfNull().ForEach(a => a.UpdateFile(version, info));
            using (StreamReader textReader = new StreamReader(fileName))
            {
                var configuration = LoadConfig(textReader);
                // Updaters get the deserialized object with true, marking data that came from the
                // file.
                Updaters.EmptyIfNull().ForEach(a => a.UpdateData(configuration, true));
                return configuration;
            }
        }
        public void Load()
        {
            // LoadInternal writes _Instance directly through the out parameter, so Instance does
            // not recurse into Load when read on the next line.
            bool config_loaded_successfully = LoadInternal(ConfigFileName, out _Instance);
            OnLoadConfiguration(Instance, config_loaded_successfully);
        }

        /// <summary>
        /// Unlike Load, a failed read here throws instead of keeping a default configuration.
        /// </summary>
        public void LoadFrom(string fileName, bool preserveInstance = true)
        {
            TInterface config;

            bool config_loaded_successfully = LoadInternal(fileName, out config);
            if (!config_loaded_successfully)
                throw new ConfigException("Config failed to load");

            // Copying into the existing object keeps references to it that were already handed out
            // pointing at current values.
            if (preserveInstance && _Instance != null)
            {
                // Copies only into an existing _Instance; Instance is not read first here.
                copyToMethod(config, _Instance);   
            }
            else
            {
                _Instance = config;
            }
            OnLoadConfiguration(Instance, true);
            
        }

        private bool LoadInternal(string fileName, out TInterface instance)
        {
            instance = default(TInterface);
            try
            {
                instance = LoadConfigInternal(fileName);

                return true;
            }
            catch (Exception)
            {

                // On any failure a fresh default replaces the result and false is returned; the
                // exception itself is discarded.
                instance = CreateDefaultConfig();
                Updaters.EmptyIfNull().ForEach(a => a.UpdateData(_Instance, false));
                return false;
            }
            finally
            {

                // The finally block stamps CurrentVersion on whichever object was produced, so a
                // later Save writes the current version.
                instance.IfNotNull(a =>
                    {
                        var version = CurrentVersion;
                        return a.ConfigurationVersion = version;
                    });
            }
        }

        protected virtual void OnLoadConfiguration(TInterface config, bool configLoadedSuccessfully)
        {
            if (ConfigLoaded != null)
            {
                ConfigLoaded(this, new ConfigLoadedEventArgs<TInterface>(Instance, configLoadedSuccessfully));
            }
        }
        /// <summary>
        /// Called by configuration objects when a property changes; nothing is raised without
        /// subscribers.
        /// </summary>
        public virtual void PublishEvent(string propName, object oldValue, object newValue)
        {
            if (ConfigPropertyChanged != null)
                ConfigPropertyChanged(this, new ConfigPropertyChangedEventArgs<TInterface>(Instance, propName, oldValue));
        }

        public bool IsExportable
        {
            get { return typeof(TInterface).GetAttributeValue<bool, ExportableConfigAttribute>(a => a.IsExportable, true); }
        }
    }
}
