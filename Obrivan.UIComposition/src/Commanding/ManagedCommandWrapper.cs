using System;
using System.Windows.Input;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Managed command nested within the parent command. 
    /// 
    /// Relation between nested command and the parent is expressed in terms of
    /// <see cref="CommandParameterSelector"/> and <see cref="CanExecuteExtraHandler"/> predicates. 
    /// nested command's <see cref="ICommand.CanExecute"/> is a result of <see cref="ICommand.CanExecute"/> of the parent
    /// and the results of <see cref="CanExecuteExtraHandler"/> invocation. nested command's executed action is a result of 
    /// the parent's <see cref="ICommand.Execute"/> action and the result of
    /// <see cref="CommandParameterSelector"/> applied on it.
    /// 
    /// By default if no CanExecuteExtraHandler is provided, always returns true. If no parameter is provided, returns instance it was called on.
    /// </summary>
    public class ManagedCommandWrapper : ManagedCommand, IManagedCommandAlias
    {
        public Func<object, object> CommandParameterSelector { get; private set;}

        public IManagedCommand BaseCommand { get; private set; }

        public ManagedCommandWrapper(ManagedCommand cmd, Func<object, object> cmdParameterSelector, Func<object, bool> canExecuteExtraHandler = null)
        {
            // The identity default passes the wrapper's parameter unchanged to the parent.
            CommandParameterSelector = cmdParameterSelector ?? (o => o); 
            CanExecuteExtraHandler = canExecuteExtraHandler ?? (o => true);
            BaseCommand = cmd;
            // Subscribing keeps this wrapper reachable from the parent for the parent's lifetime;
            // there is no unsubscribe.
            BaseCommand.CanExecuteChanged += BaseCommand_CanExecuteChanged;
            // The extra predicate sees the unselected parameter, while the parent sees the
            // selected one.
            CanExecuteHandler = o => CanExecuteExtraHandler(o) && BaseCommand.CanExecute(CommandParameterSelector(o));
            ExecuteHandler = o => BaseCommand.Execute(CommandParameterSelector(o));
        }
        
        void BaseCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            RaiseCanExecuteChanged();
        }

        #region CanExecuteChanged

        EventHandler canExecuteChanged;
        /// <summary>
        /// Overridden so the wrapper raises with itself as sender rather than the parent.
        /// </summary>
        public override event EventHandler CanExecuteChanged { add { canExecuteChanged += value; } remove { canExecuteChanged -= value; } }

        public override void RaiseCanExecuteChanged()
        {
            if (canExecuteChanged != null)
            {
                canExecuteChanged(this, EventArgs.Empty);
            }
        }        
        #endregion

        public override string ToString()
        {
            // Without a FriendlyName the text falls back to the parent's description.
            return this.Metadata.GetValue<FriendlyName, string>(a => a.Name) ?? "Wrapper -  " + BaseCommand;
        }

        public Func<object, bool> CanExecuteExtraHandler { get; private set;}
    }
}
