/*
 * Marks a property to receive its event from the aggregator.
 */
using System;

namespace Obrivan.CAL.Services
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SelectionAttribute : Attribute
    {
        public SelectionAttribute()
        {
        }
    }
}
