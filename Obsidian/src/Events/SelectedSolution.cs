/*
 * Single selection holding the current LightSaberSolution, which SelectedConfig writes into.
 */
using Obsidian.Solution;
using Obrivan.CAL.Selection;

namespace Obsidian.Events
{
    public class SelectedSolution : SingleSelection<LightSaberSolution>
    {
    }
}
