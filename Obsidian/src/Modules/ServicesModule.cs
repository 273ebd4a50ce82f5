/*
 * Registers four service classes in the Unity container with container-controlled lifetime, so
 * each resolves to one shared instance per container. Base initialization runs only after those
 * registrations.
 */
using Obrivan.UIComposition;
using Obsidian.Services;
using Unity;
using Unity.Lifetime;

namespace Obsidian.Modules
{
  public class ServicesModule : ModuleBase
  {
    public ServicesModule(IUnityContainer container) : base(container) { }

    /// <summary>
    /// ContainerControlledLifetimeManager creates the instance on the first resolve and returns
    /// that same instance on later resolves.
    /// </summary>
    protected void RegisterSingleton<TService>()
    {
      Container.RegisterType<TService>(new ContainerControlledLifetimeManager());
    }

    public override void Initialize()
    {
      RegisterSingleton<LightSaberSolutionManager>();
      RegisterSingleton<DeviceManager>();
      RegisterSingleton<AsyncProgressDialogSvc>();
      RegisterSingleton<LightSaberConfigurator>();

      base.Initialize();
    }
  }
}
