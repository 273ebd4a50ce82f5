namespace Obrivan.Controls.Primitives
{
    /// <summary>
    /// An item of a CustomSizeStackVirtualizingPanel: its length along the stacking axis in
    /// logical scroll units.
    /// </summary>
    public interface ICustomSizeDataItem
    {
        double LogicalSize { get; }
    }
}
