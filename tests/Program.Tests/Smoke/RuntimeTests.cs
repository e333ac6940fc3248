using Xunit;

namespace Program.Tests.Smoke;

public class RuntimeTests
{
    [Fact]
    public void Runs_under_mono()
    {
        Assert.NotNull(Type.GetType("Mono.Runtime"));
    }
}
