/*
 * Cancelable event arguments (via the inherited Cancel flag) that carry an object adapter, its
 * item adapters, an exception, a rethrow flag and a message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Obrivan.Controls.PropertyGrid
{
	public class AdapterValueErrorArgs : CancelEventArgs
	{
		#region Properties
		public IObjectAdapter ObjectAdapter { get; set; }
		public IEnumerable<IItemAdapter> ItemAdapters { get; set; }
		public Exception Exception { get; set; }
		public Boolean RethrowException { get; set; }
		public String Message { get; set; }
		#endregion Properties
	}
}
