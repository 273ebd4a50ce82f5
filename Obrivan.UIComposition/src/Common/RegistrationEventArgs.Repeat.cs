/*
 * Event arguments that carry a metadata owner and inherit a Cancel flag from CancelEventArgs.
 */
using System.ComponentModel;

namespace Obrivan.UIComposition.Common
{
	public class RegistrationEventArgs : CancelEventArgs
	{
		public RegistrationEventArgs(IMetadataOwner owner)
		{
			Owner = owner;
		}

		public IMetadataOwner Owner { get; private set; }
		/// <summary>
		/// Only derived classes can set this, because the constructor leaves it unassigned.
		/// </summary>
		public RegistrationAction Action { get; protected set; }
	}
}
