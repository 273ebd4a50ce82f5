/*
 * Gathers parameter adapters in insertion order and hands them to a command adapter through
 * RegisterAll. Each typed Add overload checks its arguments for null and wraps the converter and
 * predicate in a ParameterAdapter with the given priority, or 0 by default. Every overload ends in
 * Add(IParameterAdapter), which alone touches the list. Duplicates are kept, and nothing here
 * sorts by priority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class ParameterAdapterCollection : IEnumerable<IParameterAdapter>
    {
        /// <summary>
        /// The expression is compiled only to get a delegate. Its body is never inspected, so with
        /// the predicate d =&gt; true every parameter of type TSource is accepted.
        /// </summary>
        public void Add<TSource, TDestination>(Expression<Func<TSource, TDestination>> converter)
        {
            converter.AssertParameterNotNull("converter");
            Add(0, converter.Compile(), d => true);
        }

        public void Add<TSource, TDestination>(Func<TSource, TDestination> converter, Func<TSource,bool> canConvert)
        {
            converter.AssertParameterNotNull("converter");
            canConvert.AssertParameterNotNull("canConvert");
            Add(0, converter, canConvert);
        }

        public void Add<TSource, TDestination>(int priority, Func<TSource, TDestination> converter, Func<TSource, bool> canConvert)
        {
            converter.AssertParameterNotNull("converter");
            canConvert.AssertParameterNotNull("canConvert");
            Add(new ParameterAdapter<TSource, TDestination>
                    {
                        Priority = priority,
                        ConvertHandler = converter,
                        CanConvertHandler = canConvert,
                    });
        }

        public void Add<TSource, TDestination>(ParameterAdapter<TSource, TDestination> paramAdapter)
        {
            paramAdapter.AssertParameterNotNull("paramAdapter");
            Add((IParameterAdapter)paramAdapter);
        }

        public void Add(IParameterAdapter paramAdapter)
        {
            paramAdapter.AssertParameterNotNull("paramAdapter");
            parameterAdapters.Add(paramAdapter);
        }

        /// <summary>
        /// Copies the other collection's adapters as they are now, one by one; adapters added to it
        /// later do not appear here.
        /// </summary>
        public void Add(ParameterAdapterCollection paramAdapters)
        {
            paramAdapters.AssertParameterNotNull("paramAdapters");
            paramAdapters.ForEach(Add);
        }

        #region private fields

        readonly List<IParameterAdapter> parameterAdapters = new List<IParameterAdapter>();
        #endregion

        #region IEnumerable<IParameterAdapter> Members

        public IEnumerator<IParameterAdapter> GetEnumerator()
        {
            return parameterAdapters.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return parameterAdapters.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Adapters are passed to the command adapter in the same order as the Add calls that
        /// stored them.
        /// </summary>
        public void RegisterAll(CommandAdapter commandAdapter)
        {
            parameterAdapters.ForEach(commandAdapter.Add);
        }
    }
}
