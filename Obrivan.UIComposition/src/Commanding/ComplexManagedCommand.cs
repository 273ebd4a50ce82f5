/*
 * Extends ManagedCommand so that Execute and CanExecute go to the first registered child whose
 * selector accepts the parameter. The command's own handlers run only when no child matches. Each
 * child's CanExecuteChanged is forwarded as this command's CanExecuteChanged, so the UI re-queries
 * this command when any child changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class ComplexManagedCommand<T> : ManagedCommand<T>, IManagedComplexCommand<T>
    {
        public void RegisterSubcommand<TDerived>(IManagedSubcommand<TDerived> subcommand)
            where TDerived : T
        {
            subcommand = subcommand.AssertParameterNotNull("subcommand");
            subcommand.CanExecuteChanged += ChildCommandCanExecuteChanged;
            // A null parameter also selects the subcommand, which then decides through
            // IsCommandActive with null. A non-null value of another type is rejected before the
            // cast.
            this.entries.Add(new CommandEntry { Command = subcommand, Selector = o => (o is TDerived || o == null) && subcommand.IsCommandActive((TDerived)o) });
        }

        public void RegisterCommand(Func<T, bool> selector, IManagedCommand command)
        {
            command = command.AssertParameterNotNull("command");
            command.CanExecuteChanged += ChildCommandCanExecuteChanged;
            this.entries.Add(new CommandEntry { Command = command, Selector = selector });
        }

        private void ChildCommandCanExecuteChanged(object sender, EventArgs e)
        {
            this.RaiseCanExecuteChanged();
        }

        public override bool CanExecute(T parameter)
        {
            // Entries are tried in registration order and the first matching selector wins. For
            // example, a general RegisterCommand entry added before a subcommand for the same type
            // hides that subcommand.
            foreach (var e in entries)
            {
                if (e.Selector(parameter))
                {
                    return e.Command.CanExecute(parameter);
                }
            }
            // No selector matched, so the command's own CanExecuteHandler decides, or true when it
            // has none.
            return base.CanExecute(parameter);
        }

        public override void Execute(T parameter)
        {
            foreach (var e in entries)
            {
                if (e.Selector(parameter))
                {
                    e.Command.Execute(parameter);
                    return;
                }
            }
            base.Execute(parameter);
        }

        private class CommandEntry
        {
            public ICommand Command;
            public Func<T, bool> Selector;
        }

        private readonly List<CommandEntry> entries = new List<CommandEntry>();

        public void RegisterCommand<TDerived>(IManagedCommand<TDerived> command) where TDerived : T
        {
            // The type test fails for null, so a null parameter never selects a command registered
            // this way.
            this.RegisterCommand(o => o is TDerived, command);
        }

        public IManagedSubcommand<TDerived> GetSubcommand<TDerived> () where TDerived : T
        {
            // SingleOrDefault returns null when none is registered and throws when two subcommands
            // for the same TDerived were registered.
            return entries.Select(e => e.Command).OfType<IManagedSubcommand<TDerived>>().SingleOrDefault();
        }
    }
}
