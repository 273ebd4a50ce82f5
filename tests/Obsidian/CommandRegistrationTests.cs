using Microsoft.Practices.Composite.Events;
using Obrivan.CAL.Services;
using Obrivan.UIComposition.Commanding;
using Obsidian.Commands;
using Obsidian.Events;
using Obsidian.Services.Devices;
using Obsidian.UI.Laser;
using ObsidianDevice;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace ObsidianTests;

public class CommandRegistrationTests
{
    /// <summary>
    /// The device and LED panel commands, registered as UIModule registers them (the others build WPF toolbar
    /// buttons or key gestures while they register).
    /// </summary>
    [Fact]
    public void Device_and_LED_commands_register_and_run_their_handlers()
    {
        var (unity, manager) = CommandServices();

        new CommandDefinitionCollection
        {
            new CommandDefinitionsFromClass<DeviceCommands, IDeviceCommands>(unity),
            new CommandDefinitionsFromClass<LedCommands, ILedCommands>(unity),
        }.RegisterAll(manager);
        var device = manager.GetCommandContainer<IDeviceCommands>();
        var led = manager.GetCommandContainer<ILedCommands>();

        // The handlers read the selections the generated class resolves: no device, nothing running.
        Assert.True(device.ConnectToDevice.CanExecute(null));
        Assert.False(device.ResetDevice.CanExecute(null));
        Assert.False(led.ApplyIdle.CanExecute(null));
        device.DeviceConnection.Execute(null);
    }

    /// <summary>The services the commands are initialised with, as the bootstrapper registers them.</summary>
    private static (UnityContainer, UICommandManager) CommandServices()
    {
        var unity = new UnityContainer();
        unity.RegisterType<IEventAggregator, UnityEventAggregator>(new ContainerControlledLifetimeManager());
        unity.RegisterType<UICommandManager>(new ContainerControlledLifetimeManager());
        unity.RegisterType<IObjectInitializationService, ObjectInitializationService>(new ContainerControlledLifetimeManager());
        unity.Resolve<IObjectInitializationService>().RegisterInitializer(new CommandInitProvider());
        var manager = unity.Resolve<UICommandManager>();
        return (unity, manager);
    }

    /// <summary>A LED driver plugged in while no solution is open: the pulse commands stay disabled.</summary>
    [Fact]
    public void LED_pulse_commands_are_disabled_without_a_solution()
    {
        var (unity, manager) = CommandServices();
        // Selected before the commands subscribe to it: their invalidation runs on the WPF dispatcher.
        unity.Resolve<IEventAggregator>().GetEvent<SelectedDevice>().Value = new LedDevice(new StandInLedDriver(0, new Version(2, 0, 1), "12345678", "00012345"));
        new CommandDefinitionCollection { new CommandDefinitionsFromClass<LedCommands, ILedCommands>(unity) }.RegisterAll(manager);
        var led = manager.GetCommandContainer<ILedCommands>();

        Assert.False(led.ApplyIdle.CanExecute(null));
        Assert.False(led.ApplyImpact.CanExecute(null));
    }
}
