/*
 * Holds the selected light saber configuration and copies it into the selected solution's
 * Configuration. The constructor first hands the instance to the initialization service.
 */
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Obrivan.Utils;
using Obsidian.Solution;

namespace Obsidian.Events
{
  public class SelectedConfig : SingleSelection<LightSaberConfiguration>
  {
    SelectedSolution selectedSolution;

    public SelectedConfig(IObjectInitializationService initSvc)
    {
      initSvc.Initialize(this);
    }

    [Selection]
    public SelectedSolution SelectedSolution
    {
      get { return selectedSolution; }
      set { selectedSolution = value; }
    }

    /// <summary>
    /// Makes the same copy as OnSelectionChanged, from the current Value into the selected
    /// solution.
    /// </summary>
    protected void OnSelectedSolution()
    {
      SelectedSolution.Value.IfNotNull(b => b.Configuration = Value);
    }

    protected override void OnSelectionChanged()
    {
      // Writes before base notification, so listeners see the solution already updated; a null
      // solution skips the write.
      SelectedSolution.Value.IfNotNull(b => b.Configuration = Value);
      base.OnSelectionChanged();
    }
  }
}
