namespace RalroRo.Tests;

public class SmokeTests
{
    [Fact]
    public void Replace_IgnoresCase() => Assert.Equal("a-b-c", "aXbxc".Replace("x", "-", StringComparison.OrdinalIgnoreCase));
}
