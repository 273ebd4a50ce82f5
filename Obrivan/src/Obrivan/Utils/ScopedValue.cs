using System;

namespace Obrivan.Utils
{
    /// <summary>
    /// A value that is changed for the length of a using scope and put back when the scope ends.
    /// Scopes nest: each one restores the value that was current when it began.
    /// </summary>
    public class ScopedValue<T>
    {
        public ScopedValue()
            : this(default(T))
        {
        }

        public ScopedValue(T initialValue)
        {
            Value = initialValue;
        }

        public T Value { get; private set; }

        /// <summary>
        /// Raised after a scope has set its value; the args carry the value it replaced.
        /// </summary>
        public event EventHandler<ScopeChangedEventArgs<T>> OnScopeBegin;

        /// <summary>
        /// Raised after a scope has put the previous value back; the args carry the value the
        /// scope held.
        /// </summary>
        public event EventHandler<ScopeChangedEventArgs<T>> OnScopeEnd;

        public IDisposable BeginValueScope(T value)
        {
            var previous = Value;
            Value = value;
            OnScopeBegin.RaiseIfExits(this, new ScopeChangedEventArgs<T>(this, previous));
            return new Scope(this, previous, value);
        }

        private void EndScope(T previous, T scopeValue)
        {
            Value = previous;
            OnScopeEnd.RaiseIfExits(this, new ScopeChangedEventArgs<T>(this, scopeValue));
        }

        private class Scope : IDisposable
        {
            private ScopedValue<T> owner;
            private readonly T previous;
            private readonly T scopeValue;

            public Scope(ScopedValue<T> owner, T previous, T scopeValue)
            {
                this.owner = owner;
                this.previous = previous;
                this.scopeValue = scopeValue;
            }

            public void Dispose()
            {
                // A second Dispose does nothing.
                var o = owner;
                owner = null;
                if (o != null)
                    o.EndScope(previous, scopeValue);
            }
        }
    }

    public class ScopeChangedEventArgs<T> : EventArgs
    {
        public ScopeChangedEventArgs(ScopedValue<T> scope, T value)
        {
            Scope = scope;
            Value = value;
        }

        /// <summary>
        /// The scoped value; its Value is already the new current value.
        /// </summary>
        public ScopedValue<T> Scope { get; private set; }

        /// <summary>
        /// On begin, the value the scope replaced; on end, the value the scope held.
        /// </summary>
        public T Value { get; private set; }
    }
}
