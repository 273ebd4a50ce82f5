/*
 * Base for resource providers. It adds a fallback to a chained BaseResourceProvider and weakly
 * held change watchers. Watchers are kept per lowercased name; those added with a null or empty
 * name go under "" and are told about every change. Watcher counts decide when to rebuild the
 * lists without collected references: a rebuild is tried once registrations grow past 1.25 times
 * the count after the last rebuild, and it happens only if at least a quarter of them have been
 * found dead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources
{
    public abstract class UIResourceProviderBase : IUIResourceProvider
    {
        /// <summary>
        /// Counts live plus dead references held, as of the last prune plus every later AddWatcher.
        /// </summary>
        int listeners;
        /// <summary>
        /// Goes up each time a notification meets a collected watcher; it resets only when a prune
        /// actually rebuilds the lists.
        /// </summary>
        int deadListeners;
        int lastPruneCount;

        private Dictionary<string, List<WeakReference>> Listeners = new Dictionary<string, List<WeakReference>>();

        public abstract object GetResourceInternal(string name, string parameter);

        public abstract IEnumerable<string> AllResources { get; }
        public abstract void OverrideResource(string name, object value);

        /// <summary>
        /// Returns the resource for the given resource name.
        /// </summary>
        /// <param name="name">The name of the resource to get</param>
        /// <param name="parameter">An optional parameter</param>
        /// <returns>Returns the resource for the given resource name</returns>
        public object GetResource(string name, string parameter)
        {
            // A null from this provider falls through to the base provider chain, and only a null
            // from the whole chain is traced.
            var result = GetResourceInternal(name, parameter) 
                ?? BaseResourceProvider.IfNotNull(a => a.GetResource(name, parameter));

            if(result == null)
                System.Diagnostics.Trace.WriteLine("UIResourceManager: The resource {0} was not found".FormatStr(name));
            return result;
        }

        public void AddWatcher(string name, IUIResourceWatcher watcher)
        {
            name = (name ?? "").ToLowerInvariant();

            listeners++;
            var list = Listeners.GetValueOrCreate(name, _ => new List<WeakReference>());
            list.Add(new WeakReference(watcher));

            // For example, with lastPruneCount 8 the prune check runs once listeners reaches 11;
            // lastPruneCount is unchanged when the check skips, so each later add checks again.
            if (lastPruneCount * 1.25 < listeners)
                PruneWatchers();
        }

        protected void NotifyWatchers(string name)
        {
            GeneralUtils.GetValueOrDefault(Listeners, name, null).EmptyIfNull().ForEach(NotifyWatcher);
            GeneralUtils.GetValueOrDefault(Listeners, "", null).EmptyIfNull().ForEach(NotifyWatcher);
        }
        
        private void NotifyWatcher(WeakReference w)
        {
            var watcher = w.Target as IUIResourceWatcher;
            if (watcher == null) { deadListeners++; return; }

            watcher.OnResourceChanged();
        }

        protected void PruneWatchers()
        {
            // With 11 listeners the rebuild needs at least 3 dead hits (11 × 0.25 = 2.75).
            if (deadListeners < 0.25 * listeners) return;

            var newDict = new Dictionary<string, List<WeakReference>>();
            listeners = 0;

            // Empty lists are kept under their keys; only the dead references inside them are
            // dropped.
            foreach (var item in Listeners)
            {
                var newList = item.Value.Where(a => a.IsAlive).ToList();
                listeners += newList.Count;

                newDict.Add(item.Key, newList);
            }

            Listeners = newDict;
            lastPruneCount = listeners;
            deadListeners = 0;
        }

        protected void NotifyAllWatchers()
        {
            // Every registered watcher, whatever its name, is notified here, and dead ones add to
            // deadListeners as in NotifyWatchers.
            Listeners.SelectMany(a => a.Value).ForEach(NotifyWatcher);
        }

        public IUIResourceProvider BaseResourceProvider { get; set; }
    }
}
