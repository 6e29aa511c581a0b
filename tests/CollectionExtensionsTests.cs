/*
 * Checks ToArrayString with and without a separator, and that LoopEnumerator returns to its first
 * item after its last.
 */
using launcher.Framework.Collections;
using Xunit;

public class CollectionExtensionsTests
{
    [Fact]
    public void ToArrayStringWithAndWithoutSeparator()
    {
        var items = new[] { 1, 2, 3 };
        Assert.Equal("123", items.ToArrayString());
        Assert.Equal("1, 2, 3", items.ToArrayString(", "));
    }

    [Fact]
    public void LoopEnumeratorWrapsRound()
    {
        var loop = new LoopEnumerator<string>(new[] { "a", "b" });
        Assert.Equal("a", loop.Next());
        Assert.Equal("b", loop.Next());
        Assert.Equal("a", loop.Next());
    }
}
