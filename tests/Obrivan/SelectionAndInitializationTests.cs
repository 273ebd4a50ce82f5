using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using Obrivan.CAL.Selection;
using Obrivan.CAL.Services;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace ObrivanTests;

public class StringChanging : SelectionChangingEvent<string> { }

public class StringSelection : SingleSelection<string, StringChanging>
{
    public StringSelection(IObjectInitializationService initSvc) : base(initSvc) { }
}

public class StringMultiSelection : MultipleSelection<string, StringChanging>
{
    public StringMultiSelection(IObjectInitializationService initSvc) : base(initSvc) { }
}

public class NumberEvent : CompositePresentationEvent<int> { }

public interface IClock { }

public class Clock : IClock { }

/// <summary>Initialized by reflection (no CompileInit).</summary>
public class Target
{
    [Service] public IClock? Clock { get; set; }
    [Selection] public StringSelection? Selected { get; set; }
    public List<int> Numbers { get; } = new();
    public int Pings { get; private set; }
    public string? LastSelected { get; private set; }

    [Handles(typeof(NumberEvent), ThreadOption.PublisherThread)]
    public void OnNumber(int n) => Numbers.Add(n);

    [Handles(typeof(NumberEvent), ThreadOption.PublisherThread)]
    public void Ping() => Pings++;

    [Handles(typeof(StringSelection), ThreadOption.PublisherThread)]
    public void OnSelected(SelectionBase<string> s) => LastSelected = s.Value;
}

/// <summary>Initialized by emitted IL.</summary>
[CompileInit]
public class FastTarget : Target { }

/// <summary>Initialized by emitted IL; its event has no Subscribe taking a ThreadOption.</summary>
[CompileInit]
public class ChangingWatcher
{
    public List<string?> Seen { get; } = new();

    [Handles(typeof(StringChanging))]
    public void OnChanging(SelectionChangingEventArgs<string> a) => Seen.Add(a.NewSelection.FirstOrDefault());
}

public class SelectionAndInitializationTests
{
    static IUnityContainer NewContainer()
    {
        var c = new UnityContainer();
        // Both are container singletons, so the initialization service subscribes to the same
        // aggregator the test resolves. IClock stays transient.
        c.RegisterType<IEventAggregator, UnityEventAggregator>(new ContainerControlledLifetimeManager());
        c.RegisterType<IObjectInitializationService, ObjectInitializationService>(new ContainerControlledLifetimeManager());
        c.RegisterType<IClock, Clock>();
        return c;
    }

    [Fact]
    public void SingleSelectionPublishesAndChangingEventCancels()
    {
        var agg = NewContainer().Resolve<IEventAggregator>();
        var selection = agg.GetEvent<StringSelection>();
        var published = new List<string>();
        // The final true keeps a strong reference to the subscriber. Without it the lambda, held
        // by nothing else, could be collected.
        selection.Subscribe(s => published.Add(s.Value), ThreadOption.PublisherThread, true);
        agg.GetEvent<StringChanging>().Subscribe(a => a.Cancel = a.NewSelection.Contains("locked"), true);

        selection.Value = "a";
        Assert.Equal(new[] { "a" }, published);

        // A cancelled change leaves the old value and publishes nothing.
        selection.Value = "locked";
        Assert.Equal("a", selection.Value);
        Assert.DoesNotContain("locked", published);
        Assert.Equal("a", published.Last());
    }

    [Fact]
    public void ChangingListenerCancellingEveryChangeKeepsTheOldSelection()
    {
        var agg = NewContainer().Resolve<IEventAggregator>();
        var selection = agg.GetEvent<StringSelection>();
        agg.GetEvent<StringChanging>().Subscribe(a => a.Cancel = true, true);

        selection.Value = "a";

        // Cancelling even the first change leaves no selection at all.
        Assert.Null(selection.Value);
        Assert.Empty(selection.Values);
    }

    [Fact]
    public void MultipleSelectionTogglesAndBatchesNotifications()
    {
        var selection = NewContainer().Resolve<IEventAggregator>().GetEvent<StringMultiSelection>();
        var count = 0;
        selection.Subscribe(_ => count++, ThreadOption.PublisherThread, true);

        // While notification is disabled, the two adds give a single publish when the scope ends.
        using (selection.DisableNotification())
        {
            selection.Add("x");
            selection.Add("y");
        }
        Assert.Equal(1, count);
        // False means "x" was present and got removed. That is one more publish, giving the count
        // 2.
        Assert.False(selection.AddOrRemove("x"));
        Assert.Equal(new[] { "y" }, selection.Values);
        Assert.Equal(2, count);
    }

    [Theory]
    [InlineData(typeof(Target))]
    [InlineData(typeof(FastTarget))]
    public void InitializationFillsServicesSelectionsAndHandlers(Type type)
    {
        var container = NewContainer();
        var agg = container.Resolve<IEventAggregator>();
        // Both the reflection path and the emitted path run through the same assertions.
        var target = (Target)Activator.CreateInstance(type)!;

        container.Resolve<IObjectInitializationService>().Initialize(target);

        Assert.IsType<Clock>(target.Clock);
        Assert.Same(agg.GetEvent<StringSelection>(), target.Selected);
        // Subscriptions are weak: they must last as long as the target, not only until a GC.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // Handlers on PublisherThread run inside Publish, so the asserts just after see their
        // effects.
        agg.GetEvent<NumberEvent>().Publish(7);
        target.Selected!.Value = "x";
        Assert.Equal(new[] { 7 }, target.Numbers);
        // Ping takes no argument, yet it still handles the int event.
        Assert.Equal(1, target.Pings);
        Assert.Equal("x", target.LastSelected);
    }

    [Fact]
    public void EmittedInitializationSubscribesToSelectionChangingEvents()
    {
        var container = NewContainer();
        var watcher = new ChangingWatcher();

        container.Resolve<IObjectInitializationService>().Initialize(watcher);
        // Setting Value raises StringChanging with the new selection before the selection itself
        // is published.
        container.Resolve<IEventAggregator>().GetEvent<StringSelection>().Value = "x";

        Assert.Equal(new[] { "x" }, watcher.Seen);
    }
}
