using System;

using Obrivan.Utils;

using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    /// <summary>
    /// Disables a predefined feature set looked up by its id. The id is stored as a string, so it
    /// can be converted to its real key type before the lookup.
    /// </summary>
    public class DisableDefaultDongoureSet : IUIConfigAction
    {
        /// <summary>
        /// The string identifier of the DongoureSet. The actual value should be converted to DongoureIdType. If type is null, the 
        /// DongoureId is directly treated as the key to the DongoureSet.
        /// </summary>
        public string DongoureId { get; set; }
        /// <summary>
        /// Optional; the assembly-qualified type name of the DongoureId after string conversion.
        /// </summary>
        public string DongoureIdType { get; set; }

        public void Run(IUnityContainer unityContainer)
        {
            var cfg = unityContainer.AssertParameterNotNull("unityContainer").Resolve<UIConfigurator>();

            object id = DongoureId;
            if (DongoureIdType != null)
            {
                // Type.GetType returns null for a name it cannot resolve, and the member access
                // below then throws.
                var idType = Type.GetType(DongoureIdType);
                if (id != null)
                {
                    // Enum keys are parsed by member name, because Convert.ChangeType cannot
                    // produce enum values from strings.
                    if (idType.IsEnum)
                        id = Enum.Parse(idType, DongoureId);
                    else
                        id = Convert.ChangeType(id, idType);
                }
            }

            // If no set is registered under the id, GetDongoure returns the default (null), and
            // DisableDongoureSet rejects it.
            var featureSet = cfg.GetDongoure(id);
            cfg.DisableDongoureSet(featureSet);
        }
    }
}
