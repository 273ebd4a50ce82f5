/*
 * Exception for panel configuration errors, with the usual message, inner-exception and
 * serialization constructors.
 */
using System;

namespace Obrivan.UIComposition
{
	[Serializable]
	public class PanelConfigurationException : Exception
	{
		public PanelConfigurationException() { }
		public PanelConfigurationException(string message) : base(message) { }

		public PanelConfigurationException(string message, Exception innerException)
			: base(message, innerException) { }

		protected PanelConfigurationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
