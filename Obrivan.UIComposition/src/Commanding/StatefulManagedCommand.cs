using System;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Managed command that has to provide state that offers information about when the command
    /// should offer itself as "checked". This is useful for example for ToggleButton.ISChecked binding,
    /// menus and OtherSavvyComponents.
    /// </summary>
    /// <typeparam name="TObj">
    /// Type of the parameter passed to the command.
    /// </typeparam>
    public class StatefulManagedCommand<TObj> : ManagedCommand<TObj>, IStatefulManagedCommand<TObj>
    {
        /// <summary>
        /// Gets or sets the state getter.
        /// </summary>
        /// <value>The state getter.</value>
        public Func<TObj, bool> StateGetter { get; set;}

        #region IStatefulManagedCommand<TObj> Members
        
        /// <summary>
        /// Determines whether the command is checked for the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>true if state is checked, false otherwise</returns>
        public bool GetState(TObj parameter)
        {
            // Throws NullReferenceException when no StateGetter was assigned.
            return StateGetter(parameter);
        }
        #endregion

        #region IStatefulManagedCommand Members
        bool IStatefulManagedCommand.GetState(object parameter)
        {
            // Parameters that cannot convert to TObj report unchecked instead of failing the cast.
            return (CanConvertParameter(parameter) && StateGetter((TObj)parameter));
        }
        #endregion 

        #region CreateCommandWrapper

        /// <summary>
        /// Creates a wrapper that takes parameter from self parent command.
        /// </summary>
        /// <param name="parameterSelector">The parameter selector.</param>
        /// <param name="canExecuteExtraHandler">The can execute extra handler.</param>
        /// <returns></returns>
        public override IManagedCommand CreateCommandWrapper(Func<object, object> parameterSelector, Func<object, bool> canExecuteExtraHandler = null)
        {
            return new StatefulManagedCommandWrapper(this, parameterSelector, canExecuteExtraHandler);
        }

        /// <summary>
        /// Creates a wrapper that takes parameter from self parent command, and converts it to <see cref="TDest"/> type.
        /// </summary>
        /// <param name="paramSelector">The parameter selector.</param>
        /// <param name="canExecuteExtraHandler">The can execute extra handler.</param>
        /// <returns></returns>
        public override IManagedCommand CreateCommandWrapper<TDest>(Func<object, TDest> paramSelector, Func<TDest, bool> canExecuteExtraHandler = null)
        {
            // The extra predicate receives the value chosen by the parameter selector.
            return new StatefulManagedCommandWrapper(this, o => paramSelector(o),
                canExecuteExtraHandler == null ? null : (Func<object, bool>)(o => canExecuteExtraHandler(paramSelector(o))));
        }

        /// <summary>
        /// Creates a wrapper that takes parameter from self parent command.
        /// </summary>
        /// <param name="parameterSelector">The parameter selector.</param>
        /// <param name="canExecuteExtraHandler">The can execute extra handler.</param>
        /// <returns></returns>
        public override IManagedCommand<TSource> CreateCommandWrapper<TSource>(Func<TSource, TObj> parameterSelector, Func<TSource, bool> canExecuteExtraHandler = null)
        {
            // The typed overload keeps static typing and the stateful behaviour through a separate
            // wrapper class.
            return new StatefulCommandWrapper<TSource, TObj>(this, parameterSelector, canExecuteExtraHandler);
        }
        #endregion
    }
}
