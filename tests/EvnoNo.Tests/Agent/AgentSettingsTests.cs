using EvnoNo.Agent.Client;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class AgentSettingsTests
{
    [Fact]
    public void TheIdentitySurvivesARestart()
    {
        // Another XDG_DATA_HOME is another data directory, as for a second instance.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Directory.CreateTempSubdirectory("evnono-settings-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.FullName);
        try
        {
            // DataDirectory must follow the variable set above, or the identity below would be
            // written outside the temporary directory.
            Assert.StartsWith(home.FullName, AgentSettings.DataDirectory);

            var identity = AgentSettings.LoadIdentity();

            // A second load must read back the stored key, not make a new one.
            Assert.Equal(identity.PublicKey, AgentSettings.LoadIdentity().PublicKey);
        }
        finally
        {
            // Restored so tests that run later use their usual data directory again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            home.Delete(recursive: true);
        }
    }
}
