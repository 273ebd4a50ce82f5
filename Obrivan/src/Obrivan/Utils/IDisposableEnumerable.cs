using System;
using System.Collections.Generic;

namespace Obrivan.Utils
{
    /// <summary>
    /// A sequence that is disposed as a whole.
    /// </summary>
    public interface IDisposableEnumerable<T> : IEnumerable<T>, IDisposable
    {
    }
}
