/*
 * Collects parameter adapters and command inhibitors and hands them out per command. Parameter
 * adapters are filtered by whether they accept the given command and sorted by ascending Priority.
 * Inhibitors are returned as a copied array whatever the command. CommandAdapterAlias reads both
 * internal lists to build a converted copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.UIComposition.Commanding
{
    public class CommandAdapter : ICommandAdapter
    {
        internal readonly List<IParameterAdapter> parameterAdapters = new List<IParameterAdapter>();
        internal readonly List<ICommandInhibitor> inhibitors = new List<ICommandInhibitor>();

        #region ICommandAdapter Members

        public void Add(IParameterAdapter parameterAdapter)
        {
            this.parameterAdapters.Add(parameterAdapter);
        }

        public void Add(ICommandInhibitor inhibitor)
        {
            this.inhibitors.Add(inhibitor);
        }

        public IEnumerable<IParameterAdapter> GetParameterAdapters(IManagedCommand command)
        {
            // ToList fills the result at once, so the order and filter reflect the adapters
            // present at call time, and adapters added later do not appear in it.
            return (from pa in parameterAdapters
                    where pa.IsCompatible(command)
                    orderby pa.Priority
                    select pa).ToList();
        }

        public void InvalidateAllAdapters()
        {
            // Every registered adapter is notified, whether or not it accepts any particular
            // command.
            parameterAdapters.ForEach(pa => pa.RaiseConversionChanged());
        }

        public IEnumerable<ICommandInhibitor> GetInhibitors(IManagedCommand managedCommand)
        {
            return this.inhibitors.ToArray();
        }

        #endregion
    }
}
