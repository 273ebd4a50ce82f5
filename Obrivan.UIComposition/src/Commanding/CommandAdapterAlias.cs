/*
 * Makes a one-time copy of a CommandAdapter's adapters and inhibitors, wrapping each in an alias
 * object that carries the supplied converter. The lookup methods then behave like
 * CommandAdapter's, but over the wrapped items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class CommandAdapterAlias : ICommandAdapter
    {
        internal readonly List<IParameterAdapter> parameterAdapters;
        internal readonly List<ICommandInhibitor> inhibitors;

        public CommandAdapterAlias(CommandAdapter baseAdapter, Func<object, object> converter)
        {
            parameterAdapters = new List<IParameterAdapter>();
            inhibitors = new List<ICommandInhibitor>();

            baseAdapter = baseAdapter.AssertParameterNotNull("baseAdapter");
            converter = converter.AssertParameterNotNull("converter");

            // The base lists are read once here, so adapters or inhibitors added to the base
            // adapter after construction are not seen by this alias.
            this.parameterAdapters = baseAdapter.parameterAdapters.Select(a => new ParameterAdapterAlias(a, converter)).Cast<IParameterAdapter>().ToList();
            this.inhibitors = baseAdapter.inhibitors.Select(a => new CommandInhibitorAlias(a, converter)).Cast<ICommandInhibitor>().ToList();
        }

        #region ICommandAdapter Members

        public IEnumerable<IParameterAdapter> GetParameterAdapters(IManagedCommand command)
        {
            return (from pa in parameterAdapters
                    where pa.IsCompatible(command)
                    orderby pa.Priority
                    select pa).ToList();
        }

        public IEnumerable<ICommandInhibitor> GetInhibitors(IManagedCommand managedCommand)
        {
            // The command argument is ignored, so every wrapped inhibitor is returned for any
            // command.
            return this.inhibitors.ToArray();
        }

        #endregion
    }
}
