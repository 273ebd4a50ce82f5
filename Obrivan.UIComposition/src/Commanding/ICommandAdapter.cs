/*
 * Declares how a managed command is mapped to its parameter adapters and to the inhibitors that
 * apply to it.
 */
using System.Collections.Generic;

namespace Obrivan.UIComposition.Commanding
{
    public interface ICommandAdapter
    {
        IEnumerable<IParameterAdapter> GetParameterAdapters(IManagedCommand command);
        IEnumerable<ICommandInhibitor> GetInhibitors(IManagedCommand managedCommand);
    }
}
