using Obrivan.Controls.Logging;
using Xunit;

namespace ObrivanTests;

public class LogFilterTests
{
    // As FilterItem.FilterText compiles a tab's filter text.
    [Fact]
    public void FilterTextMatchesMessages()
    {
        var visitor = new DynamicMethodCreatingVisitor();
        NCalc.Expression.Compile("error and not warn", true).Accept(visitor);
        var filter = visitor.CreateDelegate();

        Assert.True(filter("error disk"));
        Assert.False(filter("error warn"));
        Assert.False(filter("disk"));
    }

    // A comparison has no substring meaning, so the text is refused as it is compiled.
    [Fact]
    public void ComparisonsAreRefusedWhenCompiled()
    {
        Assert.Throws<NotSupportedException>(() => NCalc.Expression.Compile("error = 1", true).Accept(new DynamicMethodCreatingVisitor()));
    }
}
