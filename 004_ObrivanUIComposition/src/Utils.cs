using System;

using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition
{
    static class CommandTypeUtils
    {
        /// <summary>
        /// Walks the base chain looking for the ManagedCommand&lt;&gt; definition, but it stops at
        /// the first non-generic type.
        /// </summary>
        internal static bool IsManagedCommnad(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (!t.IsGenericType)
                    return false;
                // After this reassignment, BaseType is taken from the generic definition, not from
                // the closed type.
                t = t.GetGenericTypeDefinition();
                if (t == typeof(ManagedCommand<>)) return true;
            }
            return false;
        }
    }
}
