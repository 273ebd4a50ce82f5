/*
 * Declares a boolean check that takes a managed command plus its original and converted
 * parameters.
 */
namespace Obrivan.UIComposition.Commanding
{
    public interface ICommandInhibitor
    {
        bool IsInhibited(IManagedCommand cmd, object originalParam, object convertedParameter);
    }
}
