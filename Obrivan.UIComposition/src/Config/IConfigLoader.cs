/*
 * Declares loading, saving and resetting of one configuration, its file name and exportability,
 * and loading from another file.
 */
namespace Obrivan.UIComposition.Config
{
    public interface IConfigLoader
    {
        void Load();
        void Save();

        void ResetProperty(string propName);

        void ResetAllProperties();

        bool IsExportable { get; }

        string ConfigFileName { get; }

        void LoadFrom(string fileName, bool preserveInstance = true);
    }
}
