/*
 * Supplies the exportability attribute, the event data raised after a configuration load, and an
 * updater that forwards its two update steps to assignable delegates.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using Obrivan.Utils;
using Obrivan.UIComposition.Config;

namespace Obrivan.UIComposition
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ExportableConfigAttribute : Attribute
    {
        /// <summary>
        /// Defaults to true, so placing the attribute without arguments marks the target
        /// exportable.
        /// </summary>
        public ExportableConfigAttribute()
        {
            IsExportable = true;
        }
        public bool IsExportable { get; set; }
    }

    public class ConfigLoadedEventArgs<T> : EventArgs 
    {
        public ConfigLoadedEventArgs(T instance, bool configLoadedSuccessfully)
        {

            // Both values are set only here, so subscribers see fixed event data.
            ConfigLoadedSuccessfully = configLoadedSuccessfully;
            Instance = instance;
        }

        public bool ConfigLoadedSuccessfully { get; private set; }

        public T Instance { get; private set; }
    }

    public class SimpleConfigUpdater<TInterface> : IConfigUpdater<TInterface> 
        where TInterface :class
    {

        /// <summary>
        /// Called for the file step before deserialization, with the version read from the file.
        /// </summary>
        public Action<Version, FileInfo> UpdateFileHandler { get; set; }

        /// <summary>
        /// Called after loading; the flag is true for data read from file and false for a default
        /// configuration.
        /// </summary>
        public Action<TInterface, bool> UpdateDataHandler { get; set; }

        public void UpdateFile(Version configFileVersion, FileInfo fileInfo)
        {
            // RaiseIfExits forwards the call to the handler, so a configurable updater needs no
            // subclass.
            UpdateFileHandler.RaiseIfExits(configFileVersion, fileInfo); 
        }

        public void UpdateData(TInterface configuration, bool hasSuccessfullyLoaded)
        {
            UpdateDataHandler.RaiseIfExits(configuration, hasSuccessfullyLoaded); 
        }

    }
}
