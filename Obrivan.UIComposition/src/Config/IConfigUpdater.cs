using System;
using System.Linq;
using System.IO;

namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// This interface handles versioning and upgrades of an application's settings.
    /// </summary>
    /// <typeparam name="TInterface">Specifies the type of the configuration interface this updater handles version data for.</typeparam>
    public interface IConfigUpdater<in TInterface> where TInterface : class
    {
        /// <summary>
        /// Performs any required changes to the settings data before it is put into the runtime configuration.
        /// </summary>
        /// <param name="configFileVersion">Specifies the version of the file the configuration will be filled with.</param>
        /// <param name="fileInfo">Specifies the name (and location) of the file that holds the current configuration data.
        /// Note that the configuration pertaining to this interface has not yet been filled with data from the file.</param>
        void UpdateFile(Version configFileVersion, FileInfo fileInfo);

        /// <summary>
        /// Performs any required cleanup on the loaded settings data, including version upgrades.
        /// </summary>
        /// <param name="configuration">Specifies a settings instance implementing the type's interface.</param>
        /// <param name="hasSuccessfullyLoaded">Specifies whether the settings file was found succeffully.</param>
        void UpdateData(TInterface configuration, bool hasSuccessfullyLoaded);
    }
}
