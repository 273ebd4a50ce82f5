/*
 * Command metadata that names a panel view-model type the command supports. It clones itself
 * property by property.
 */
using System;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
	public class SupportedPanel : CommandMetadata
	{
		Type panelViewModel;

		public Type PanelViewModel
		{
			get { return panelViewModel; }
			set { panelViewModel = value; }
		}

		public SupportedPanel() { }
		public SupportedPanel(Type type) { PanelViewModel = type; }

		#region Overrides of CommandMetadata
		/// <summary>
		/// True, so a command may list several supported panels.
		/// </summary>
		public override bool SupportsMultiple
		{
			get { return true; }
		}

		public override object Clone ()
		{
			return this.CloneByProperties();
		}
		#endregion
	}
}
