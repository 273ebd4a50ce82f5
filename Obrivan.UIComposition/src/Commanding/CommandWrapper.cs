/*
 * Wraps a command that takes one parameter type so it can be invoked with another. Each incoming
 * parameter goes through a selector before can-execute and execute are passed on to the wrapped
 * command. An optional extra predicate must pass before the wrapped command's can-execute is
 * asked. Change-event subscribers are attached to both the wrapper and the wrapped command. The
 * stateful variant forwards state queries the same way.
 */
using System;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class CommandWrapper<TSource, TDestination> : ManagedCommand<TSource>, IManagedCommandAlias
    {
        public Func<TSource, TDestination> CommandParameterSelector { get; private set; }

        public ManagedCommand<TDestination> BaseCommand { get; private set; }

        public CommandWrapper(ManagedCommand<TDestination> cmd, Func<TSource, TDestination> cmdParameterSelector, Func<TSource, bool> canExecuteExtraHandler = null)
        {
            // Without a selector, the parameter is cast through object, so a TSource value that is
            // not a TDestination throws InvalidCastException when invoked.
            CommandParameterSelector = cmdParameterSelector ?? (o => (TDestination) ((object) o));
            BaseCommand = cmd;
            CanExecuteExtraHandler = canExecuteExtraHandler ?? (o => true);
            // This short-circuits: if the extra predicate returns false, neither the selector nor
            // the wrapped CanExecute is called.
            CanExecuteHandler = o => CanExecuteExtraHandler(o) && BaseCommand.CanExecute(CommandParameterSelector(o));
            ExecuteHandler = o => BaseCommand.Execute(CommandParameterSelector(o));
        }

        private EventHandler canExecuteChanged;
        public override event EventHandler CanExecuteChanged
        {
            // Each handler is also subscribed on the wrapped command, so it hears changes raised
            // by either one.
            add
            {
                BaseCommand.CanExecuteChanged += value;
                canExecuteChanged += value;
            }
            remove
            {
                BaseCommand.CanExecuteChanged -= value;
                canExecuteChanged -= value;
            }
        }

        /// <summary>
        /// This fires only the wrapper's own subscriber list and does nothing when there are none.
        /// Changes from the wrapped command reach the same handlers through its own event.
        /// </summary>
        public override void RaiseCanExecuteChanged()
        {
            if (canExecuteChanged != null)
            {
                canExecuteChanged(this, EventArgs.Empty);
            }
        }

        public override string ToString()
        {
            return Metadata.GetValue<FriendlyName, string>(a => a.Name) ?? ("Wrapper -  " + BaseCommand);
        }

        public Func<TSource, bool> CanExecuteExtraHandler { get; private set; }

        IManagedCommand IManagedCommandAlias.BaseCommand
        {
            get { return BaseCommand; }
        }
    }

    public class StatefulCommandWrapper<TSource, TDestination> : CommandWrapper<TSource, TDestination>, IStatefulManagedCommand<TSource>
    {
        public StatefulCommandWrapper(ManagedCommand<TDestination> cmd, Func<TSource, TDestination> cmdParameterSelector, Func<TSource, bool> canExecuteExtraHandler = null)
            : base(cmd, cmdParameterSelector, canExecuteExtraHandler)
        {
        }

        /// <summary>
        /// Returns false rather than throwing when the parameter cannot be converted. The wrapped
        /// command must implement the non-generic stateful interface.
        /// </summary>
        bool IStatefulManagedCommand.GetState(object parameter)
        {
            if (!CanConvertParameter(parameter)) return false;
            return ((IStatefulManagedCommand)BaseCommand).GetState(CommandParameterSelector((TSource)parameter));
        }

        /// <summary>
        /// Unlike the untyped overload, there is no conversion check here, and the wrapped command
        /// must implement the typed stateful interface.
        /// </summary>
        public bool GetState(TSource parameter)
        {
            return ((IStatefulManagedCommand<TDestination>)BaseCommand).GetState(CommandParameterSelector(parameter));
        }
    }

}
