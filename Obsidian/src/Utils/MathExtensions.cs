/*
 * Extension method that tests whether a short lies in an inclusive range, so 5 between 1 and 5 is
 * true.
 */
namespace Obsidian.Utils
{

    public static class MathExtensions
    {

        #region Public Methods

        public static bool Between(this short @this, short min, short max)
        {
            return min <= @this && @this <= max;
        }

        #endregion
    }
}
