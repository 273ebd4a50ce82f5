/*
 * Abstract base for command metadata: each kind must clone itself and say whether one command may
 * carry several instances of it.
 */
using System;
using Obrivan.UIComposition.Shortcuts;

namespace Obrivan.UIComposition.Commanding
{
	public abstract class CommandMetadata : IDefinitionMetadata, ICloneable
	{
		public abstract object Clone ();
		public abstract bool SupportsMultiple { get; }
	}
}
