/*
 * Fills the properties marked with ServiceAttribute on an object with instances resolved from a
 * Unity container, in two ways. ReflectionInit works on a live object: it resolves each marked
 * property's type and invokes its setter at run time. FastInit instead emits IL into a caller's
 * ILGenerator, so the generated code does the same injection when it runs. That code expects the
 * object and the container to be stored in the two given locals beforehand. The two paths pick
 * properties differently: ReflectionInit passes DeclaredOnly and false to IsDefined, while
 * FastInit omits DeclaredOnly and passes true.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.Utils;
using Unity;
namespace Obrivan.CAL.Services.ObjectInitializers 
{
    public class ServicesInitor : IObjectInitializer
    {
        private readonly MethodInfo ResolveGenericMethod;
        public ServicesInitor()
        {
            // The static Resolve<T>(container) helper, used as the open generic Resolve<T> that
            // FastInit closes over each property type.
            ResolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
        }

        public void ReflectionInit(object valueToInit, Type type, IUnityContainer unityContainer)
        {
            valueToInit = valueToInit.AssertParameterNotNull("valueToInit");
            type = type.AssertParameterNotNull("type");
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");
            // DeclaredOnly limits the search to properties declared on this exact type, so
            // properties from base types are not injected here.
            var serviceProps = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly |
                BindingFlags.NonPublic)
                .Where(p => p.IsDefined<ServiceAttribute>(false));
            foreach (var prop in serviceProps)
            {
                // If the container cannot resolve a type, the exception propagates, and properties
                // set earlier in the loop stay set.
                object service = unityContainer.Resolve(prop.PropertyType);
                    // Passing true lets non-public setters be used, which matches the NonPublic
                    // binding flag.
                    prop.GetSetMethod(true).Invoke(valueToInit, new[] { service });
            }
        }

        public void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar)
        {
            objectVar = objectVar.AssertParameterNotNull("objectVar");
            il = il.AssertParameterNotNull("il");
            unityContainerVar = unityContainerVar.AssertParameterNotNull("unityContainerVar");
            Type type = objectVar.LocalType;
            var serviceProps = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(IsServiceProp);
            foreach (var prop in serviceProps)
            {
                // Stack trace per property: the object, then the container; the closed Resolve<T>
                // consumes the container and pushes the service; the setter consumes the object
                // and the service, so the stack ends as it began.
                il.Emit(OpCodes.Ldloc, objectVar);
                il.Emit(OpCodes.Ldloc, unityContainerVar);
                il.Emit(OpCodes.Call, ResolveGenericMethod.MakeGenericMethod(prop.PropertyType));
                il.Emit(OpCodes.Callvirt, prop.GetSetMethod(true));                
            }
        }

        private bool IsServiceProp(PropertyInfo p)
        {
            return p.IsDefined<ServiceAttribute>(true);
        }
    }
}
