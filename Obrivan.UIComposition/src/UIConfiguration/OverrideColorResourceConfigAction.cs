/*
 * Overrides a resource with a Color parsed from ResourceValue text, with null read as empty.
 */
using System.Windows.Media;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class OverrideColorResourceConfigAction : OverrideResourceConfigAction
	{
		protected override object ProvideValue()
		{
			return ColorConverter.ConvertFromString((this.ResourceValue ?? "").ToString());
		}
	}
}
