namespace Obrivan.Data.Resources
{
    /// <summary>
    /// Messages of the exceptions the parser and the resolvers throw; placeholders are filled with
    /// FormatStr / AssertNotNull arguments.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// A member that should be a field or a property is something else.
        /// </summary>
        public static string MustBeFiledOrProperty
        {
            get { return "The member must be a field or a property."; }
        }

        /// <summary>
        /// {0}: the type; {1}: the parameter type.
        /// </summary>
        public static string NoConstructorWithSingleTypedParameter
        {
            get { return "The type {0} has no constructor with a single parameter of type {1}."; }
        }

        /// <summary>
        /// {0}: the destination name; {1}: the full name of the state that names it.
        /// </summary>
        public static string StateDestinationNotFound
        {
            get { return "The state destination '{0}' of state '{1}' was not found."; }
        }

        /// <summary>
        /// {0}: the type.
        /// </summary>
        public static string TypeMustHaveDefaultConstructor
        {
            get { return "The type {0} must have a default constructor."; }
        }
    }
}
