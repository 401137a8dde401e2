/*
 * Drives the manager's grab, auto-contrast, gain and parameter-writing calls against the simulated
 * SAL microscope. Each test gets its own StartedPlugin, because xUnit builds a new class instance
 * per test and disposes it afterwards. The helpers read the microscope's own state back: the beam,
 * its scan strategy, the last grab settings of a data source and the attached detectors. That
 * state is what the assertions check. Every manager call passes the same key object as lock owner;
 * a lock taken with a different owner makes the call throw LockedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Common.Metadata;
using Rendario.Types;
using Xunit;
using BLength = Rendario.Applications.Perseus.Base.Types.Length;
using BPosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class GrabAndApplyTests : IDisposable
    {
        private const BeamType El = BeamType.Electron;
        /// <summary>
        /// Owner object passed to every locked manager call; a lock held under any other object
        /// blocks these calls.
        /// </summary>
        private readonly object key = new object();
        private readonly StartedPlugin started = new StartedPlugin();

        private XtMicroscopeManager M { get { return started.Manager; } }

        public void Dispose() { started.Dispose(); }

        /// <summary>
        /// Fetched anew on each use rather than cached, so it always reflects the microscope the
        /// current plug-in runs against.
        /// </summary>
        private static IMicroscope Sal { get { return Microscope.GetMicroscopeInterface(); } }

        private static Beam E { get { return Sal.Beams.ElectronBeam; } }

        private static BeamScanStrategy Scan { get { return E.Scanning.BeamScanStrategy; } }

        /// <summary>
        /// Casts to the concrete ImageDataSource because LastGrabSettings, the settings of the most
        /// recent grab, is not on the interface.
        /// </summary>
        private static ImageGrabSettings LastGrab(BeamType beam) { return ((ImageDataSource)Source(beam)).LastGrabSettings; }

        private static IImageDataSource Source(BeamType beam) { return Sal.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beam); }

        /// <summary>
        /// quad is the detector quad number; the tests use 1 to 3.
        /// </summary>
        private static Detector Attached(BeamType beam, int quad) { return Sal.Imaging.DetectorManager.GetAttachedDetector(beam, quad); }

        [Fact]
        public void GrabWithParametersSavesThatImageToANewTempFile()
        {
            var p = new XtAcquisitionParameters { BeamType = BeamType.Ion, ScanResolution = new ScanResolution(768, 512), DwellTime = new Dwell("300 ns"), NumberOfFrames = 2 };
            // Returns the path of a new file holding the grabbed image; the test reads it and
            // deletes it at once.
            string file = M.GrabImage(key, p);
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);

            Assert.Equal(BeamType.Ion, M.CurrentBeamType);
            // The file stores the width and the height as 32-bit integers at byte offsets 18 and
            // 30.
            Assert.Equal(768, BitConverter.ToInt32(bytes, 18));
            Assert.Equal(512, BitConverter.ToInt32(bytes, 30));
            var shown = M.CopyImageFromXTUI(key, 2);
            // The image data are the file's last 768 × 512 = 393216 bytes, one byte per pixel, and
            // must equal the image copied back from the UI.
            Assert.Equal(shown.Pixels, bytes.Skip(bytes.Length - 768 * 512).ToArray());
            // 300 ns must reach the grab as 3e-7 s, compared to 12 decimals.
            Assert.Equal(3e-7, LastGrab(BeamType.Ion).DwellTime.Value, 12);
            Assert.Equal(2, LastGrab(BeamType.Ion).NumberOfFrames);
        }

        [Fact]
        public void GrabOverloadsFallBackMoveAndTakeTheLock()
        {
            // Sets a per-beam frame count of 3. The grab with empty parameters below ignores it
            // and uses one frame; only the parameterless overload uses it.
            M.SetNumberOfFrames(El, 3);

            // Unset: current resolution and dwell, one frame.
            var at = new BPosition { X = BLength.FromMicrometers(200), Y = BLength.FromMicrometers(-100) };
            File.Delete(M.GrabImage(key, at, new XtAcquisitionParameters()));
            var g = LastGrab(El);
            Assert.Equal(new ScanResolution(1536, 1024), g.ScanResolution);
            Assert.Equal(1e-6, g.DwellTime.Value, 12);
            Assert.Equal(1, g.NumberOfFrames);
            // Grabbing at a position moves the stage there first: Y ends at −100 µm.
            Assert.Equal(-100, M.CurrentStagePosition.Y.Value.Micrometers, 6);

            // The parameterless overload returns a disposable image rather than a path, and uses
            // the frame count 3 set above.
            M.GrabImage(key).Dispose();
            Assert.Equal(3, LastGrab(El).NumberOfFrames);

            // Copying from display 4, with or without the extra flag, yields null.
            Assert.Null(M.CopyImageFromXTUI(key, 4));
            Assert.Null(M.CopyImageFromXTUI(key, 4, true));

            // Holding the system lock under another owner makes the grab throw instead of waiting.
            using (started.Service<ISystemLockService>().Lock(new object()))
            {
                Assert.Throws<LockedException>(() => M.GrabImage(key));
            }
        }

        [Fact]
        public void ExplicitGrabBringsTheBeamToSightMakesItCurrentAndSwitchesItOn()
        {
            // The beam is switched off, another beam is made current, and the stage is sent to the
            // NavCam sight position, so each of the three effects of an explicit grab can be
            // observed.
            E.BeamIsOn.TargetValue = false;
            M.CurrentBeamType = BeamType.Ion;
            Sal.Positioning.SightPositioning.MoveStageToSightPosition(SightPosition.NavCam);

            M.GrabImage(key, El, new ScanResolution(1024, 884), new Dwell("2 us"), 1).Dispose();
            Assert.Equal(new ScanResolution(1024, 884), LastGrab(El).ScanResolution);
            Assert.True(E.BeamIsOn.TargetValue);
            Assert.Equal(El, M.CurrentBeamType);
            Assert.Equal(SightPosition.Beam, Sal.Positioning.SightPositioning.GetCurrentSightPosition());
            Assert.Equal(2e-6, LastGrab(El).DwellTime.Value, 12);
        }

        [Fact]
        public void AutoContrastBrightnessAndGainOffsetChangeTheDetector()
        {
            using (started.Service<ISystemLockService>().Lock(new object()))
            {
                // Auto contrast/brightness is a locked operation too, so it throws while another
                // owner holds the lock.
                Assert.Throws<LockedException>(() => M.RunAutoContrastBrightness(key, El));
            }

            M.RunAutoContrastBrightness(key, El);
            double gain = Attached(El, 1).Gain;
            // The test expects the electron detector's gain to start at 0.5, so a gain other than
            // 0.5 shows that the routine ran.
            Assert.NotEqual(0.5, gain);

            M.AdjustGain(-0.2, El);
            // AdjustGain adds a relative offset: gain − 0.2.
            Assert.Equal(gain - 0.2, Attached(El, 1).Gain, 12);
        }

        [Fact]
        public void ApplyAcquisitionParametersWritesEveryValue()
        {
            // Interlacing is set to 4 first, so the test can show that applying parameters resets
            // it to 1.
            Scan.ScanInterlacing.ActualValue = 4;
            var p = new XtAcquisitionParameters
            {
                BeamType = El, BeamHighVoltage = new Volt("10 kV"), BeamCurrent = new Ampere("1e-9 A"),
                WorkingDistanceOption = WorkingDistanceOption.UseFixedValue, FixedWorkingDistance = new Length("7 mm"),
                BeamStigmation = new Point(0.25, -0.5), DwellTime = new Dwell("3 us"), Hfw = new Length("50 um"),
                ScanResolution = new ScanResolution(2048, 2048), NumberOfFrames = 4, LineIntegration = 3
            };
            // Quads is indexed from 0 while the attached-detector quad numbers start at 1, so
            // Quads[1] becomes detector 2.
            p.Quads[1].Enabled = true;
            p.Quads[1].Detector = new DetectorCBS { Gain = 0.7 };
            // Quads[2] stays disabled, so its TLD is ignored and detector 3 remains a DetectorICE.
            p.Quads[2].Detector = new DetectorTLD();
            M.ApplyAcquisitionParameters(key, p);

            // 10 kV is checked as 10000 V, and 1e-9 A as given.
            Assert.Equal(10000, E.HighVoltage.TargetValue.Value, 6);
            Assert.Equal(1e-9, E.BeamCurrent.TargetValue.Value, 15);
            Assert.Equal(0.7, ((DetectorCBS)Attached(El, 2)).Gain);
            Assert.IsType<DetectorICE>(Attached(El, 3));
            Assert.Equal(0.007, E.WorkingDistance.TargetValue.Value, 12);
            // No degauss on electron working distance while the WorkingDistanceUseDegauss setting
            // is off.
            Assert.Equal(0, E.WorkingDistance.Degausses);
            Assert.Equal(new Point(0.25, -0.5), (Point)E.Stigmator.TargetValue);
            Assert.Equal(3e-6, E.Scanning.DwellTime.ActualValue.Value, 12);
            // 50 µm becomes 5e-5 m.
            Assert.Equal(5e-5, E.HorizontalFieldWidth.TargetValue.Value, 12);
            // The requested 2048 × 2048 is not taken as given: the microscope is expected to
            // report 2048 × 1768.
            Assert.Equal(new ScanResolution(2048, 1768), E.Scanning.Resolution);
            // Four frames turn on Average filtering with a setting of 4, the frame count.
            Assert.Equal(FilterType.Average, Source(El).FilterType);
            Assert.Equal(4, Source(El).GetFilterSetting(FilterType.Average));
            Assert.Equal(3, Scan.LineIntegration.ActualValue);
            Assert.Equal(1, Scan.ScanInterlacing.ActualValue);
        }

        [Fact]
        public void StigmationOutsideTheOpenLimitsThrowsAndKeepsTheStigmator()
        {
            var stig = E.Stigmator;
            // Stigmation is only written when a fixed working distance is chosen, so every case
            // sets one.
            Func<Point, XtAcquisitionParameters> with = s =>
                new XtAcquisitionParameters { WorkingDistanceOption = WorkingDistanceOption.UseFixedValue, FixedWorkingDistance = new Length("6 mm"), BeamStigmation = s };
            var kept = new Point(0.99, -0.99);
            M.ApplyAcquisitionParameters(key, with(kept));

            // Both limits are open: 1.0 and −1.0 fail while 0.99 and −0.99 pass; out-of-range
            // values and NaN throw exactly Exception.
            foreach (var bad in new[] { new Point(1.0, 0), new Point(0, -1.0), new Point(0, -1.5), new Point(double.NaN, 0) })
            {
                Assert.Throws<Exception>(() => M.ApplyAcquisitionParameters(key, with(bad)));
                // A failed apply must leave the stigmator at the last good value.
                Assert.Equal(kept, (Point)stig.TargetValue);
            }

            // No fixed working distance: stigmation left alone.
            M.ApplyAcquisitionParameters(key, new XtAcquisitionParameters { BeamStigmation = new Point(0.1, 0.1) });
            Assert.Equal(kept, (Point)stig.TargetValue);
        }

        [Fact]
        public void ApplyAcquisitionParametersFollowsSettingsAndKinds()
        {
            var source = Source(El);
            // A non-default filter setting is set first, so switching to one frame visibly turns
            // the filter off.
            source.SetFilterSetting(FilterType.Average, 3);
            var wd = new XtAcquisitionParameters { WorkingDistanceOption = WorkingDistanceOption.UseFixedValue, FixedWorkingDistance = new Length("8 mm") };

            // Ion working distance degausses; electron only with WorkingDistanceUseDegauss.
            wd.BeamType = BeamType.Ion;
            M.ApplyAcquisitionParameters(key, wd);
            // Ion working distance degausses whatever the setting; electron waits until
            // WorkingDistanceUseDegauss is set below.
            Assert.Equal(1, Sal.Beams.IonBeam.WorkingDistance.Degausses);
            wd.BeamType = El;
            started.Plugin.AppSettings.WorkingDistanceUseDegauss = true;
            M.ApplyAcquisitionParameters(key, wd);
            Assert.Equal(1, E.WorkingDistance.Degausses);

            // One frame: no filter; line integration unset: 1; GDI: resolution kept.
            Scan.LineIntegration.ActualValue = 5;
            var gdi = new XtAcquisitionParameters { NumberOfFrames = 1, AcquisitionType = AcquisitionType.Gdi, ScanResolution = new ScanResolution(768, 512), LensMode = ElectronBeamLensMode.Immersion };
            M.ApplyAcquisitionParameters(key, gdi);
            Assert.Equal(FilterType.None, source.FilterType);
            Assert.Equal(1, Scan.LineIntegration.ActualValue);
            // GDI acquisition leaves the scan resolution at the current 1536 × 1024 instead of the
            // 768 × 512 given.
            Assert.Equal(new ScanResolution(1536, 1024), E.Scanning.Resolution);
            // The lens mode stays FieldFree while CanChangeLensMode is off.
            Assert.Equal(ElectronBeamLensMode.FieldFree, E.LensModeControl.LensMode);

            started.Plugin.AppSettings.CanChangeLensMode = true;
            gdi.AcquisitionType = AcquisitionType.Beam;
            M.ApplyAcquisitionParameters(key, gdi);
            Assert.Equal(ElectronBeamLensMode.Immersion, E.LensModeControl.LensMode);
            Assert.Equal(new ScanResolution(768, 512), E.Scanning.Resolution);
        }

        [Fact]
        public void TileSetDefinitionAndMicroscopeSettingsSyncALayerBothWays()
        {
            var layer = ((LayersManagerService)started.Service<ILayersManagerService>()).CreateTileLayer(started.Plugin.PluginGuid, "Sync", 2, 2);
            // This parameters object is the one the plug-in keeps for the layer, so changes made
            // by the sync calls below show up through it.
            var parameters = (XtAcquisitionParameters)started.Service<IConfigurationProvider>().GetLayerData(started.Plugin.PluginGuid, layer.Guid);
            layer.TileHfw = BLength.FromMicrometers(80);
            layer.TilePixelWidth = 768;
            layer.TilePixelHeight = 512;

            // Layer to microscope: the 80 µm tile field width goes both into the layer's
            // parameters (8e-5 m) and onto the beam, with the tile pixel size as scan resolution.
            M.ApplyTileSetDefinition(key, layer);
            Assert.Equal(8e-5, parameters.Hfw.GetValue(LinearUnit.Meters), 12);
            Assert.Equal(8e-5, E.HorizontalFieldWidth.TargetValue.Value, 12);
            Assert.Equal(new ScanResolution(768, 512), E.Scanning.Resolution);

            M.SetHfw(key, El, new Length("120 um"));
            E.Scanning.Resolution = new ScanResolution(3072, 2048);
            E.WorkingDistance.TargetValue = (Rendario.Common.Quantities.Length)new Length(0.009);
            layer.TotalHfw = BLength.FromMicrometers(500);
            // Microscope to layer: tile HFW becomes 120 µm, pixel height 2048, and the parameters
            // take 3072 × 2048 and the 9 mm working distance. TotalHfw stays 500 µm.
            M.ApplyMicroscopeSettings(layer);
            Assert.Equal(120, layer.TileHfw.Micrometers, 6);
            Assert.Equal(500, layer.TotalHfw.Micrometers, 6);
            Assert.Equal(2048, layer.TilePixelHeight);
            Assert.Equal(new ScanResolution(3072, 2048), parameters.ScanResolution);
            Assert.Equal(0.009, parameters.FixedWorkingDistance.GetValue(LinearUnit.Meters), 12);

            // A layer built outside this plug-in has no plug-in data, so syncing it in either
            // direction throws ArgumentException.
            var foreign = new TileLayer("Foreign", 1, 1);
            Assert.Throws<ArgumentException>(() => M.ApplyTileSetDefinition(key, foreign));
            Assert.Throws<ArgumentException>(() => M.ApplyMicroscopeSettings(foreign));
        }

        [Fact]
        public void PreviewParametersAreForTheCurrentBeamAtTheGivenOrCurrentHfw()
        {
            var given = (XtAcquisitionParameters)M.CreatePreviewParameters(BLength.FromMicrometers(300));
            Assert.Equal(El, given.BeamType);
            Assert.Equal(3e-4, given.Hfw.GetValue(LinearUnit.Meters), 12);

            M.CurrentBeamType = BeamType.Ion;
            // With no width given the current beam's own field width is used; for the ion beam the
            // test expects 200 µm.
            var current = (XtAcquisitionParameters)M.CreatePreviewParameters(null);
            Assert.Equal(BeamType.Ion, current.BeamType);
            Assert.Equal(2e-4, current.Hfw.GetValue(LinearUnit.Meters), 12);
        }
    }
}
