/*
 * The CheckCrcs flag is stored in the injected LightSaberConfigurator rather than in this view
 * model, so toggling it changes the configurator's CheckCrcsOnWrite setting.
 */
using Obsidian.UI.LongOperation;
using Obsidian.Services;
using Obrivan.CAL.Services;

namespace Obsidian.UI.WriteFilesOperation
{
    public class WriteFilesOperationViewModel : LongOperationViewModel , IWriteFilesOperationViewModel
    {

        public bool CheckCrcs
        {
            get
            {
                // Reading or writing this before the service is injected throws a
                // NullReferenceException.
                return LightSaberConfigurator.CheckCrcsOnWrite;
            }
            set
            {
                LightSaberConfigurator.CheckCrcsOnWrite = value;
            }
        }

        [Service]
        public LightSaberConfigurator LightSaberConfigurator { get; set; }

        public WriteFilesOperationViewModel(IObjectInitializationService initService)
            : base(initService)
        {
        }
    }
}
