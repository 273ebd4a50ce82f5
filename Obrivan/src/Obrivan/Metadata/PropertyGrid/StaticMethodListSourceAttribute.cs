using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obrivan.Core.Properties;
using Obrivan.Utils;
using Obrivan.Core.Resources;

namespace Obrivan.Metadata.PropertyGrid
{
    /// <summary>
    /// Specifies a list source that is generated 
    /// by a method with the form T Method(object owner) 
    /// </summary>
    /// <remarks>T is ignored, 
    /// which is useful when you want to return a list of all instances of a class,
    /// without having to type it explicitly.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StaticMethodListSourceAttribute : ListSourceAttribute
    {
        private Func<object, IEnumerable> methodInvoker;

        public string MethodName { get; private set; }

        /// <param name="methodName">String containing 
        /// Assembly-Qualified Name of the type followed by
        /// the name of a static method 
        /// Example: "Obrivan.Fakes.AudioClipType,Obrivan.Fakes.GetAll"
        /// </param>
        public StaticMethodListSourceAttribute(string methodName)
        {
            MethodName = methodName;
        }
        /// <summary>
        /// Creates a cached delegate to invoke the method
        /// </summary>
        private void CreateMethodInvoker()
        {
            // The name is split at its last dot, so the type part may carry the assembly. Example:
            // "Obrivan.Fakes.AudioClipType,Obrivan.Fakes.GetAll" gives the type
            // "Obrivan.Fakes.AudioClipType,Obrivan.Fakes" and the method "GetAll".
            var lastIndex = MethodName.LastIndexOf('.');
            var method = MethodName.Substring(lastIndex + 1);
            var typeName = MethodName.Substring(0, lastIndex);
            var type = Type.GetType(typeName).AssertNotNull(ErrorMessages.TypeNotFound, typeName);
            var methodInfo = type.GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // ReSharper disable PossibleNullReferenceException
            if (methodInfo == null)
                throw new ArgumentException("Method not found");
            var param = Expression.Parameter(typeof(object), "oa");
            // The method must take one parameter that accepts the type, and return something
            // assignable to IEnumerable, or building the expression throws. TypeAs turns an owner
            // of another type into null.
            var lambda = Expression.Lambda<Func<object, IEnumerable>>(Expression.Call(methodInfo, Expression.TypeAs(param, type)), param);
            methodInvoker = lambda.Compile();
        }

        public override IEnumerable GetValues(object owner)
        {
            // Reflection and compiling run on the first call only; the delegate is then kept on
            // this attribute.
            if (methodInvoker == null)
                CreateMethodInvoker();
            methodInvoker = methodInvoker
                .AssertNotNull(ErrorMessages.MethodNotFoundOnType, MethodName, owner.IfNotNull(a => a.GetType().Name));
            return WrapValues(methodInvoker(owner));
        }
    }
}
