/*
 * Runs a fixed list of object initializers over an object, either by reflection or through a
 * delegate compiled from IL. Initialize skips repeats, and ForceInit picks and caches the
 * initializer for a given type. Types marked with CompileInitAttribute are compiled at once. Other
 * types start on the reflection path, which also visits each base type, and are compiled the next
 * time that type reaches ForceInit. Both paths pass the container to every registered initializer
 * in list order.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Obrivan.Utils;
using Unity;
using Microsoft.Practices.Composite.Events;
using Obrivan.CAL.Services.ObjectInitializers;

namespace Obrivan.CAL.Services
{
    public class ObjectInitializationService : IObjectInitializationService
    {
        /// <summary>
        /// Holds either the DefaultSlowItor method group or a compiled delegate for each type;
        /// ForceInit compares against that method group to tell the two apart.
        /// </summary>
        readonly Dictionary<Type, Action<object, Type, IUnityContainer>> initializers;
        readonly List<IObjectInitializer> registeredInitializers;

        /// <summary>
        /// A compiled delegate contains only the initializers present when it was built, while the
        /// reflection path reads this list on every call.
        /// </summary>
        public void RegisterInitializer(IObjectInitializer initorProvider)
        {
            registeredInitializers.Add(initorProvider);
        }

        public ObjectInitializationService(IUnityContainer container)
        {

            this.UnityContainer = container;
            // Resolved during construction, so the container must already be able to supply an
            // event aggregator.
            EventAggregator = UnityContainer.Resolve<IEventAggregator>();
            initializers = new Dictionary<Type, Action<object, Type, IUnityContainer>>();
            this.registeredInitializers = new List<IObjectInitializer>() {
                new ServicesInitor(),
                new SelectionInitor(),
                new EventHandlersInitor()
            };

        }

        private readonly InitializedObjectsDictionary initedObjects =
            new InitializedObjectsDictionary();

        public void Initialize(object itemToInit)
        {

            itemToInit = itemToInit.AssertParameterNotNull("itemToInit");
            // Each object is initialized at most once; later calls return right away.
            if (!initedObjects.Add(itemToInit))
                return;
            ForceInit(itemToInit, itemToInit.GetType());
        }
        public void ForceInit(object itemToInit, Type type)
        {
            Action<object, Type, IUnityContainer> initializer;
            // Initializers are cached by exact type, so each type is built or chosen only once.
            if (!initializers.TryGetValue(type, out initializer))
            {
                if (type.IsDefined<CompileInitAttribute>(false))
                {
                    initializer = BuildFastInitor(type);
                }
                else
                {
                    initializer = DefaultSlowItor;
                }
                initializers.Add(type, initializer);
            }
            else if (initializer == DefaultSlowItor)
            {
                // This is the second visit to a reflection-path type. Delegates to the same method
                // on the same instance compare equal, so the cached slow initializer is replaced
                // by a compiled one, and later calls no longer walk the base types.
                initializer = BuildFastInitor(type);
                initializers[type] = initializer;
            }
            initializer(itemToInit, type, UnityContainer);
        }
        public Action<object, Type, IUnityContainer> BuildFastInitor(Type type)
        {

                // The final true lets the emitted body skip JIT visibility checks, so initializers
                // can emit access to non-public members.
                var itorMethod = new DynamicMethod(
                         "itor",
                          typeof(void),
                          new Type[] { typeof(object), typeof(Type), typeof(IUnityContainer) },
                          true);

                ILGenerator il = itorMethod.GetILGenerator();

                var localUnityContainerVar = il.DeclareLocal(typeof(IUnityContainer));
                // The container argument goes into a local so every registered initializer can
                // load it.
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Stloc, localUnityContainerVar);
                var typedObject = il.DeclareLocal(type);
                il.Emit(OpCodes.Ldarg_0);
                // Castclass throws InvalidCastException when the object is not assignable to type;
                // the emitted body never reads the Type argument.
                il.Emit(OpCodes.Castclass, type);
                il.Emit(OpCodes.Stloc, typedObject);

                // Each initializer writes its own IL into this single method, so list order sets
                // the order of injection.
                foreach (var initer in registeredInitializers)
                {
                    initer.FastInit(typedObject, il, localUnityContainerVar);
                }
                il.Emit(OpCodes.Ret);
            return (Action<object, Type, IUnityContainer>)
                itorMethod.CreateDelegate(typeof(Action<object, Type, IUnityContainer>));
        }
        private void DefaultSlowItor(object objectToInit, Type type, IUnityContainer unityContainer)
        {
            foreach (var initer in registeredInitializers)
            {
                initer.ReflectionInit(objectToInit, type, unityContainer);
            }
            // The reflection path walks up the base types one by one, and each of them is cached
            // separately.
            if (type != typeof(object))
            {
                // For example, a Button deriving from Control runs the initializers for Button,
                // then Control, then object, and stops there.
                this.ForceInit(objectToInit, type.BaseType);
            }
        }

        public object Initialize<T>()
        {
            // Returns object rather than T, so callers must cast the resolved instance.
            var inited = UnityContainer.Resolve<T>();
            Initialize(inited);
            return inited;
        }

        public IUnityContainer UnityContainer { get; set; }
        public IEventAggregator EventAggregator { get; set; }
    }
  
}
