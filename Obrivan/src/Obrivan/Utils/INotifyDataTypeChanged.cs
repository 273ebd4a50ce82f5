using System;

namespace Obrivan.Utils
{
    /// <summary>
    /// Raised when the type of the data an object presents changes, so views re-select their
    /// templates.
    /// </summary>
    public interface INotifyDataTypeChanged
    {
        event EventHandler DataTypeChnaged;
    }
}
