/*
 * Fills properties marked with SelectionAttribute with the event instance that the
 * IEventAggregator returns for the property's type. Each value is assigned through the property's
 * setter, which may be non-public. ReflectionInit does this at once by reflection, and FastInit
 * emits IL that does it when the generated code runs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;
using Unity;

namespace Obrivan.CAL.Services.ObjectInitializers
{
    public class SelectionInitor : IObjectInitializer
    {
        private readonly MethodInfo ResolveGenericMethod;
        private readonly MethodInfo GetEventMethod;

        private readonly object[] emptyParams = new object[0];

        public SelectionInitor()
        {
            ResolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
            GetEventMethod = typeof(IEventAggregator).GetMethod("GetEvent");
        }

        public void ReflectionInit(object valueToInit, Type type, IUnityContainer unityContainer)
        {
            valueToInit = valueToInit.AssertParameterNotNull("valueToInit");
            type = type.AssertParameterNotNull("type");
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");

            // Only properties declared on type itself are scanned, and the attribute is looked up
            // without inheritance.
            var propertyInfos = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            var selections = propertyInfos.Where(p => p.IsDefined<SelectionAttribute>(false));

            var evtAggregator = unityContainer.Resolve<IEventAggregator>();
            
            foreach (var prop in selections)
            {
                // The property's own type is used as the event type, so GetEvent<T> is closed over
                // it.
                var selection = GetEvent(evtAggregator, prop.PropertyType);
                // GetSetMethod(true) also returns a non-public setter, so private setters get
                // filled too.
                prop.GetSetMethod(true).Invoke(valueToInit, new[] { selection });
            }
        }

        public void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar)
        {
            objectVar = objectVar.AssertParameterNotNull("objectVar");
            il = il.AssertParameterNotNull("il");
            unityContainerVar = unityContainerVar.AssertParameterNotNull("unityContainerVar");
            
            var type = objectVar.LocalType;
            // Includes inherited properties, and IsSelectionProp honors inherited marks, unlike
            // ReflectionInit.
            var propertyInfos = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            var selections = propertyInfos.Where(IsSelectionProp);

            var evtAggregator = il.DeclareLocal(typeof(IEventAggregator));
            il.Emit(OpCodes.Ldloc, unityContainerVar);
            il.Emit(OpCodes.Call, ResolveGenericMethod.MakeGenericMethod(typeof(IEventAggregator)));
            il.Emit(OpCodes.Stloc, evtAggregator);

            foreach (var prop in selections)
            {
                // The object goes on the stack first as the setter's instance, then the
                // aggregator, whose GetEvent result becomes the setter's argument.
                il.Emit(OpCodes.Ldloc, objectVar);
                il.Emit(OpCodes.Ldloc, evtAggregator);
                il.Emit(OpCodes.Callvirt, GetEventMethod.MakeGenericMethod(prop.PropertyType));
                il.Emit(OpCodes.Callvirt, prop.GetSetMethod(true));
            }
        }

        /// <summary>
        /// Looks up the mark with inheritance, so an override of a marked property also counts.
        /// </summary>
        public bool IsSelectionProp(PropertyInfo propertyInfo)
        {
            return propertyInfo.IsDefined<SelectionAttribute>(true);
        }

        private object GetEvent(IEventAggregator evtAggregator, Type eventType)
        {
            return GetEventMethod.MakeGenericMethod(eventType).Invoke(evtAggregator, emptyParams);
        }
    }
}
