/*
 * Describes a configuration category entry by its category, name, metadata and four view and view
 * model types, all passed unchanged to the ConfigDefinition base constructor.
 */
#region Using directives

using System;
using System.Xml.Serialization;

#endregion Using directives

namespace Obrivan.UIComposition.Config
{
  public class ConfigCategoryDefinition : ConfigDefinition
  {
    public ConfigCategoryDefinition(string category, string name, MetadataCollection metadata, Type viewModelInterface, Type viewModel, Type viewInterface, Type view) : base(category, name, metadata, viewModelInterface, viewModel, viewInterface, view)
    { }
  }

  /// <summary>
  /// Generic form that takes the four types from its type parameters, so the view model type must
  /// derive from its interface type, which must implement IConfigViewModel.
  /// </summary>
  public class ConfigCategoryDefinition<TIViewModel, TViewModel, TIView, TView> : ConfigCategoryDefinition
    where TIViewModel : IConfigViewModel
    where TViewModel : TIViewModel
  {
    public ConfigCategoryDefinition(string category, string name, MetadataCollection metadata = null)
      : base(category, name, metadata, typeof(TIViewModel), typeof(TViewModel), typeof(TIView), typeof(TView))
    { }
  }
}
