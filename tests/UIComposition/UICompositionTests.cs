/*
 * Tests for the UI composition library, each built on a fresh Unity container or manager. Menu
 * paths are parsed, printed, trimmed and compared. Command classes are registered into
 * UICommandManager, which is expected to hand back generated containers. Global parameters fall
 * back to declared defaults and are injected through the initialization service. Definitions are
 * filtered by perspective and toolbar, global extenders are listed, and command wrappers,
 * parameter adapters and inhibitors are checked. A configuration loader round-trips through a
 * temporary file. The types declared above the test class are the fixtures these tests register or
 * query.
 */
using Microsoft.Practices.Composite.Events;
using Obrivan.CAL.Services;
using Obrivan.UIComposition;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Config;
using Obrivan.UIComposition.GlobalParameters;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.UIComposition.ToolBars;
using Obrivan.UIComposition.UIConfiguration;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace UICompositionTests;

public interface IGreeter { string Greet(string name); }

public class Greeter : IGreeter
{
    public List<string> Said { get; } = new();
    /// <summary>
    /// Each call records "hello " plus the name, so the order of Said shows the order commands ran.
    /// </summary>
    public string Greet(string name) { Said.Add("hello " + name); return name; }
}

public interface IDocCommands : ICommandContainer
{
    IManagedCommand Save { get; }
    IManagedCommand<int> Open { get; }
    IManagedCommand Hidden { get; }
}

/// <summary>Built the way Obsidian's command classes are: lazy services, commands made in getters.</summary>
public class DocCommands : IDocCommands, ICommandContainer
{
    /// <summary>
    /// Both commands dereference Greeter with the null-forgiving operator, so IGreeter must be
    /// available in the container before a command runs.
    /// </summary>
    [LazyInitService] public virtual IGreeter? Greeter { get; set; }

    /// <summary>
    /// Each read of this getter builds a new command. The test still expects the container's Save
    /// and manager.GetCommand to return the same object.
    /// </summary>
    public IManagedCommand Save => new ManagedCommand { ExecuteHandler = _ => Greeter!.Greet("save") };

    [SingleInstanceCommand]
    public virtual IManagedCommand<int> Open => new ManagedCommand<int> { ExecuteHandler = n => Greeter!.Greet("doc " + n) };

    /// <summary>
    /// The test expects the generated container to give null for this command.
    /// </summary>
    [IgnoreCommand] public IManagedCommand Hidden => new ManagedCommand();
}

public interface IPrinterSettings
{
    /// <summary>
    /// With no stored value, Initialize is expected to set Copies to 3. Paper defaults to "A4"
    /// until SetParameter replaces it.
    /// </summary>
    [GlobalParameter(3)] int Copies { get; set; }
    [GlobalParameter("A4")] string? Paper { get; set; }
}

/// <summary>Initialized by reflection.</summary>
public class Printer : IPrinterSettings
{
    public int Copies { get; set; }
    public string? Paper { get; set; }
}

/// <summary>Initialized by emitted IL.</summary>
[CompileInit]
public class FastPrinter : IPrinterSettings
{
    public int Copies { get; set; }
    public string? Paper { get; set; }
}

public interface ILightPerspective : IPerspective { }
public interface ILedPerspective : IPerspective { }
public interface IMainToolbar { }
public interface IViewA { }
public class ViewA : IViewA { }
public interface IViewB { }
public class ViewB : IViewB { }

public class Extender : IUIExtender { }

/// <summary>A second command interface whose short name is that of <see cref="IDocCommands"/>.</summary>
public static class OtherModule
{
    /// <summary>
    /// Its short name matches the top-level IDocCommands, and each of the two interfaces must still
    /// get its own container.
    /// </summary>
    public interface IDocCommands : ICommandContainer { IManagedCommand Print { get; } }
}

/// <summary>
/// It adds nothing; it only stands as a subclass of ManagedCommand&lt;string&gt; for the
/// compatibility checks.
/// </summary>
public class SaveDocCommand : ManagedCommand<string> { }

public interface IInspectorCommandSet { }

public interface IViewerSettings : IConfiguration
{
    int Zoom { get; set; }
}

public class ViewerSettingsLoader : ConfigLoader<IViewerSettings>
{
    /// <summary>
    /// A fresh GUID per instance gives every loader its own temporary file, so tests don't share
    /// saved settings.
    /// </summary>
    public string FileName = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N") + ".xml");
    public override string ConfigFileName => FileName;
}

public class UICompositionTests
{
    /// <summary>
    /// Second case: Edit gets index 2, the group {5} gets index 5 and is written {5~5}, and
    /// "#&amp;Copy" is dropped from the text. Third case: "{}x}" parses to the plain name "x}".
    /// </summary>
    [Theory]
    [InlineData("File/Open", "File/Open/", new[] { "File", "Open" }, new[] { -1, -1 })]
    [InlineData("Edit~2/{5}/Copy#&Copy~1", "Edit~2/{5~5}/Copy~1/", new[] { "Edit", "5", "Copy" }, new[] { 2, 5, 1 })]
    [InlineData("{Tools~3}/{}x}", "{Tools~3}/x}/", new[] { "Tools", "x}" }, new[] { 3, -1 })]
    public void MenuPathParsesNamesGroupsAndIndexes(string text, string written, string[] names, int[] indexes)
    {
        MenuPath path = text;
        Assert.Equal(names, path.Select(t => t.Name));
        Assert.Equal(indexes, path.Select(t => t.Index ?? -1));
        Assert.Equal(written, path.ToString());
        // Reading at Length gives null rather than throwing.
        Assert.Null(path[path.Length]);
    }

    [Fact]
    public void MenuPathJoinsTrimsAndComparesByName()
    {
        // The nested path is spliced in, giving three parts: File~1, Recent (with display text
        // "Recent files") and Clear.
        var path = new MenuPath { "File~1", new MenuPath { "Recent#Recent files/Clear" } };
        Assert.Equal("File~1/Recent/Clear/", path.ToString());
        // The display form uses the text after '#' and drops the ~index.
        Assert.Equal("File/Recent files/Clear/", path.ToDisplayMenuPath());
        Assert.Equal("{Group}", ((MenuPath)"{Group}").Single().ToString());
        // Equality ignores the ~1 index on File but not the braces of a group, as the next
        // assertion shows.
        Assert.Equal((MenuPath)"File/Recent", path.TrimPath(1));
        Assert.NotEqual((MenuPath)"File/{Recent}", path.TrimPath(1));
        // An index that isn't a number throws FormatException.
        Assert.Throws<FormatException>(() => (MenuPath)"File~x");
    }

    [Fact]
    public void CommandsFromAClassResolveThroughUnityAndTheGeneratedContainer()
    {
        var unity = new UnityContainer();
        var greeter = new Greeter();
        unity.RegisterInstance<IGreeter>(greeter);
        var manager = new UICommandManager(unity);

        new CommandDefinitionsFromClass<DocCommands, IDocCommands>(unity).RegisterAll(manager);
        var commands = manager.GetCommandContainer<IDocCommands>();

        commands.Save.Execute(null);
        commands.Open.Execute(7);
        Assert.Equal(new[] { "hello save", "hello doc 7" }, greeter.Said);
        Assert.Same(commands.Save, manager.GetCommand((IDocCommands d) => d.Save));
        Assert.Same(commands, manager.GetCommandContainer<IDocCommands>());
        Assert.Null(commands.Hidden);
        // The text is the interface's full name and assembly name in parentheses, then a dot and
        // the command name.
        Assert.Equal($"({typeof(IDocCommands).FullName}, {typeof(IDocCommands).Assembly.GetName().Name}).Save", commands.Save.ToString());
        // The class itself isn't accepted where a command interface is expected.
        Assert.Throws<ArgumentException>(() => manager.GetCommandContainer<DocCommands>());
        // Error texts come from the library's ErrorMessages resources.
        var wrongOwner = Assert.Throws<NotSupportedException>(() => new Subcommand<object, string>().OwnerRegistered(unity, commands.Save));
        Assert.Equal("Argument must be of type string or IEnumerable{string}", wrongOwner.Message);
    }

    [Theory]
    [InlineData(typeof(Printer))]
    [InlineData(typeof(FastPrinter))]
    public void GlobalParametersFallBackToDeclaredDefaultsAndAreInjected(Type type)
    {
        var unity = new UnityContainer();
        unity.AddNewExtension<QueryableContainerExtension>();
        unity.RegisterType<IEventAggregator, UnityEventAggregator>(new ContainerControlledLifetimeManager());
        unity.RegisterType<IObjectInitializationService, ObjectInitializationService>(new ContainerControlledLifetimeManager());
        unity.RegisterType<GlobalParametersService>(new ContainerControlledLifetimeManager());
        // Printer is registered even when the theory runs FastPrinter; the instance under test
        // comes from Activator below, not from the container.
        unity.RegisterType<IPrinterSettings, Printer>();
        var service = unity.Resolve<GlobalParametersService>();
        var init = unity.Resolve<IObjectInitializationService>();
        init.RegisterInitializer(new GlobalParamInitProvider());

        var printer = (IPrinterSettings)Activator.CreateInstance(type)!;
        // Nothing has been set yet, so the declared default comes back.
        Assert.Equal("A4", service.GetParameter(() => printer.Paper));
        service.SetParameter(service.GetParameterName(() => printer.Paper), "Letter");
        init.Initialize(printer);

        Assert.Equal(3, printer.Copies);
        Assert.Equal("Letter", printer.Paper);
        // For an unknown name, int's default 0 comes back.
        Assert.Equal(0, service.GetParameter<int>("NoDot"));
        Assert.Contains(service.ConfigurableProperties, p => p.Name == "Copies");
    }

    [Fact]
    public void DefinitionsAreListedByPerspectiveAndToolbarElementsByToolbar()
    {
        var manager = new UIDefinitionManager(new UnityContainer());
        var lightPanel = new PanelDefinition<IViewA, ViewA, IViewA, ViewA> { SupportedPerspectives = new Types<ILightPerspective>() };
        var everywhere = new PanelDefinition<IViewB, ViewB, IViewB, ViewB>();
        var toolbar = new ToolBarDefinition<IMainToolbar>();
        var ledButton = new ToolBarButtonDefinition { ToolBar = typeof(IMainToolbar), SupportedPerspectives = new Types<ILedPerspective>() };
        var anyButton = new ToolBarButtonDefinition { ToolBar = typeof(IMainToolbar), OrderIndex = 1 };

        new UIDefinitionCollection { lightPanel, everywhere, toolbar, ledButton, anyButton }.RegisterAll(manager);

        // lightPanel is limited to ILightPerspective and everywhere has no limit. Both match
        // ILightPerspective, but only everywhere matches the base IPerspective.
        Assert.Equal(new UIElementDefinition[] { lightPanel, everywhere }, manager.GetDefinitionsByPerspective(null, typeof(ILightPerspective)));
        Assert.Equal(new UIElementDefinition[] { everywhere }, manager.GetDefinitionsByPerspective(null, typeof(IPerspective)));
        Assert.Same(toolbar, manager.GetDefinitionsByContext(null).OfType<IToolBarDefinition>().Single());
        // Both buttons belong to IMainToolbar, and both match ILedPerspective: one by its limit,
        // the other by having none.
        Assert.Equal(new UIElementDefinition[] { ledButton, anyButton }, manager.GetDefinitionsByPerspective(typeof(IMainToolbar), typeof(ILedPerspective)));
    }

    [Fact]
    public void AMenuItemWithoutPerspectivesTakesItsCollections()
    {
        var item = new MenuDefinition();
        // The item declares no perspectives, so merging is expected to copy the collection's
        // ILightPerspective into it.
        new MenuDefinitionCollection(Perspectives: new Types<ILightPerspective>()).MergeWithDefinition(item);
        Assert.Equal(new[] { typeof(ILightPerspective) }, item.Perspectives);
    }

    [Fact]
    public void GlobalExtendersRegisteredAfterTheFirstQueryAreListed()
    {
        var manager = new UIDefinitionManager(new UnityContainer());
        manager.RegisterGlobalExtender(new ExtenderDefinition<Extender>());
        Assert.Single(manager.GetGlobalUIExtenders<IUIExtender>());
        manager.RegisterGlobalExtender(new ExtenderDefinition<Extender>());
        // The listing isn't fixed at the first query; the second registration shows up.
        Assert.Equal(2, manager.GetGlobalUIExtenders<IUIExtender>().Count());
    }

    [Fact]
    public void TheReadOnlyActionMakesThePropertyReadOnly()
    {
        var container = new UnityContainer();
        var manager = new ConfigurableVisibilityManager();
        container.RegisterInstance(manager);
        // Run resolves the ConfigurableVisibilityManager registered above, so the flag lands on
        // that same instance.
        SetPropertyReadOnly.FromPropertyName("Copies", typeof(Printer)).Run(container);
        Assert.True(manager.GetIsReadOnly(typeof(Printer), "Copies"));
    }

    [Fact]
    public void MenuPathsDifferingOnlyInIndexAreOneKeyInHashedSets()
    {
        var paths = new HashSet<MenuPath> { "{Edit~2}/Copy~1" };
        // The indexes differ (~2 against ~3, ~1 against none), yet the set finds the path. So
        // hashing and equality go by names and groups.
        Assert.Contains((MenuPath)"{Edit~3}/Copy", paths);
    }

    [Fact]
    public void CommandInterfacesWithOneShortNameBothGetContainers()
    {
        var manager = new UICommandManager(new UnityContainer());
        Assert.NotNull(manager.GetCommandContainer<IDocCommands>());
        Assert.NotNull(manager.GetCommandContainer<OtherModule.IDocCommands>());
    }

    [Fact]
    public void TypedWrappersGiveTheSelectedValueToTheirExtraCheck()
    {
        // The wrapper maps the string to its length and passes only when the length is over 2:
        // "abc" gives 3 and passes, "ab" gives 2 and fails.
        var plain = new ManagedCommand().CreateCommandWrapper<int>(o => ((string)o).Length, n => n > 2);
        var stateful = new StatefulManagedCommand<object>().CreateCommandWrapper<int>(o => ((string)o).Length, n => n > 2);
        Assert.True(plain.CanExecute("abc"));
        Assert.False(plain.CanExecute("ab"));
        Assert.True(stateful.CanExecute("abc"));
    }

    [Fact]
    public void AdaptersAndInhibitorsMatchTheParametersTheyAreWrittenFor()
    {
        var command = new ManagedCommand();
        // A numeric cast takes every int.
        var adapters = new ParameterAdapterCollection<int> { (int n) => (double)n };
        Assert.True(adapters.Single().CanConvert(command, 3));
        // A subclass of ManagedCommand<string> takes no int.
        Assert.False(new ParameterAdapter<object, int>().IsCompatible(new SaveDocCommand()));
        Assert.True(new ParameterAdapter<object, string>().IsCompatible(new SaveDocCommand()));
        // Only parameters of the inhibitor's type are held back outside its set.
        var inhibitor = new ExcludeAllExceptCommandSet<string, IInspectorCommandSet>();
        // Null and an int are let through, and only a string is held back, since the command isn't
        // in IInspectorCommandSet.
        Assert.False(inhibitor.IsInhibited(command, null, null));
        Assert.False(inhibitor.IsInhibited(command, 4, 4));
        Assert.True(inhibitor.IsInhibited(command, "doc", "doc"));
    }

    [Fact]
    public void ASavedConfigurationLoadsIntoAFreshLoader()
    {
        var saved = new ViewerSettingsLoader();
        saved.Instance.Zoom = 7;
        // Save writes to the loader's own temporary file, which the finally block deletes even if
        // an assertion fails.
        saved.Save();
        try
        {
            var fresh = new ViewerSettingsLoader();
            // LoadFrom reads the file named by the other loader, not its own FileName.
            fresh.LoadFrom(saved.FileName);
            Assert.Equal(7, fresh.Instance.Zoom);
        }
        finally
        {
            File.Delete(saved.FileName);
        }
    }
}
