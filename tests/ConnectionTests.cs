/*
 * Tests how the plug-in's microscope manager reports the connected microscope: its model, version,
 * beams, stage and axes. Each test starts the plug-in through StartedPlugin, reads the manager,
 * and disposes it afterwards. WithConfig lets a test edit the settings loaded from the shipped
 * configuration file before startup. It sets them on the static Microscope.Config and always
 * clears them again. The last test toggles the static Microscope.SimulateOffline flag and waits
 * for the manager to notice the lost connection and the reconnection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Configuration;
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
                // The values expected below are those of the simulated microscope described by the
                // shipped configuration.
                var m = started.Manager;
                Assert.True(m.IsConnected);
                Assert.Equal("Rendario SimBeam 600", m.MicroscopeModel);
                Assert.Equal(new Version(7, 8, 0), m.MicroscopeVersion);
                Assert.Equal(new[] { BeamType.Electron, BeamType.Ion }, m.AvailableBeams.ToArray());
                Assert.Equal(BeamType.Electron, m.DefaultBeamType);
                Assert.Equal(BeamType.Electron, m.CurrentBeamType);
                Assert.True(m.NavCamAvailable);
                // Stage diameter is compared in millimetres to six decimal places, so 110 mm must
                // come back as 110.000000.
                Assert.Equal(110, m.StageDiameter.Millimeters, 6);
                Assert.Equal(StageAxisMask.XYZ | StageAxisMask.R | StageAxisMask.AT, m.AvailableAxes);
                Assert.True(m.CanRotateStage);
                // Marking R unavailable on the SAL side is seen by the manager at once, with no
                // event or wait, so the next reads drop R and CanRotateStage.
                XtMicroscopeManager.SalMicroscope.Positioning.PositioningOptions.UnavailableAxes.ActualValue = StageAxisMask.R;
                Assert.Equal(StageAxisMask.XYZ | StageAxisMask.AT, m.AvailableAxes);
                Assert.False(m.CanRotateStage);
            }
        }

        [Fact]
        public void OfflineMicroscopeStartsDisconnected()
        {
            using (var started = new StartedPlugin(offline: true))
            {
                // An offline microscope still reports both beams, but its model falls back to
                // "Unknown" and it reports no stage axes at all.
                Assert.False(started.Manager.IsConnected);
                Assert.Equal("Unknown", started.Manager.MicroscopeModel);
                Assert.Equal(new[] { BeamType.Electron, BeamType.Ion }, started.Manager.AvailableBeams.ToArray());
                Assert.Equal(StageAxisMask.None, started.Manager.AvailableAxes);
            }
        }

        /// <summary>
        /// Loads the configuration file that sits beside the manager's assembly, lets change edit
        /// it, and installs it before the plug-in starts, so startup reads the edited settings. The
        /// finally block resets the static Config to null even when test throws, so later tests
        /// start from the shipped file again.
        /// </summary>
        internal static void WithConfig(Action<SALConfiguration> change, Action<XtMicroscopeManager> test)
        {
            var config = SALConfiguration.CreateFromXMLFile(Path.Combine(Path.GetDirectoryName(typeof(XtMicroscopeManager).Assembly.Location), "Rendario.Applications.SAL.MicroscopeSettings.config"));
            change(config);
            Microscope.Config = config;
            try
            {
                using (var started = new StartedPlugin()) test(started.Manager);
            }
            finally
            {
                Microscope.Config = null;
            }
        }

        [Fact]
        public void IonOnlyMicroscopeOffersOnlyTheIonBeam()
        {
            // Removing every beam but the ion beam makes ion the only, default and current beam,
            // and asking for the electron field width then throws NotSupportedException.
            WithConfig(c => c.Beams.RemoveAll(b => b.Type != BeamType.Ion), m =>
            {
                Assert.Equal(new[] { BeamType.Ion }, m.AvailableBeams.ToArray());
                Assert.Equal(BeamType.Ion, m.DefaultBeamType);
                Assert.Equal(BeamType.Ion, m.CurrentBeamType);
                Assert.Throws<NotSupportedException>(() => m.GetHfw(BeamType.Electron));
            });
        }

        // About 20 s: waits on the plug-in's own 10 s timers.
        [Fact]
        public void LostMicroscopeIsNoticedAndPickedUpAgain()
        {
            using (var axesChanged = new AutoResetEvent(false))
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                // The handler is attached before going offline, so the first change of available
                // axes is not missed.
                m.AvailableAxesChanged += (s, e) => axesChanged.Set();
                Microscope.SimulateOffline = true;
                // Waiting 13 s leaves room for one 10 s check plus slack; the AutoResetEvent
                // resets on release, so the second wait needs a new Set.
                Assert.True(axesChanged.WaitOne(TimeSpan.FromSeconds(13)));
                Assert.False(m.IsConnected);
                Assert.Equal(StageAxisMask.None, m.AvailableAxes);

                Microscope.SimulateOffline = false;
                Assert.True(axesChanged.WaitOne(TimeSpan.FromSeconds(13)));
                Assert.True(m.IsConnected);
                Assert.Equal(StageAxisMask.XYZ | StageAxisMask.R | StageAxisMask.AT, m.AvailableAxes);
            }
        }
    }
}
