/*
 * Declares saving view model state as text and loading it back.
 */
namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface IRestorableViewModel
    {
        void SaveState(System.IO.TextWriter writer);
        void LoadState(System.IO.TextReader reader);
    }
}
