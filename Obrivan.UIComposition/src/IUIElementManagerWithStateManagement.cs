/*
 * Adds factories for text readers and writers tied to a given runtime info, for reading and
 * writing its state.
 */
using System.IO;
using System.Windows;

using Obrivan.Data;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
    public interface IUIElementManagerWithStateManagement : IUIElementManager
    {
        TextReader CreateRtiStateReader(UIElementRuntimeInfo info);
        TextWriter CreateRtiStateWriter(UIElementRuntimeInfo info);
    }
}
