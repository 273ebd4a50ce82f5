/*
 * Carries event data for a UI element: the runtime info involved and the object the event
 * concerns, both fixed at construction.
 */
using System;

namespace Obrivan.UIComposition.Paneling.Definitions
{
	public class UIElementEventArgs : EventArgs
	{
		public UIElementEventArgs(UIElementRuntimeInfo runtimeInfo, object eventTarget)
		{
			this.EventTarget = eventTarget;
			this.RuntimeInfo = runtimeInfo;
		}

		public UIElementRuntimeInfo RuntimeInfo { get; private set; }
		public object EventTarget { get; private set; }
	}
}
