/*
 * Declares an extender class with no members or behavior.
 */
using Obrivan.UIComposition.Paneling.Definitions;
using System.Windows;

namespace Obrivan.UIComposition.Extenders
{
	public class RegionExtender 
	{
	}
}
