/*
 * Event data for a close request, carrying a nullable result set once by the constructor.
 */
using System;

namespace Obrivan.Core
{
    public class RequestCloseEventArgs : EventArgs
    {
        public RequestCloseEventArgs(bool? returnValue) { this.ReturnValue = returnValue; }
        public bool? ReturnValue { get; private set; }
    }
}
