/*
 * Holds the state kept for one panel: its runtime info, the container element, UI information
 * keyed by type, an attachment flag and creation data. Definition, View, ViewModel and Identifier
 * read straight through RuntimeInfo, so RuntimeInfo must be set before any of them, or ToString,
 * is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
	public class PanelInformation : IPanelInformation
	{
		public Paneling.Definitions.UIElementRuntimeInfo RuntimeInfo { get; set; }
		public FrameworkElement Container { get; set; }
		public Dictionary<Type, IPanelUIInformation> UIInformation { get; private set; }
		
		public PanelInformation()
		{
			UIInformation = new Dictionary<Type, IPanelUIInformation>();
		}

		#region UIElementRuntimeInfo
		public UIElementDefinition Definition
		{
			get { return RuntimeInfo.Definition; }
		}

		public object View
		{
			get { return RuntimeInfo.View; }
		}

		public object ViewModel
		{
			get { return RuntimeInfo.ViewModel; }
		}
		
		public int Identifier
		{
			get { return RuntimeInfo.Identifier; }
		} 
		#endregion


		/// <summary>
		/// The interface view exposes only the dictionary values and hides the type keys, so each
		/// type contributes at most one entry.
		/// </summary>
		IEnumerable<IPanelUIInformation> IPanelInformation.UIInformation
		{
			get { return UIInformation.Values; }
		}

		public object ResourceManagerInformation { get; set; }

		public override string ToString()
		{
			// Example: interface name IOrdersViewModel with perspectives A and B gives
			// "IOrdersViewModel,A,B", because the fold starts from "" and prefixes each name with
			// a comma; no perspectives gives just the name.
			return Definition.IViewModel.Name + 
				(Definition.SupportedPerspectives == null ? "" : 
					Definition.SupportedPerspectives.Aggregate("", (s,t) => s + "," + t.Name));
		}

		public bool IsAttached { get; set; }
		public PanelCreationInformation CreationInformation { get; set; }
	}
}
