/*
 * Implements the panel resource-manager callbacks as no-ops, so panels keep their runtime
 * resources on detach and on perspective changes. One shared instance is exposed through Instance.
 */
using System;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
	public class DefaultPanelResourceManager : IPanelResourceManager
	{
		static readonly DefaultPanelResourceManager instance = new DefaultPanelResourceManager();

		public static DefaultPanelResourceManager Instance { get { return instance; } }

		/// <summary>
		/// With the constructor private, Instance is the only way to get this manager, and it is
		/// created once when the type initializes.
		/// </summary>
		private DefaultPanelResourceManager()
		{
		}

		#region IPanelResourceManager Members

		public void OnPerspectiveChanged(Type perspective)
		{
		}

		public void OnViewAttached(IPanelInformation panelInfo)
		{
			
		}

		public void OnViewDetached(IPanelInformation panelInfo)
		{
		}

		public void OnPanelInfoCreated(IPanelInformation panelInfo)
		{
		}

		#endregion
	}
}
