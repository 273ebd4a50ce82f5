/*
 * Declares a single parameterless Invalidate method for objects that can be invalidated.
 */
namespace Obrivan.UIComposition.Common
{
    public interface IInvalidateableObject
    {
        void Invalidate();
    }
}
