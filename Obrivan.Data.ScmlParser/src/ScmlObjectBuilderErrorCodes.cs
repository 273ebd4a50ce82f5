using Obrivan.Data.ScmlParser.XmlParser;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Contains all error Codes for the Scml Object Builder.
    /// </summary>
    public static class ScmlObjectBuilderErrorCodes
    {
        #region Static Constructor

        /// <summary>
        /// Property values are filled in once by XmlErrors.InitConstants when the type is first
        /// touched, so reading any message triggers loading of all of them.
        /// </summary>
        static ScmlObjectBuilderErrorCodes()
        {
            // Reflection over this type's public static properties fills each message; a renamed
            // property may no longer receive its text.
            XmlErrors.InitConstants(typeof(ScmlObjectBuilderErrorCodes));
        }

        #endregion

        /// <summary>
        /// Gets or sets the value for Scml error 17001.
        /// </summary>
        public static string TypeNotFound { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17002.
        /// </summary>
        public static string PropertyNotFound { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17011.
        /// </summary>
        public static string PropertyElementCanHaveOnlyOneChild { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17012.
        /// </summary>
        public static string PropertyElementMustHaveAtLeasOneChild { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17013.
        /// </summary>
        public static string PropertyElementMustNotHaveAttributes { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17020.
        /// </summary>
        public static string PropertyCannotBeAssignedFromValue { get; set; }

        /// <summary>
        /// Gets or sets the value for Scml error 17021.
        /// </summary>
        public static string CollectionPropertyHasBeenSet { get; set; }
        /// <summary>
		/// Gets or sets the value for Scml error 17024.
		/// </summary>
		public static string FoundDuplicateProperty { get; set; }
        /// <summary>
        /// Gets or sets the value for Scml error 17101.
        /// </summary>
        public static string ObjectTypeIncompatibleWithContentType { get; set; }
    }
}
