/*
 * Generic ConfigDefinition that fills the four type arguments of the base constructor from its
 * type parameters; omitted metadata is passed on as null.
 */
#region Using directives

using System.Xml.Serialization;

#endregion Using directives

namespace Obrivan.UIComposition.Config
{
  public class ConfigDefinition<TIViewModel, TViewModel, TIView, TView> : ConfigDefinition
    where TIViewModel : IConfigViewModel
    where TViewModel : TIViewModel
  {
    public ConfigDefinition(string category, string name, MetadataCollection metadata = null)
      : base(category, name, metadata, typeof(TIViewModel), typeof(TViewModel), typeof(TIView), typeof(TView))
    { }
  }
}
