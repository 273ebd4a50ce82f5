/*
 * Holds resolver error message texts as static string properties, filled in by
 * XmlErrors.InitConstants.
 */
using Obrivan.Data.ScmlParser.XmlParser;

namespace Obrivan.Data.ScmlParser.Resolvers {
    public static class ObjectResolverErrors {
        public static string IncompatibleType { get; set; }

        public static string IncompatibleContentType { get; set; }

        public static string SimpleTypeCannotHaveContent { get; set; }

        public static string CannotConvertStringToValue { get; set; }

        /// <summary>
        /// Runs before any property is first read, so the messages are set before use.
        /// </summary>
        static ObjectResolverErrors() {
            XmlErrors.InitConstants( typeof( ObjectResolverErrors ) );
        }

        public static string TagDoesNotAcceptContent { get; set; }

        public static string CannotAddItemsToDictionary { get; set; }
    }
}
