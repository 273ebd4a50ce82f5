/*
 * Fills every error code in the class with text equal to its own property name, once, when the
 * class is first used. The static constructor passes the class to InitConstants, which finds the
 * public static string properties by reflection and writes each one's name into it. Other error
 * code classes can pass their own type to the same method for the same effect.
 */
using System;
using System.Reflection;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// Error codes of the loose XML parser. Like the other error code classes, the properties get
    /// their values from <see cref="InitConstants" />.
    /// </summary>
    public static class XmlErrors
    {
        /// <summary>
        /// The runtime runs this once, before the first read of any code, so no property is ever
        /// read while still null.
        /// </summary>
        static XmlErrors()
        {
            InitConstants(typeof(XmlErrors));
        }

        /// <summary>
        /// Gives every writable public static string property of <paramref name="type" /> its own
        /// name as its value, so each error code is the name it is declared under.
        /// </summary>
        public static void InitConstants(Type type)
        {
            // Without FlattenHierarchy, only properties declared on the given type itself are
            // found.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                // GetSetMethod(true) also returns non-public setters, which is what lets the
                // private-set properties below qualify; with false they would all be skipped and
                // stay null.
                if (property.PropertyType == typeof(string) && property.GetSetMethod(true) != null)
                {
                    // The target is null because the properties are static; the last null means no
                    // index arguments.
                    property.SetValue(null, property.Name, null);
                }
            }
        }

        /// <summary>
        /// For example, after initialization XmlErrors.TagNotClosed reads "TagNotClosed", the text
        /// XmlError.ErrorCode then carries.
        /// </summary>
        public static string NoError { get; private set; }

        public static string UnexpectedTokenFound { get; private set; }

        public static string InvalidTextInDocumentRoot { get; private set; }

        public static string ExpectedAttributeName { get; private set; }

        public static string ExpectedAttributeValue { get; private set; }

        public static string InvalidEqualsInTag { get; private set; }

        public static string EqualsExpectedBeforeAttributeValue { get; private set; }

        public static string FoundDoubleEquals { get; private set; }

        public static string FoundAttributeNameInsteadOfValue { get; private set; }

        public static string FoundStartTagInsteadOfValue { get; private set; }

        public static string FoundEndTagInsteadOfValue { get; private set; }

        public static string FoundCommentInsteadOfValue { get; private set; }

        public static string FoundEndProcessingInstructionInsteadOfValue { get; private set; }

        public static string FoundTextInsteadOfProcessingInstructionEnd { get; private set; }

        public static string FoundUnexpectedProcessingInstruction { get; private set; }

        public static string FoundUnexpectedEndProcessingInstruction { get; private set; }

        public static string ProcessingInstructionNameExpected { get; private set; }

        public static string StartElementWasNotClosed { get; private set; }

        public static string FoundTextInClosingTag { get; private set; }

        public static string TagNotClosed { get; private set; }

        public static string TagNameExpected { get; private set; }

        public static string ElementNotClosed { get; private set; }

        public static string UnexpectedClosingTag { get; private set; }

        public static string UnexpectedEndOfFileFound { get; private set; }
    }
}
