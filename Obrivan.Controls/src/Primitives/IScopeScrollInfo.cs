namespace Obrivan.Controls.Primitives
{
    /// <summary>
    /// A nested IScrollInfo that a ScrollingScope drives: it is told its scope on registration
    /// and gets the scope's viewport size.
    /// </summary>
    public interface IScopeScrollInfo
    {
        ScrollingScope Scope { get; set; }

        void SetViewPortSize(double width, double height);
    }
}
