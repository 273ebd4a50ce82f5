/*
 * Marks a property as a global parameter and optionally gives its default; without one
 * DefaultValue stays null, which the parameter service turns into default(T).
 */
using System;

namespace Obrivan.UIComposition.GlobalParameters
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GlobalParameterAttribute : Attribute
    {
        public GlobalParameterAttribute(Object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public GlobalParameterAttribute()
        {
        }

        public Object DefaultValue { get; private set; }
    }
}
