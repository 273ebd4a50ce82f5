using System.Collections.Generic;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Encapsulates an instance of <see cref="IManagedCommand"/>, converting CommandParamter at execute and 
    /// state query time according to the provided parameter adapters.
    /// </summary>
    public class StatefulMultiAdaptedCommand : MultiAdaptedCommand, IStatefulManagedCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatefulMultiAdaptedCommand"/> class.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <param name="adapters">The adapters.</param>
        /// <param name="inhibitors">The inhibitors.</param>
        internal StatefulMultiAdaptedCommand(IManagedCommand cmd, IEnumerable<IParameterAdapter> adapters, IEnumerable<ICommandInhibitor> inhibitors)
            : base(cmd, adapters, inhibitors)
        {
        }

        #region IStatefulManagedCommand Members

        /// <summary>
        /// Determines whether the command is checked for the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>true if state is checked, false otherwise</returns>
        public bool GetState(object parameter)
        {
            // When no adapter accepts the parameter, the command reports unchecked rather than
            // throwing, so a toggle bound to an unconvertible value simply shows off.
            object adaptedParam;
            if(!TryConvert(parameter, out adaptedParam))
                return false;
            // The cast assumes the wrapped command implements IStatefulManagedCommand; wrapping a
            // plain command here fails with InvalidCastException on the first state query.
            return ((IStatefulManagedCommand) Command).GetState(adaptedParam);
        }
        #endregion
    }
}
