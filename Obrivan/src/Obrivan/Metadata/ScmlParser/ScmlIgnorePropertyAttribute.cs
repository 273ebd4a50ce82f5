/*
 * Attribute that can be applied to a class more than once, each time holding one property name
 * given through its constructor.
 */
using System;

namespace Obrivan.Metadata.ScmlParser
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ScmlIgnorePropertyAttribute : Attribute
    {
        public ScmlIgnorePropertyAttribute(String name)
        {
            Name = name;
        }

        public String Name { get; private set; }
    }
}
