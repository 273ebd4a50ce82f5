/*
 * An ICommand whose behaviour comes from two replaceable delegates, each receiving the command
 * parameter cast to ObjectPropertyAdapter.
 */
using System;
using System.Windows.Input;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class PropertyCommand : ICommand
    {
        public PropertyCommand()
        {
            // With these defaults, an unconfigured command is always enabled and does nothing.
            CanExecuteHandler = (o) => true;
            ExecuteHandler = (o) => { };
        }

        public Action<ObjectPropertyAdapter> ExecuteHandler { get; set; }

        public Func<ObjectPropertyAdapter, bool> CanExecuteHandler { get; set; }

        public string Name { get; set; }

        #region ICommand Members

        /// <summary>
        /// A direct cast, so a non-null parameter of another type throws InvalidCastException,
        /// while null reaches the handler unchanged.
        /// </summary>
        public bool CanExecute(object parameter) => CanExecuteHandler((ObjectPropertyAdapter)parameter);

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public void Execute(object parameter) => ExecuteHandler((ObjectPropertyAdapter)parameter);

        #endregion
    }
}
