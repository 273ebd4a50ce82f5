/*
 * Defines an exception for a resource that cannot be found. It offers the standard constructors,
 * and the protected serialization constructor restores state through the base Exception.
 */
using JetBrains.Annotations;

namespace Obrivan.Utils
{

	using System;
	using System.Runtime.Serialization;

	[Serializable]
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException() { }
        public ResourceNotFoundException(string message) : base(message) { }
        public ResourceNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        protected ResourceNotFoundException([NotNull] SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
