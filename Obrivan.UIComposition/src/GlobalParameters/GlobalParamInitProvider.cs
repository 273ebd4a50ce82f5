/*
 * Fills the properties of an object that carry GlobalParameterAttribute with values from
 * GlobalParametersService, either directly through reflection or by emitting IL into a method
 * being generated. Both paths select properties the same way and build the same key for each. Each
 * key is passed to GetParameter<T>, with T set to the property type, and the result is written
 * through the property's setter, including non-public setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.CAL.Services;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.GlobalParameters
{
    /// <summary>
    /// Initializes a class instance with global parameters
    /// </summary>
    public class GlobalParamInitProvider : IObjectInitializer
    {
        /// <summary>
        /// Open generic UnityResolver.Resolve, closed over GlobalParametersService when FastInit
        /// emits the resolve call.
        /// </summary>
        private readonly MethodInfo ResolveGenericMethod;
        /// <summary>
        /// The GetParameter&lt;T&gt; overload whose first parameter is a String key rather than an
        /// expression; it is closed over each property type before every call.
        /// </summary>
        private readonly MethodInfo GetParameterMethod;

        public GlobalParamInitProvider()
        {
            //Cache reflection methods
            ResolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
            GetParameterMethod =
                typeof (GlobalParametersService).GetMethods().FirstOrDefault(
                    a => a.Name == "GetParameter" && a.GetParameters().First().ParameterType == typeof (String));

        }

        private IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            // Walks the type itself plus the interfaces it implements. DeclaredOnly means
            // properties declared only on a base class are not picked up here.
            return from i in type.ToEnumerable().Concat(type.GetInterfaces())
                   from pi in
                       i.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.Instance)
                   where IsParameterProperty(pi)
                   select pi;
        }

        /// <summary>
        /// Init via reflection; used if MSIL code gen is not supported
        /// </summary>
        public void ReflectionInit(Object valueToInit, Type type, IUnityContainer unityContainer)
        {
            unityContainer.AssertParameterNotNull("unityContainer");

            IEnumerable<PropertyInfo> properties = GetProperties(type);
            var globalParamSvc = unityContainer.Resolve<GlobalParametersService>();
            foreach (var pi in properties)
            {
                var paramValue = GetParameterValue(globalParamSvc, GetParameterName(pi), pi.PropertyType);
                // GetSetMethod(true) also returns a non-public setter, so private setters are
                // filled too.
                pi.GetSetMethod(true).Invoke(valueToInit, new[] {paramValue});
            }
        }

        /// <summary>
        /// Init via MSIL code gen
        /// </summary>
        public void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar)
        {
            objectVar.AssertParameterNotNull("objectVar");
            il.AssertParameterNotNull("il");
            unityContainerVar.AssertParameterNotNull("unityContainerVar");

            Type type = objectVar.LocalType;
            IEnumerable<PropertyInfo> properties = GetProperties(type);

            //Indirection because GlobalParametersService depends on GlobalParamInitProvider
            var globalParamSvcVar = il.DeclareLocal(typeof (GlobalParametersService));

            //Code for resolving
            il.Emit(OpCodes.Ldloc, unityContainerVar);
            // The service is resolved once and stored in a local, then reused for every property
            // instead of being resolved per property.
            il.Emit(OpCodes.Call, ResolveGenericMethod.MakeGenericMethod(typeof (GlobalParametersService)));
            il.Emit(OpCodes.Stloc, globalParamSvcVar);

            // For each property the emitted stack holds the target object, then the service and
            // the key string. GetParameter<T> consumes the last two and leaves the value, so the
            // setter call receives the object and the value in the order it expects.
            foreach (PropertyInfo pi in properties)
            {
                //load the object whose property is set
                il.Emit(OpCodes.Ldloc, objectVar);
                //load globalParamSvc and call GetParameter<Type>("NameOfParameter")
                il.Emit(OpCodes.Ldloc, globalParamSvcVar);
                il.Emit(OpCodes.Ldstr, GetParameterName(pi));
                il.Emit(OpCodes.Callvirt, GetParameterMethod.MakeGenericMethod(pi.PropertyType));

                il.Emit(OpCodes.Callvirt, pi.GetSetMethod(true));
            }
        }

        protected virtual String GetParameterName(PropertyInfo parameterProperty)
        {
            parameterProperty.AssertParameterNotNull("parameterProperty");

            // The key is the reflected type's simple assembly-qualified name, a dot and the
            // property name. For a property found on an interface, ReflectedType is that
            // interface. GlobalParametersService builds keys the same way and splits them back at
            // the last dot to find defaults.
            return parameterProperty.ReflectedType.GetSimpleAssemblyQualifiedName() + "." + parameterProperty.Name;
        }

        public virtual bool IsParameterProperty(PropertyInfo property)
        {
            // Inherited attributes count. Overriding this changes which properties both init paths
            // fill.
            return property.IsDefined<GlobalParameterAttribute>(true);
        }

        private Object GetParameterValue(GlobalParametersService globalParamSvc, String paramName, Type paramType)
        {
            var methodInfo = GetParameterMethod.MakeGenericMethod(paramType);
            return methodInfo.Invoke(globalParamSvc, new Object[] {paramName});
        }
    }
}
