using System;

using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition
{
    static class CommandTypeUtils
    {
        /// <summary>
        /// Walks the base chain looking for the ManagedCommand&lt;&gt; definition, skipping
        /// non-generic types.
        /// </summary>
        internal static bool IsManagedCommnad(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (!t.IsGenericType)
                    continue;
                // After this reassignment, BaseType is taken from the generic definition, not from
                // the closed type.
                t = t.GetGenericTypeDefinition();
                if (t == typeof(ManagedCommand<>)) return true;
            }
            return false;
        }
    }
}
