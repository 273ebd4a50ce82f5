/*
 * Declares a typed command that registers and retrieves subcommands for parameter types derived
 * from T; the subcommand contract adds a per-object activity check.
 */
namespace Obrivan.UIComposition.Commanding
{
    public interface IManagedComplexCommand<T> : IManagedCommand<T>, IManagedCommand
    {
        void RegisterSubcommand<TDerived>(IManagedSubcommand<TDerived> subcommand) where TDerived : T;

        IManagedSubcommand<TDerived> GetSubcommand<TDerived>()  where TDerived : T;
    }

    public interface IManagedSubcommand<T> : IManagedCommand<T>, IManagedCommand
    {
        bool IsCommandActive(T obj);
    }
}
