/*
 * Declares a prioritized converter that checks command compatibility, tests and converts
 * parameters, and signals when its conversions change.
 */
using System;

namespace Obrivan.UIComposition.Commanding
{
    public interface IParameterAdapter
    {
        int Priority { get; }

        bool IsCompatible(IManagedCommand cmd);

        bool CanConvert(IManagedCommand command, object parameter);
        object Convert(IManagedCommand cmd, object parameter);

        event EventHandler ConversionChanged;
        void RaiseConversionChanged();
    }
}
