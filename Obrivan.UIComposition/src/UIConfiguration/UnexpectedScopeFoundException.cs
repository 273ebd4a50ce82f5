/*
 * An exception that signals an unexpected scope, with the standard set of constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Obrivan.UIComposition.UIConfiguration
{
    [Serializable]
    public class UnexpectedScopeFoundException : Exception
    {
        public UnexpectedScopeFoundException()
        {
        }

        public UnexpectedScopeFoundException(string message)
            : base(message)
        {
        }

        public UnexpectedScopeFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The runtime calls this when it deserializes the exception. Together with the
        /// Serializable attribute, it lets the exception be serialized.
        /// </summary>
        protected UnexpectedScopeFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
