/*
 * Tests holder definitions: how their parameters are read from XML, and the alignment sequence run
 * over their fiducials. Parameters layer up: defaults, then the holder's own, then each
 * fiducial's. The alignment tests drive the holder acquisition in the order OnStartHolderWork,
 * PrepareFiducialAcquisition, AcquireFiducialImage, OnFinishHolderWork. Finishing restores the
 * beam, field width and stage, and returns a calibration only when something was changed during
 * the run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
using Length = Rendario.Types.Length;
using LinearUnit = Rendario.Types.LinearUnit;
using TimeUnit = Rendario.Types.TimeUnit;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class HolderTests
    {
        /// <summary>
        /// Unwraps a fiducial's parameters to the XtAcquisitionParameters inside its
        /// XtFiducialParameters.
        /// </summary>
        private static XtAcquisitionParameters Of(IFiducialDefinition f) => ((XtFiducialParameters)f.AcquisitionParameters).AcquisitionParameters;

        /// <summary>
        /// Writes a holder with one fiducial and the given parameter elements to holder.xml in the
        /// project folder, replacing it on every call. It then reads the file back through the
        /// provider. Fresh GUIDs make each load a new holder.
        /// </summary>
        private static IHolderDefinition Load(StartedPlugin started, string parameters)
        {
            string file = Path.Combine(started.ProjectFolder, "holder.xml");
            File.WriteAllText(file, "<Holder Name='Mine' Guid='" + Guid.NewGuid() + "'><Parameters>" + parameters
                + "</Parameters><Fiducial Name='F' Guid='" + Guid.NewGuid() + "'/></Holder>");
            return ((IHolderProvider)started.Plugin.HolderProvider).GetHolderDefinition(new HolderInfo(Guid.NewGuid(), "Mine"), file);
        }

        [Fact]
        public void ShippedHolderLayersDefaultsHolderAndFiducialParameters()
        {
            using (var started = new StartedPlugin())
            {
                var holder = started.Plugin.HolderProvider.GetHolderDefinitions().Single();
                // Fiducial order follows the shipped file; index 0 and 1 are checked separately
                // below.
                XtAcquisitionParameters[] fiducials = holder.FiducialDefinitions.Values.Select(Of).ToArray();
                Assert.Equal(BeamType.Electron, fiducials[0].BeamType);  // default
                Assert.Equal(1, fiducials[0].NumberOfFrames);            // default
                Assert.Equal(2e-3, fiducials[0].Hfw.GetValue(LinearUnit.Meters), 12);       // holder's
                Assert.Equal(1e-6, fiducials[1].DwellTime.GetValue(TimeUnit.Seconds), 12); // holder's, inherited
                Assert.Equal(500e-6, fiducials[1].Hfw.GetValue(LinearUnit.Meters), 12);     // fiducial's own
                Assert.True(fiducials[1].AutoContrastBrightnessEnabled);
            }
        }

        [Fact]
        public void HolderFileIsReadInvariantlyAndBadParametersFailIt()
        {
            using (var started = new StartedPlugin())
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // Under de-DE the decimal separator is a comma, so "0.25" and "1.5 mm" read
                // correctly only if parsing uses the invariant culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    var read = (XtFiducialParameters)Load(started, "<Parameter Name='GainOffset' Value='0.25'/><Parameter Name='Hfw' Value='1.5 mm'/>").AcquisitionParameters;
                    Assert.Equal(0.25, read.GainOffset);
                    Assert.Equal(1.5e-3, read.AcquisitionParameters.Hfw.GetValue(LinearUnit.Meters), 12);
                    // Reading must not change the thread's culture either.
                    Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
                }
                finally
                {
                    // Restores the previous culture even when an assertion fails, so other tests
                    // keep their culture.
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                // A resolution with only one number fails the whole load with a message naming the
                // value and the parameter, and keeps the parse error as inner exception.
                var bad = Assert.ThrowsAny<Exception>(() => Load(started, "<Parameter Name='ScanResolution' Value='1024'/>"));
                Assert.Equal("Invalid specification '1024' of parameter ScanResolution.", bad.Message);
                Assert.NotNull(bad.InnerException);
                // An unknown parameter name surfaces as KeyNotFoundException rather than being
                // skipped.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Load(started, "<Parameter Name='Colour' Value='red'/>"));
                Assert.Equal("Missing Value attribute of parameter Hfw.", Assert.ThrowsAny<Exception>(() => Load(started, "<Parameter Name='Hfw'/>")).Message);
            }
        }

        [Fact]
        public void AlignmentReturnsTheFieldWidthChangedAtTheFirstFiducial()
        {
            using (var started = new StartedPlugin())
            {
                var provider = (IHolderProvider)started.Plugin.HolderProvider;
                var holder = provider.GetHolderDefinitions().Single();
                var align = started.Plugin.HolderAcquisition;
                var manager = started.Manager;
                var info = new HolderInfo(holder.HolderGuid, holder.Name);
                object key = new object();
                BasePosition start = manager.CurrentStagePosition;

                align.OnStartHolderWork(info, holder, null, false, key);
                IFiducialDefinition[] fiducials = holder.FiducialDefinitions.Values.ToArray();
                align.PrepareFiducialAcquisition(info, fiducials[0], fiducials[0].StagePosition, fiducials[0].AcquisitionParameters, null, true, true, key);
                // Changes the field width between preparing and acquiring the first fiducial; this
                // change is what the calibration must record.
                manager.SetHfw(key, BeamType.Electron, new Length("750 um"));
                IFiducialAcquisitionInfo first = align.AcquireFiducialImage(info, fiducials[0], key);
                // Fiducial images go to the temp folder, named "Fiducial_" plus the fiducial GUID.
                Assert.Equal(Path.Combine(Path.GetTempPath(), "Fiducial_" + fiducials[0].FiducialGuid), first.ImagePath);
                Assert.True(File.Exists(first.ImagePath));
                Assert.Equal(-0.010, first.StagePosition.X.Value.Meters, 9);
                // Pixel width is the field width over the scan width: 750e-6 m / 1536 ≈ 4.88e-7 m.
                Assert.Equal(750e-6 / 1536, first.PixelSize.Width.GetValue(LinearUnit.Meters), 12);

                align.PrepareFiducialAcquisition(info, fiducials[1], fiducials[1].StagePosition, fiducials[1].AcquisitionParameters, null, true, true, key);
                Assert.Equal(750e-6, manager.GetHfw(BeamType.Electron).GetValue(LinearUnit.Meters), 12);   // the change reaches later fiducials
                // A fiducial acquired without any change reports no acquisition parameters.
                Assert.Null(align.AcquireFiducialImage(info, fiducials[1], key).AcquisitionParameters);

                IHolderDefinition calibration = align.OnFinishHolderWork(info, key);
                // Finishing puts the field width back to its 100 µm value and the stage back to
                // where it started.
                Assert.Equal(100e-6, manager.GetHfw(BeamType.Electron).GetValue(LinearUnit.Meters), 12);
                Assert.Equal(start, manager.CurrentStagePosition);
                var stream = new MemoryStream();
                // The calibration is saved and read back through a stream; it holds one fiducial,
                // the changed one, with 750 µm.
                provider.SaveHolderDefinition(info, calibration, stream);
                stream.Position = 0;
                var calibrated = provider.GetHolderDefinition(info, stream).FiducialDefinitions.Values.Single();
                Assert.Equal(750e-6, Of(calibrated).Hfw.GetValue(LinearUnit.Meters), 12);
            }
        }

        [Fact]
        public void PreparationLayersCalibrationMovesXYWithoutRotationAndAppliesGainAfterAutoContrast()
        {
            using (var started = new StartedPlugin())
            {
                var holder = started.Plugin.HolderProvider.GetHolderDefinitions().Single();
                var align = started.Plugin.HolderAcquisition;
                var manager = started.Manager;
                var info = new HolderInfo(holder.HolderGuid, holder.Name);
                IFiducialDefinition fiducial = holder.FiducialDefinitions.Values.Last();   // 500 um, auto contrast
                object key = new object();
                // Calibrated parameters passed to preparation override the fiducial's own: ion
                // beam, 300 µm and a gain offset of 0.1.
                var calibrated = new XtFiducialParameters { GainOffset = 0.1 };
                calibrated.AcquisitionParameters.BeamType = BeamType.Ion;
                calibrated.AcquisitionParameters.Hfw = new Length("300 um");
                // With R made unavailable, the 30° rotation of the target cannot be sent.
                Microscope.GetMicroscopeInterface().Positioning.PositioningOptions.UnavailableAxes.ActualValue = StageAxisMask.R;
                BasePosition start = manager.CurrentStagePosition;

                align.OnStartHolderWork(info, holder, null, false, key);
                var target = new BasePosition(BaseLength.FromMillimeters(2), BaseLength.FromMillimeters(-1), BaseLength.FromMillimeters(5),
                    Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(30));
                align.PrepareFiducialAcquisition(info, fiducial, target, fiducial.AcquisitionParameters, calibrated, true, true, key);
                Assert.Equal(BeamType.Ion, manager.CurrentBeamType);
                Assert.Equal(300e-6, manager.GetHfw(BeamType.Ion).GetValue(LinearUnit.Meters), 12);
                // The stage Z stays at 10 mm instead of the target's 5 mm.
                Assert.Equal(10e-3, manager.CurrentStagePosition.Z.Value.Meters, 9);  // Z not sent
                var detectors = Microscope.GetMicroscopeInterface().Imaging.DetectorManager;
                double gain = detectors.GetAttachedDetector(BeamType.Ion).Gain;
                manager.RunAutoContrastBrightness(key, BeamType.Ion);
                // After auto contrast the detector gain must be 0.1 below the gain read before it:
                // the calibrated offset is applied after the routine.
                Assert.Equal(detectors.GetAttachedDetector(BeamType.Ion).Gain + 0.1, gain, 9);

                Assert.Null(align.AcquireFiducialImage(info, fiducial, key).AcquisitionParameters);
                // With no change made during the run, finishing returns no calibration and makes
                // the electron beam current again.
                Assert.Null(align.OnFinishHolderWork(info, key));
                Assert.Equal(BeamType.Electron, manager.CurrentBeamType);
                Assert.Equal(start.X, manager.CurrentStagePosition.X);   // back in X and Y without rotation
                Assert.Equal(start.Y, manager.CurrentStagePosition.Y);
            }
        }
    }
}
