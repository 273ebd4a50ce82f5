/*
 * Carries event data from a UI element manager. Only the manager is required, and the panel
 * information, perspective, container and runtime info are read-only once set.
 */
using System;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
	public class UIElementManagerEventArgs : EventArgs
	{
		/// <summary>
		/// The optional arguments default to null, so each event fills only the fields that apply
		/// to it.
		/// </summary>
		public UIElementManagerEventArgs(IUIElementManager uiElementManager, IPanelInformation panelInformation = null, Type perspective = null,
			object container = null, UIElementRuntimeInfo runtimeInfo = null)
		{
			Container = container;
			Perspective = perspective;
			PanelInformation = panelInformation;
			UIElementManager = uiElementManager;
			UIElementRuntimeInfo = runtimeInfo;
		}

		public IUIElementManager UIElementManager { get; private set; }
		public IPanelInformation PanelInformation { get; private set; }
		public UIElementRuntimeInfo UIElementRuntimeInfo { get; private set; }
		public Type Perspective { get; private set; }
		public object Container { get; private set; }
	}
}
