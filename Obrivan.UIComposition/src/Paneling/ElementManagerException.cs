using System;

namespace Obrivan.UIComposition.Paneling
{
    /// <summary>
    /// Thrown when an element manager finds no definition for the view model it is given.
    /// </summary>
    [Serializable]
    public class ElementManagerException : Exception
    {
        public ElementManagerException(string message) : base(message) { }
    }
}
