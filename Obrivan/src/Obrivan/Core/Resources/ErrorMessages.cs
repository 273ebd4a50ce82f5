namespace Obrivan.Core.Resources
{
    /// <summary>
    /// The exception messages of the Obrivan library; {n} marks a format argument.
    /// </summary>
    internal static class ErrorMessages
    {
        public const string ArgumentCannotBeNull = "Argument {0} cannot be null.";
        public const string AssemblyNotFound = "Assembly {0} was not found among the loaded assemblies.";
        public const string AttachedPropertyMustBeUsedOnObject = "The attached property {0} must be used on an object.";
        public const string CommandCannotBeNull = "Command cannot be null.";
        public const string LambdaMustBeAMethodCall = "The lambda expression must be a method call.";
        public const string LambdaMustBePropertyAccess = "The lambda expression must be a property access.";
        public const string MethodIsNotcompaibleWithEvent = "Method {0} of type {1} is not compatible with event {2}.";
        public const string MethodNotFoundOnType = "Method {0} was not found on type {1}.";
        public const string MissingDelegateObjectAndIntPtrConstructor = "The delegate type has no (object, IntPtr) constructor.";
        public const string PropertyExpressionCannotBeNull = "The property expression cannot be null.";
        public const string TypeMustHaveDefaultConstructor = "Type {0} must have a default constructor.";
        public const string TypeMustImplementDerivedType = "Type must implement {0}.";
        public const string TypeNotFound = "Type {0} was not found.";
        public const string TypeRequiresFromStringMethod = "The type requires a public static FromString, TryParse or Parse method.";
    }
}
