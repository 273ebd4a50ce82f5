namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Non-generic form lets callers query state without knowing the parameter type.
    /// </summary>
    public interface IStatefulManagedCommand
    {
        /// <summary>
        /// Retrieves the current state associated with the command and passes the given parameter.
        /// </summary>
        /// <param name="parameter">The parameter to pass.</param>
        /// <returns>True if the state is set; false otherwise.</returns>
        bool GetState(object parameter);
    }

    /// <summary>
    /// Adds a typed overload; the object-based GetState remains available alongside it.
    /// </summary>
    public interface IStatefulManagedCommand<TObj> : IManagedCommand<TObj>, IStatefulManagedCommand
    {
        /// <summary>
        /// Retrieves the current state associated with the command and passes the given parameter.
        /// </summary>
        /// <param name="parameter">The parameter to pass.</param>
        /// <returns>True if the state is set; false otherwise.</returns>
        bool GetState(TObj parameter);
    }
}
