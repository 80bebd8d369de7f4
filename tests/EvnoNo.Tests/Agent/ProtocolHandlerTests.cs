using EvnoNo.Agent.Client;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class ProtocolHandlerTests
{
    [Fact]
    public void AConnectLinkOnTheCommandLineNamesTheTargetAndPassword()
    {
        // The option is skipped, and %20 and %26 decode to a space and an ampersand in both the
        // path and the query.
        var request = ProtocolHandler.FromArguments(["--background", "evnono://connect/123%20456%20789?password=p%26w%20x"]);

        Assert.Equal(new ProtocolRequest("123 456 789", "p&w x"), request);
        Assert.False(ProtocolHandler.TryParse("evnono://settings/123456789", out _));
        Assert.False(ProtocolHandler.TryParse("https://connect/123456789", out _));
    }
}
