/*
 * Generic TypeCollection subclasses, one for each count of three to eight type arguments, that let
 * a fixed list of types be written as a single closed generic type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrivan.UIComposition
{
    /// <summary>
    /// Each enumeration yields the type arguments in declaration order, lazily and without removing
    /// repeats, so Types&lt;A, A, B&gt; yields A, A, B.
    /// </summary>
    public class Types<T1, T2, T3> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
        }
    }


    /// <summary>
    /// Same pattern with four arguments; GetEnumerator builds a fresh iterator on every call, so
    /// the sequence can be read any number of times.
    /// </summary>
    public class Types<T1, T2, T3, T4> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
            yield return typeof(T4);
        }
    }


    public class Types<T1, T2, T3, T4, T5> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
            yield return typeof(T4);
            yield return typeof(T5);
        }
    }


    public class Types<T1, T2, T3, T4, T5, T6> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
            yield return typeof(T4);
            yield return typeof(T5);
            yield return typeof(T6);
        }
    }



    public class Types<T1, T2, T3, T4, T5, T6, T7> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
            yield return typeof(T4);
            yield return typeof(T5);
            yield return typeof(T6);
            yield return typeof(T7);
        }
    }


    /// <summary>
    /// The largest arity here; a list longer than eight types needs another subclass of
    /// TypeCollection.
    /// </summary>
    public class Types<T1, T2, T3, T4, T5, T6, T7, T8> : TypeCollection
    {
        public override IEnumerator<Type> GetEnumerator()
        {
            yield return typeof(T1);
            yield return typeof(T2);
            yield return typeof(T3);
            yield return typeof(T4);
            yield return typeof(T5);
            yield return typeof(T6);
            yield return typeof(T7);
            yield return typeof(T8);
        }
    }
}
