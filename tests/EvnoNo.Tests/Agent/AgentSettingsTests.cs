using EvnoNo.Agent.Client;
using EvnoNo.Protocol.Messages;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class AgentSettingsTests
{
    [Fact]
    public void SettingsAndIdentitySurviveARestart()
    {
        // Another XDG_DATA_HOME is another data directory, as for a second instance.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Directory.CreateTempSubdirectory("evnono-settings-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.FullName);
        try
        {
            Assert.StartsWith(home.FullName, AgentSettings.DataDirectory);

            var settings = AgentSettings.Load();
            settings.ServerUrl = "http://localhost:5102";
            settings.RefreshToken = "refresh";
            settings.InteractiveAccess = InteractiveAccess.OnlyWhenVisible;
            settings.DirectPort = 5202;
            settings.UnattendedPermissions = settings.UnattendedPermissions with { AllowTcpTunnels = true, ControlInput = false };
            settings.DefaultQuality = QualityPreset.Bandwidth;
            settings.Save();
            var identity = AgentSettings.LoadIdentity();

            var loaded = AgentSettings.Load();
            Assert.Equal("http://localhost:5102", loaded.ServerUrl);
            Assert.Equal("refresh", loaded.RefreshToken);
            Assert.Equal(InteractiveAccess.OnlyWhenVisible, loaded.InteractiveAccess);
            Assert.Equal(5202, loaded.DirectPort);
            Assert.Equal(settings.UnattendedPermissions, loaded.UnattendedPermissions);
            Assert.Equal(QualityPreset.Bandwidth, loaded.DefaultQuality);
            Assert.Equal(identity.PublicKey, AgentSettings.LoadIdentity().PublicKey);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            home.Delete(recursive: true);
        }
    }
}
