#region Using directives

using System;
using System.Collections.Generic;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;
using Unity;

#endregion Using directives

namespace Obrivan.UIComposition.Paneling.Definitions
{
  /// <summary>Defines a paneling element via view interface, view, view model interface and view model</summary>
  public class UIElementDefinition : IDefinition, IMetadataOwner
  {
    #region Fields

    /// <summary>
    /// Extenders are kept in registration order and are never removed by Unregister.
    /// </summary>
    private readonly List<IExtenderDefinition> extenderDefinitions = new List<IExtenderDefinition>();

    #endregion Fields

    /// <summary>Constructor</summary>
    /// <param name="viewModelInterface">View model interface type</param>
    /// <param name="viewModel">View model type</param>
    /// <param name="viewInterface">View interface type</param>
    /// <param name="view">View type</param>
    public UIElementDefinition(Type viewModelInterface, Type viewModel, Type viewInterface, Type view)
    {
      this.IView = viewInterface;
      this.View = view;
      this.IViewModel = viewModelInterface;
      this.ViewModel = viewModel;
      this.Metadata = new MetadataCollection();
    }

	/// <summary>View model type</summary>
	public Type ViewModel { get; protected set; }

	/// <summary>View model interface type</summary>
	public Type IViewModel { get; protected set; }

	/// <summary>View type</summary>
	public Type View { get; protected set; }

	/// <summary>View interface type</summary>
	public Type IView { get; protected set; }

	/// <summary>Unique name of the element</summary>
    public virtual string UniqueName { get { return ReflectionUtils.GetSimpleAssemblyQualifiedName(this.IViewModel); } }

    /// <summary>The type of the container context.</summary>
    /// <value>The type of the container context.</value>
    public Type ContainerContext { get; set; }

    ///<summary>Perspectives, where the element can be visualized</summary>
    public IEnumerable<Type> SupportedPerspectives { get; set; }

    ///<summary>
    /// The Unity container of the element
    ///</summary>
    protected IUnityContainer UnityContainer { get; set; }

    /// <summary>
    /// Registers the view and view model mappings only when their concrete types are given, then
    /// the metadata; the container is kept for extenders and runtime infos.
    /// </summary>
    public virtual void Register(IUnityContainer container)
    {
      container = container.AssertParameterNotNull("container");
      this.UnityContainer = container;
      if (this.View != null)
        container.RegisterType(this.IView, this.View);
      if (this.ViewModel != null)
        container.RegisterType(this.IViewModel, this.ViewModel);

      this.Metadata.Register(container);
    }

    /// <summary>
    /// Unregister does not remove type mappings from the container; it only overrides the metadata
    /// registrations.
    /// </summary>
    public virtual void Unregister()
    {
      this.Metadata.OverrideAll();
    }
    /// <summary>
    /// Event is triggered when a the definition is about to provide runtime info to an instance
    /// </summary>
    public event EventHandler<UIElementManagerEventArgs> OnRuntimeInfoCreated;

    /// <summary>
    /// Creates a runtime info object. Override to create different runtime info objects
    /// </summary>
    protected virtual UIElementRuntimeInfo CreateRuntimeInfo(IUIElementManager manager, object viewModel, object view)
    {
      // UnityContainer is null until Register has run, so runtime infos created before that carry
      // no container.
      return new UIElementRuntimeInfo(this.UnityContainer, this, manager, viewModel, view);
    }

    /// <summary>
    /// Creates the runtime info for the given view and view model and notifies the subscribers
    /// </summary>
    public UIElementRuntimeInfo GetRuntimeInfo(IUIElementManager manager, object viewModel = null, object view = null)
    {
      var resultInfo = this.CreateRuntimeInfo(manager, viewModel, view);
      if (this.OnRuntimeInfoCreated != null)
        this.OnRuntimeInfoCreated(manager, new UIElementManagerEventArgs(manager, null, null, null, resultInfo));
      return resultInfo;
    }

    #region Metadata

    private MetadataCollection metadata;
    /// <summary>
    /// The collection of depenednecy metadatas created for element
    /// </summary>
    public MetadataCollection Metadata
    {
      get
      {
        return this.metadata;
      }
      set
      {
        if (value == null)
        {
          // Rejecting null keeps Owner assignable and keeps Register and Unregister from
          // dereferencing null.
          throw new ArgumentException("The metadata collection cannot be null");
        }
        this.metadata = value;
        // Assigning a collection takes it over: its Owner is set to this definition.
        this.metadata.Owner = this;
      }
    }

    /// <summary>
    /// Returns the extenders registered for the element
    /// </summary>
    public IEnumerable<IExtenderDefinition> ExtenderDefinitions
    {
      get
      {
        return this.extenderDefinitions;
      }
    }

    ///<summary>
    /// Registers an extender of the definition
    ///</summary>
    public void RegisterExtender(IExtenderDefinition extender)
    {
      extender = extender.AssertParameterNotNull("extender");
      this.extenderDefinitions.Add(extender);
      // Extenders registered before Register receive a null container.
      extender.RegisterExtender(UnityContainer);
    }

    ///<summary>
    /// Indication that the UI element definition will be initialized only when needed
    ///</summary>
    public bool MetadataOnly { get; set; }

    #endregion Metadata
  }
}
