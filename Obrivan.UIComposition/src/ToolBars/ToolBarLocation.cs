/*
 * Lays out toolbar panels for one context in a WPF ToolBarTray, and defines the metadata that
 * orders them. ToolBarManager takes the definitions registered for its context and keeps the
 * toolbar definitions. It sorts them by the Band and then the OrderIndex of their ToolBarLocation
 * metadata, and turns each into initial panel creation information. Each panel container it
 * creates is a new ToolBar added to the tray and handed to the panel's runtime info.
 * ToolBarMetadata limits its metadata to toolbar definitions, and ToolBarLocation carries the two
 * sort keys.
 */
using Obrivan.Utils;
using System.Linq;

namespace Obrivan.UIComposition.ToolBars
{
	public class ToolBarManager : PanelContainerManager
	{
		public UIDefinitionManager UIDefinitionManager { get; set; }


		public ToolBarManager(UIDefinitionManager uiDefinitionManager, System.Type context)
			: base(uiDefinitionManager, context)
		{

		}
		/// <summary>
		/// Definitions without ToolBarLocation metadata sort as band 0, order 0. Example: A (band
		/// 1, order 0), B (band 0, order 2) and C (no metadata) come out as C, B, A.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<Obrivan.UIComposition.Paneling.Definitions.UIElementDefinition> PanelDefinitions
		{
			get
			{
				return DefinitionManager
                    .GetDefinitionsByContext(Context)
                    .OfType<IToolBarDefinition>()
					.OrderBy(t => t.Metadata.GetValue<ToolBarLocation, int>((a) => a.Band, 0))
					.ThenBy(t => t.Metadata.GetValue<ToolBarLocation, int>((a) => a.OrderIndex, 0))
					.Cast<Obrivan.UIComposition.Paneling.Definitions.UIElementDefinition>();
			}
		}

		public override System.Collections.Generic.IEnumerable<PanelCreationInformation> InitialUIElements
		{
			get
			{
				return PanelDefinitions.Select(a => CreatePanelCreationInformation(a, null));
			}
		}

		public System.Windows.Controls.ToolBarTray Container
		{
			get
			{
				// Throws InvalidCastException if the base container is not a ToolBarTray.
				return (System.Windows.Controls.ToolBarTray)base.Container;
			}
		}

		protected override void DestroyPanelContainer(PanelInformation info)
		{
		}

		/// <summary>
		/// The panel's runtime info must implement IToolBarRuntimeInfo, or the cast below throws
		/// after the ToolBar is already in the tray.
		/// </summary>
		protected override void CreatePanelContainer(PanelInformation info)
		{
			info = info.AssertParameterNotNull("info");
			var tb = new System.Windows.Controls.ToolBar();
			Container.ToolBars.Add(tb);
			info.Container = tb;
			((IToolBarRuntimeInfo)info.RuntimeInfo).AttachToolBar(tb);

		}

		protected override void AttachRtiToContainer(PanelInformation info)
		{
			info = info.AssertParameterNotNull("info");
			// The ToolBar is placed in the tray in CreatePanelContainer, so the attacher and
			// detacher set here do nothing before AttachToPanel runs.
			info.RuntimeInfo.Attacher = (v, rt) => { };
			info.RuntimeInfo.Detacher = (v, rt) => { };
			info.RuntimeInfo.AttachToPanel();
		}

		protected override void DetachRtiFromContainer(PanelInformation info)
		{

		}
	}

	public abstract class ToolBarMetadata : IDefinitionMetadata, System.ICloneable
	{
		#region IDefinitionMetadata Members

		public abstract bool SupportsMultiple { get; }

		#endregion

		#region ICloneable Members

		public abstract object Clone();

		#endregion

		#region IDefinitionMetadata Members

		public virtual void OwnerRegistered(Unity.IUnityContainer container, object newOwner)
		{

		}

		public virtual void Overridden(Unity.IUnityContainer container, object oldOwner)
		{

		}

		#endregion

		#region IDefinitionMetadata Members

		/// <summary>
		/// Only toolbar definitions accept this metadata.
		/// </summary>
		public bool IsContainerSupported(object container)
		{
			return container is IToolBarDefinition;
		}

		#endregion
	}

	public class ToolBarLocation : ToolBarMetadata
	{
		public int OrderIndex { get; set; }
		public int Band { get; set; }

        #region ToolBarMetadata Members

        public override bool SupportsMultiple
        {
            // Reports that this metadata does not support multiple instances.
            get { return false; }
        }

        #endregion

        #region ICloneable Members

        public override object Clone()
        {
            return this.CloneByProperties();
        }

        #endregion
    }
}
