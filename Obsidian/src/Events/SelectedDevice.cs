/*
 * Single selection holding the currently chosen Device, adding no behavior.
 */
using Obrivan.CAL.Selection;
using Obsidian.Services.Devices;

namespace Obsidian.Events
{
    public class SelectedDevice : SingleSelection<Device>
    {
    }
}
