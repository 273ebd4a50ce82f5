namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// The outcome of a resolver or converter check. Success is the shared <see cref="NoError" />
    /// instance, so callers compare against it by reference.
    /// </summary>
    public class TypeResolverResult
    {
        /// <summary>
        /// The result of every check that passed.
        /// </summary>
        public static readonly TypeResolverResult NoError = new TypeResolverResult(null);

        public TypeResolverResult(string errorCode)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code; null for <see cref="NoError" />.
        /// </summary>
        public string ErrorCode { get; private set; }

        public override string ToString()
        {
            return ErrorCode ?? "NoError";
        }
    }
}
