/*
 * Subscribes an object's methods marked with HandlesAttribute to events taken from the
 * IEventAggregator resolved from a Unity container. ReflectionInit subscribes at once through
 * reflection, while FastInit emits IL that does the same work when the generated method runs. The
 * constructor caches the methods and constructors that both paths need. For each mark, the payload
 * type is found by walking the event type's base types, and Action<payload> is built from it. A
 * parameterless handler is wrapped in a HandlerProxy whose generic Handler drops the payload, and
 * a one-parameter handler is bound straight to Action<payload>.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.CAL.Selection;
using Obrivan.Core.Resources;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using Unity;

namespace Obrivan.CAL.Services.ObjectInitializers
{
    public class EventHandlersInitor : IObjectInitializer
    {
        private readonly MethodInfo ResolveGenericMethod;
        private readonly MethodInfo HandlerMethod;

        private readonly MethodInfo GetEventMethod;
        private readonly ConstructorInfo HandlerCtor;
        private readonly ConstructorInfo DelegateRefCtor;

        private readonly object[] emptyParams = new object[0];

        public EventHandlersInitor()
        {
            // Closed over IEventAggregator in FastInit, so the emitted code resolves the
            // aggregator from the container local.
            ResolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
            GetEventMethod = typeof(IEventAggregator).GetMethod("GetEvent");
            // Generic Handler<T> of HandlerProxy; it is closed over the payload type to build the
            // Action<payload> that wraps a parameterless handler.
            HandlerMethod = typeof(HandlerProxy).GetMethod("Handler");
            // HandlerProxy declares one public constructor, taking a DelegateReference, so First
            // picks it; FastInit builds its argument on the stack just before calling it.
            HandlerCtor = typeof(HandlerProxy).GetConstructors().First();
            // FastInit calls this constructor with a delegate and a false flag on the stack, so
            // the first constructor must take exactly those two arguments.
            DelegateRefCtor = typeof(DelegateReference).GetConstructors().First();
        }

        /// <summary>
        /// Only methods declared on type itself are scanned, and the attribute is looked up without
        /// inheritance; a method may carry several HandlesAttribute marks and is subscribed once
        /// per mark.
        /// </summary>
        public void ReflectionInit(object valueToInit, Type type, IUnityContainer unityContainer)
        {
            valueToInit = valueToInit.AssertParameterNotNull("valueToInit");
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");
            type = type.AssertParameterNotNull("type");

            var methodInfos = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            var evtAggregator = unityContainer.Resolve<IEventAggregator>();
            foreach (var mi in methodInfos)
            {
                if (!mi.IsDefined(typeof(HandlesAttribute), false))
                    continue;

                // An override is skipped when the method it overrides, declared in another type,
                // already carries the mark; only new methods and overrides of unmarked methods are
                // subscribed here.
                var baseDefinition = mi.GetBaseDefinition();
                if (baseDefinition.DeclaringType != type
                    && baseDefinition.IsDefined<HandlesAttribute>(false))
                    continue;

                var handlesAttributes = ReflectionUtils.GetCustomAttributes<HandlesAttribute>(mi, false);
                var miParams = mi.GetParameters();

                // Handlers take zero or one parameter; more is rejected before any subscription
                // for this method is made, though methods handled earlier stay subscribed.
                if (miParams.Length > 1)
                    throw new ArgumentException("Methods marked with EventHandler attribute must have one parameter");

                foreach (var attr in handlesAttributes)
                {
                    var evt = GetEvent(evtAggregator, attr.EventType);
                    // For example, an event deriving from CompositePresentationEvent<string> gives
                    // string here, so actionType becomes Action<string>.
                    var payloadType = GetPayloadType(attr.EventType);

                    // This is the Action<T> of the Subscribe
                    var actionType = typeof(Action<>).MakeGenericType(payloadType);
                    Delegate dlgt;

                    if (miParams.Length == 0)
                    {
                        // The action has no parameter thus it must be wrapped in another action with T as parameter
                        var proxyAction = mi.IsStatic
                            ? (Action)Delegate.CreateDelegate(typeof(Action), mi)
                            : (Action)Delegate.CreateDelegate(typeof(Action), valueToInit, mi);

                        // The false flag makes DelegateReference hold the Action weakly; the
                        // HandlerProxy constructor adds the proxy to a list tied to the handler's
                        // target, which keeps the proxy alive while that target lives.
                        var proxy = new HandlerProxy(new DelegateReference(proxyAction, false));

                        var handlerInfo = HandlerMethod.MakeGenericMethod(payloadType);
                        // Binds the proxy's Handler<payload> as the Action<payload>, so the event
                        // calls the proxy and the proxy calls the parameterless method, dropping
                        // the payload.
                        dlgt = Delegate.CreateDelegate(actionType, proxy, handlerInfo);
                        
                    }
                    else
                    {
                        // The single parameter must be exactly the payload type; an object
                        // parameter on an Action<string> event fails here, because the check
                        // compares types for equality.
                        if (!CheckDelegateCompatibility(actionType, mi))
                            throw new NotSupportedException(ErrorMessages.MethodIsNotcompaibleWithEvent.FormatStr(
                                    mi.Name, type.Name, attr.EventType.Name));

                        dlgt = mi.IsStatic ? Delegate.CreateDelegate(actionType, mi)
                            : Delegate.CreateDelegate(actionType, valueToInit, mi);
                    }

                    // The delegate is again wrapped in a weakly held DelegateReference, and
                    // Subscribe picks which overload of the event receives it.
                    Subscribe(evt, actionType, new DelegateReference(dlgt, false), attr.ThreadOption);
                }
            }
        }

        /// <summary>
        /// Emits IL that subscribes the object held in objectVar, reading the container from
        /// unityContainerVar, so both locals must be assigned before the emitted code reaches this
        /// point. Unlike ReflectionInit, inherited methods and inherited marks are included.
        /// </summary>
        public void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar)
        {
            objectVar = objectVar.AssertParameterNotNull("objectVar");
            il = il.AssertParameterNotNull("il");
            unityContainerVar = unityContainerVar.AssertParameterNotNull("unityContainerVar");

            var type = objectVar.LocalType;
            var methodInfos = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            var evtAggregator = il.DeclareLocal(typeof(IEventAggregator));
            // Resolves the aggregator once and keeps it in a new local that every subscription
            // below reuses.
            il.Emit(OpCodes.Ldloc, unityContainerVar);
            il.Emit(OpCodes.Call, ResolveGenericMethod.MakeGenericMethod(typeof(IEventAggregator)));
            il.Emit(OpCodes.Stloc, evtAggregator);

            foreach (var mi in methodInfos)
            {
                if (!mi.IsDefined<HandlesAttribute>(true))
                    continue;

                var handlesAttributes = ReflectionUtils.GetCustomAttributes<HandlesAttribute>(mi, true);

                foreach (var attr in handlesAttributes)
                {
                    var miParams = mi.GetParameters();

                    if (miParams.Length > 1)
                        throw new ArgumentException("Methods marked with EventHandler attribute must have one parameter");

                    var payloadType = GetPayloadType(attr.EventType);
                    var actionType = typeof(Action<>).MakeGenericType(payloadType);

                    // After this and the next lines the stack holds the event, the target object
                    // and a function pointer, which feed the delegate constructor and then
                    // Subscribe.
                    il.Emit(OpCodes.Ldloc, evtAggregator);
                    il.Emit(OpCodes.Callvirt, GetEventMethod.MakeGenericMethod(attr.EventType));

                    il.Emit(OpCodes.Ldloc, objectVar);

                    // For a virtual method the object is duplicated because ldvirtftn pops one
                    // copy to find the override, leaving the other copy as the delegate target.
                    if (mi.IsVirtual)
                    {
                        il.Emit(OpCodes.Dup);
                        il.Emit(OpCodes.Ldvirtftn, mi);
                    }
                    else
                    {
                        il.Emit(OpCodes.Ldftn, mi);
                    }

                    // With zero parameters the object and pointer become an Action, then
                    // DelegateReference(action, false), then a HandlerProxy left on the stack as
                    // target for the Handler<payload> pointer pushed next. The stack again ends as
                    // a target and a pointer.
                    if (miParams.Length == 0)
                    {
                        // The action has no parameter thus it must be wrapped in another action with T as parameter
                        var proxyAction = typeof(Action).GetConstructor(new[] { typeof(object), typeof(IntPtr) })
                            .AssertNotNull(ErrorMessages.MissingDelegateObjectAndIntPtrConstructor);
                        il.Emit(OpCodes.Newobj, proxyAction);
                        il.Emit(OpCodes.Ldc_I4_0);
                        il.Emit(OpCodes.Newobj, DelegateRefCtor);
                        il.Emit(OpCodes.Newobj, HandlerCtor);

                        il.Emit(OpCodes.Ldftn, HandlerMethod.MakeGenericMethod(payloadType));
                    }

                    // Consumes the target and the pointer, leaving the event and the
                    // Action<payload> in place for the Subscribe call.
                    il.Emit(OpCodes.Newobj, actionType
                        .GetConstructor(new[] { typeof(object), typeof(IntPtr) }).AssertNotNull(ErrorMessages.MissingDelegateObjectAndIntPtrConstructor));

                    // ThreadOption is pushed as its int value when the event type has
                    // Subscribe(Action<T>, ThreadOption); otherwise Subscribe(Action<T>) is used.
                    var subscribeMethod = attr.EventType.GetMethod("Subscribe", new [] { actionType, typeof(ThreadOption) });
                    // The thread option is pushed after the action, matching the parameter order
                    // of Subscribe(Action<T>, ThreadOption).
                    if (subscribeMethod != null)
                        il.Emit(OpCodes.Ldc_I4, (int)attr.ThreadOption);
                    else
                        subscribeMethod = attr.EventType.GetMethod("Subscribe", new [] { actionType });

                    il.Emit(OpCodes.Callvirt, subscribeMethod);
                    if (subscribeMethod.ReturnType != typeof(void))
                        il.Emit(OpCodes.Pop); // We don't use the subscription return value.
                }
            }
        }

        /// <summary>
        /// Walks from the event type up through its base types and returns at the first generic
        /// level that matches: SelectionBase&lt;X&gt; gives that SelectionBase&lt;X&gt; type,
        /// SelectionChangingEvent&lt;X&gt; gives SelectionChangingEventArgs&lt;X&gt;, and
        /// CompositePresentationEvent&lt;X&gt; gives X. Reaching object or a null base without a
        /// match throws NotSupportedException.
        /// </summary>
        private static Type GetPayloadType(Type type)
        {
            while (type != typeof(object) && type != null)
            {
                if (type.IsGenericType)
                {
                    var genDef = type.GetGenericTypeDefinition();
                    if (genDef == typeof(SelectionBase<>))
                        return type;
                    if (genDef == typeof(SelectionChangingEvent<>))
                        return typeof(SelectionChangingEventArgs<>).MakeGenericType(type.GetGenericArguments()[0]);
                    if (genDef == typeof(CompositePresentationEvent<>))
                        return type.GetGenericArguments()[0];
                }

                type = type.BaseType;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// GetEvent&lt;T&gt; is generic, so it is closed over an event type known only at run time
        /// and invoked through reflection.
        /// </summary>
        private object GetEvent(IEventAggregator evtAggregator, Type eventType)
        {
            return GetEventMethod.MakeGenericMethod(eventType).Invoke(evtAggregator, emptyParams);
        }

        /// <summary>
        /// Compares the method's parameter types with Action's type arguments in order, requiring
        /// the same count and identical types.
        /// </summary>
        private static bool CheckDelegateCompatibility(Type actionType, MethodInfo mi)
        {
           var actionGenericArguments = actionType.GetGenericArguments();
           return mi.GetParameters().Select(p => p.ParameterType).SequenceEqual(actionGenericArguments);
        }

        /// <summary>
        /// Tries three Subscribe overloads in turn: one taking the IDelegateReference with the
        /// thread option, then one taking Action&lt;payload&gt; with the thread option, then
        /// Action&lt;payload&gt; alone.
        /// </summary>
        private static void Subscribe(object @event, Type delegateType, IDelegateReference delegateReference,
            ThreadOption threadOption)
        {
            //strong typed
            var method = @event.GetType().GetMethod("Subscribe", new [] {typeof(IDelegateReference), typeof(ThreadOption)});
            if (method != null)
            {
                method.Invoke(@event, new object[] { delegateReference, threadOption });
                return;
            }

            //static typed event
            method = @event.GetType().GetMethod("Subscribe", new[] { delegateType, typeof(ThreadOption)});
            if (method != null)
            {
                // These overloads take the delegate itself, so it is read back out of the
                // reference through Target.
                method.Invoke(@event, new object[] { delegateReference.Target, threadOption });
                return;
            }

            // No overload here accepts a thread option, so the mark's ThreadOption is not passed
            // on.
            method = @event.GetType().GetMethod("Subscribe", new[] { delegateType });
            method.Invoke(@event, new object[] { delegateReference.Target });
        }
    }
}
