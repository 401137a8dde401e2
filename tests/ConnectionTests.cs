using System.Linq;
using Rendario.Common.Metadata;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void StartedPluginReportsTheConfiguredMicroscope()
        {
            using (var started = new StartedPlugin())
            {
                var manager = started.Manager;
                Assert.True(manager.IsConnected);
                Assert.Equal("Rendario SimBeam 600", manager.MicroscopeModel);
                Assert.Equal(new[] { BeamType.Electron, BeamType.Ion }, manager.AvailableBeams.ToArray());
                Assert.Equal(BeamType.Electron, manager.CurrentBeamType);
                Assert.True(manager.NavCamAvailable);
            }
        }

        [Fact]
        public void OfflineMicroscopeStartsDisconnected()
        {
            using (var started = new StartedPlugin(offline: true))
            {
                Assert.False(started.Manager.IsConnected);
                Assert.Equal("Unknown", started.Manager.MicroscopeModel);
                Assert.Equal(Rendario.Applications.Perseus.Plugin.Interfaces.StageAxisMask.None, started.Manager.AvailableAxes);
            }
        }
    }
}
