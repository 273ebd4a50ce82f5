using System;
using System.Reflection.Emit;
using Unity;

namespace Obrivan.CAL.Services
{
    /// <summary>
    /// Fills an object's [Service], [Selection] and [Handles] members from the container.
    /// </summary>
    public interface IObjectInitializationService
    {
        void Initialize(object itemToInit);

        void RegisterInitializer(IObjectInitializer initorProvider);
    }

    /// <summary>
    /// One kind of member injection, done by reflection or emitted as IL into a shared
    /// initializer method.
    /// </summary>
    public interface IObjectInitializer
    {
        void ReflectionInit(object valueToInit, Type type, IUnityContainer unityContainer);

        void FastInit(LocalBuilder objectVar, ILGenerator il, LocalBuilder unityContainerVar);
    }
}
