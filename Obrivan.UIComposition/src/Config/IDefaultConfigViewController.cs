/*
 * Declares a view model that saves changes or restores defaults, plus a variant holding the
 * configuration object, its interface type and its loader.
 */
using System;

namespace Obrivan.UIComposition.Config
{
    public interface IConfigViewModel
    {
        void SaveChanges();

        void RestoreDefaults();
    }

    public interface IDefaultConfigViewModel : IConfigViewModel
    {
        object Config { get; set; }

        Type ConfigInterface { get; set; }

        IConfigLoader ConfigLoader { get; set; }
    }
}
