/*
 * Runtime information that is told when the active perspective type changes.
 */
using System;

namespace Obrivan.UIComposition
{
    public interface IPerspectiveAwareRuntimeInfo
    {
        void OnPerspectiveChanged(Type newPerspective);
    }
}
