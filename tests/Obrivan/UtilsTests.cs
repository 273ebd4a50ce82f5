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
        Assert.Throws<InvalidOperationException>(() => "X.Y, NoSuchAssembly".GetTypeFromSimpleAssemblyName());
    }
}
