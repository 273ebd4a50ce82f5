namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Converts between an attribute's or element's text and a value. This is the parser's own
    /// converter, not WPF's System.Windows.Data.IValueConverter.
    /// </summary>
    public interface IValueConverter
    {
        TypeResolverResult CanConvert(string value);

        /// <summary>
        /// Converts text to a value; target is the context (e.g. the owning CtorAction) or null.
        /// </summary>
        object Convert(object target, string value);

        /// <summary>
        /// Converts a value of <paramref name="source" /> back to text.
        /// </summary>
        string ConvertBack(object source, object value);
    }
}
