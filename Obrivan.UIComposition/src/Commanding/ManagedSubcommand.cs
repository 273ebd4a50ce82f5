/*
 * A managed command that is active for a value when it has no Selector, or when its Selector
 * returns true.
 */
using System;

namespace Obrivan.UIComposition.Commanding
{
    public class ManagedSubcommand<T> : ManagedCommand<T>, IManagedSubcommand<T>
    {
        public Func<T, bool> Selector { get; set; }
        public bool IsCommandActive(T obj)
        {
            return Selector == null || Selector(obj);
        }
    }
}
