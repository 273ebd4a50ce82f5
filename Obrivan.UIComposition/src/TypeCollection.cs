using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrivan.UIComposition
{
    /// <summary>
    /// A sequence of types; the Types&lt;...&gt; classes give it as type arguments.
    /// </summary>
    public abstract class TypeCollection : IEnumerable<Type>
    {
        public abstract IEnumerator<Type> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A type collection over types known only at run time.
    /// </summary>
    public class DynamicTypeCollection : TypeCollection
    {
        private readonly Type[] types;

        public DynamicTypeCollection(params Type[] types)
        {
            this.types = types ?? new Type[0];
        }

        public override IEnumerator<Type> GetEnumerator()
        {
            return ((IEnumerable<Type>)types).GetEnumerator();
        }
    }

    public class Types<T1> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
        }
    }

    public class Types<T1, T2> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
        }
    }
}
