/*
 * Payload describing a change to a solution object, carrying property-change or collection-change
 * arguments; any property left unset stays null.
 */
using System;
using System.Collections.Specialized;
using Obsidian.Solution;
using System.ComponentModel;

namespace Obsidian.Events
{
    public class SolutionChangedEventArgs
    {
        public ISolutionObject Object { get; set; }
        public PropertyChangedEventArgs ChangedProperty { get; set; }
        public NotifyCollectionChangedEventArgs CollectionArgs { get; set; }
    }

}
