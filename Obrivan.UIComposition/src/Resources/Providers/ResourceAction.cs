namespace Obrivan.UIComposition.Resources.Providers
{
    /// <summary>
    /// A simple holder for resource actions
    /// </summary>
    public class ResourceAction
    {
        /// <summary>
        /// Name and Value are not validated, so either may be null.
        /// </summary>
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
