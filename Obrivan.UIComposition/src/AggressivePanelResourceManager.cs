/*
 * Frees a panel's runtime resources as soon as its view is detached; every other resource-manager
 * callback does nothing.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.UIComposition
{
	public class AggressivePanelResourceManager : IPanelResourceManager
	{
		#region IPanelResourceManager Members

		public void OnPerspectiveChanged(Type perspective)
		{
		}

		public void OnViewAttached(IPanelInformation panelInfo)
		{
		}

		public void OnViewDetached(IPanelInformation panelInfo)
		{
			// Null panel information is rejected before its runtime info is reached.
			panelInfo.AssertParameterNotNull("panelInfo");
			panelInfo.RuntimeInfo.ReleaseResources();
		}

		public void OnPanelInfoCreated(IPanelInformation panelInfo)
		{

		}

		#endregion
	}
}
