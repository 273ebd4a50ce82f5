using Obrivan.Core;
using Obrivan.Utils;
using Xunit;

namespace ObrivanTests;

public class UtilsTests
{
    [Fact]
    public void ScopedValueNestsAndRestores()
    {
        var value = new ScopedValue<int>(1);
        var log = new List<string>();
        // Each event logs the value left and the value entered. The expected log has the scopes
        // ending in reverse order.
        value.OnScopeBegin += (_, e) => log.Add($"begin {e.Value}->{e.Scope.Value}");
        value.OnScopeEnd += (_, e) => log.Add($"end {e.Value}->{e.Scope.Value}");

        using (value.BeginValueScope(2))
        {
            using (value.BeginValueScope(3))
                Assert.Equal(3, value.Value);
            Assert.Equal(2, value.Value);
        }

        Assert.Equal(1, value.Value);
        Assert.Equal(new[] { "begin 1->2", "begin 2->3", "end 3->2", "end 2->1" }, log);
    }

    [Fact]
    public void SimpleAssemblyQualifiedNameRoundTrips()
    {
        var name = typeof(ScopedValue<>).GetSimpleAssemblyQualifiedName();
        Assert.Equal("Obrivan.Utils.ScopedValue`1, Obrivan.Framework", name);
        Assert.Equal(typeof(ScopedValue<>), name.GetTypeFromSimpleAssemblyName());
        // An assembly that cannot be found throws rather than giving null.
        Assert.Throws<InvalidOperationException>(() => "X.Y, NoSuchAssembly".GetTypeFromSimpleAssemblyName());
    }

    [Fact]
    public void NestedDeferredScopeKeepsTheOuterScopesNotifications()
    {
        var obj = new ObservableObject();
        var raised = new List<string?>();
        obj.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        using (obj.BeginDeferredNotificationScope())
        {
            obj.RaisePropertyChanged("A");
            using (obj.BeginDeferredNotificationScope())
                obj.RaisePropertyChanged("B");
            // An inner scope ending does not flush; only the outermost does, in the order raised.
            Assert.Empty(raised);
        }

        Assert.Equal(new[] { "A", "B" }, raised);
    }

    [Fact]
    public void ToStringExtWithAFormatThatDoesNotParseBackGivesTheRoundTripForm()
    {
        // "0%" gives "50%", which does not parse back as 0.5, so the round-trip "r" form is used.
        Assert.Equal(0.5f.ToString("r"), 0.5f.ToStringExt("0%"));
    }

    private class PrivateSetter
    {
        public int Number { get; private set; }
    }

    [Fact]
    public void NonPublicSetterIsBuiltAfterAPublicOnlyRequest()
    {
        var pi = typeof(PrivateSetter).GetProperty(nameof(PrivateSetter.Number))!;
        var target = new PrivateSetter();

        // A public-only request gives null. A later request that allows non-public setters must
        // still build one, not reuse that null.
        Assert.Null(pi.BuildSetter());
        pi.BuildSetter(true)(target, 3);

        Assert.Equal(3, target.Number);
    }
}
