/*
 * Adds a checked-state lookup to a command wrapper by passing the selector's result to the wrapped
 * stateful command. The constructor's cast means that command must also derive from
 * ManagedCommand.
 */
namespace Obrivan.UIComposition.Commanding
{
    public class StatefulManagedCommandWrapper : ManagedCommandWrapper, IStatefulManagedCommand
    {
        public StatefulManagedCommandWrapper(IStatefulManagedCommand cmd, System.Func<object, object> cmdParameterSelector, System.Func<object, bool> canExecuteExtraHandler = null) : base((ManagedCommand)cmd, cmdParameterSelector, canExecuteExtraHandler)
        { 
        }

        public bool GetState(object parameter)
        {
            return ((IStatefulManagedCommand)BaseCommand).GetState(CommandParameterSelector(parameter));
        }
    }
}
