/*
 * Opens a deferred notification scope on each object in a sequence and returns one disposable that
 * ends all of them together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Core
{
    #region Observable Object Enumerable Extensions

    public static class ObservableObjectEnumExtensions
    {
        #region IDisposable Implementations

        private class CompositeDisposable : IDisposable
        {
            private readonly IEnumerable<IDisposable> children;

            public CompositeDisposable(IEnumerable<IDisposable> children)
            {
                this.children = children;
            }

            #region IDisposable Members

            public void Dispose()
            {
                // Scopes are ended in the order they were begun; an exception from one stops the
                // rest.
                foreach (var d in this.children)
                {
                    d.Dispose();
                }
            }

            #endregion
        }

        #endregion

        public static IDisposable BeginDeferredNotificationScope(this IEnumerable<ObservableObject> thisObj)
        {
            // ToArray begins every scope now; with a lazy Select no scope would begin until
            // Dispose enumerated it.
            return new CompositeDisposable(thisObj.Select(o => o.BeginDeferredNotificationScope()).ToArray());
        }
    }

    #endregion
}
