/*
 * Holds a height and a width, each with a minimum and a maximum; both maximums start unbounded.
 */
namespace Obrivan.Controls.Logging
{
    class Dimension
    {
        public double Height;
        public double MinHeight;
        public double MaxHeight = double.PositiveInfinity;
        public double Width;
        public double MinWidth;
        public double MaxWidth = double.PositiveInfinity;
    }
}
