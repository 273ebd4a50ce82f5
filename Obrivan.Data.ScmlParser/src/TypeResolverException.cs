using System;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Thrown by converters when a string cannot be resolved to a value.
    /// </summary>
    public class TypeResolverException : Exception
    {
        /// <summary>
        /// Gets or sets the resolver result holding the error.
        /// </summary>
        public TypeResolverResult Error { get; set; }

        public override string Message
        {
            get { return Error != null && Error.ErrorCode != null ? Error.ErrorCode : base.Message; }
        }
    }
}
