using System;
using Microsoft.Practices.Composite.Events;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Carries the perspective type that became active.
    /// </summary>
    public class PerspectiveEventArgs: EventArgs
    {
        public PerspectiveEventArgs(
                    Type perspective)
        {
            Perspective = perspective;
        }

        public Type Perspective { get; private set; }

        /// <summary>
        /// The same type as Perspective, under the name MenuManager's listeners read.
        /// </summary>
        public Type CurrentPerspective
        {
            get { return Perspective; }
        }
    }

}
