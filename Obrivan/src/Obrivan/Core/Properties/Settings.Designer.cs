namespace Obrivan.Core.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        #region Singleton and Constructors
        /// <summary>
        /// Creates a settings instance; shared access goes through Default
        /// </summary>
        /// <remarks>
        /// To read settings: 
        ///  Obrivan.Core.Properties.Settings.Default.SettingName 
        /// </remarks>
        public Settings()
        {
           
        }
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// External access to 'Default' settings for Obrivan.Core
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        #endregion
        
    }
}
