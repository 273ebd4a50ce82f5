using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Obrivan.UIComposition.Shortcuts
{
    /// <summary>
    /// Without this attribute the exception cannot be serialized, so passing it across a remoting
    /// boundary fails even with the protected constructor below.
    /// </summary>
    [Serializable()]
    public class ShortcutManagerException : Exception
    {
        public ShortcutManagerException() : base() { }
        public ShortcutManagerException(string message) : base(message) { }
        public ShortcutManagerException(string message, System.Exception innerException) : base(message, innerException) { }

        // A constructor is needed for serialization when an 
        // exception propagates from a remoting server to the client.  
        protected ShortcutManagerException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
