#region Using directives

using System;
using Obrivan.CAL.Services;

#endregion Using directives

namespace Obrivan.UIComposition.Paneling.Definitions
{
  /// <summary>Definition of a free element</summary>
  public class FreeElementDefinition : UIElementDefinition
  {
    /// <summary>Constructor</summary>
    /// <param name="viewModelInterface">View model interface type</param>
    /// <param name="viewModel">View model type</param>
    /// <param name="viewInterface">View interface type</param>
    /// <param name="view">View type</param>
    public FreeElementDefinition(Type viewModelInterface, Type viewModel, Type viewInterface, Type view)
      : base(viewModelInterface, viewModel, viewInterface, view) { this.ContainerContext = typeof(DialogSvc); }
  }
}
