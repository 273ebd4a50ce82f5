using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Obrivan.Core.Properties;
using Obrivan.Utils;
using Obrivan.Core.Resources;

namespace Obrivan.Metadata.PropertyGrid
{
    /// <summary>
    /// Specifies a list source that is generated 
    /// by a method of the form IEnumerable Method(object adapter) declared
    /// on the type of the current value.
    /// </summary>
    /// <remarks>
    /// Example: this allows us to generate 
    /// a list of AudioClip subtypes that can be used as values for an AudioClipFilter.
    /// Each AudioClipFilter type have a method to generate a list of matching AudioClip subtypes,
    /// and we wish the property grid  on the AudioClipFilter to show only those
    /// subtypes that are permitted, and not all possible AudioClip subtypes.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InstanceMethodListSourceAttribute : InstanceSpecificListSourceAttribute
    {
        private Func<object, object, IEnumerable> methodInvoker;

        /// <summary>
        /// Specifies name of a public instance method of the value that takes the adapter as its argument and returns the list of values
        /// </summary>
        public string MethodName { get; private set; }

        public InstanceMethodListSourceAttribute(string methodName)
        {
            MethodName = methodName;
        }

        /// <summary>
        /// Overloads of MethodName make GetMethod throw AmbiguousMatchException.
        /// </summary>
        private void CreateMethodInvoker(Type type)
        {
            var methodInfo = type.GetMethod(MethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // ReSharper disable PossibleNullReferenceException
            if (methodInfo == null)
                throw new ArgumentException("Method not found");
            var paramAdapter = Expression.Parameter(typeof(object), "oa");
            var paramOwner = Expression.Parameter(typeof(object), "o");

            // The method's single parameter must be of type object, because the argument
            // expression is typed object.
            var call = Expression.Call(Expression.Convert(paramOwner, type), methodInfo, paramAdapter);
            var lambda = Expression.Lambda<Func<object, object, IEnumerable>>(call, paramAdapter, paramOwner);
            methodInvoker = lambda.Compile();
        }
        protected override IEnumerable<object> GetValuesForInstance(object value, object adapter)
        {
            // The type is learned from the first value only. Later values go through the same
            // cast, so they must be of that type or derived from it, or the cast throws.
            if (methodInvoker == null)
                CreateMethodInvoker(value.AssertParameterNotNull("value").GetType());
            // Once the delegate exists, a null value gives an empty list and the method is not
            // called.
            if (value != null && methodInvoker != null)
                return methodInvoker(adapter, value).Cast<object>();
            return Enumerable.Empty<object>();
        }
    }
}
