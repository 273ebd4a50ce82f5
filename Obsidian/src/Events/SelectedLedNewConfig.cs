/*
 * Single selection holding one ConfigParams value, adding no behavior.
 */
using Obrivan.CAL.Selection;
using Obsidian.UI.Laser;

namespace Obsidian.Events
{
	public class SelectedLedNewConfig : SingleSelection<ConfigParams>
	{
	}
}
