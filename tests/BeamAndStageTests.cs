/*
 * Exercises a started plugin's microscope manager against the microscope interface. The tests
 * cover per-beam setters and getters, lock checks on writes, how microscope property changes
 * surface as manager events, stage moves with a position correction, and scan rotation with
 * warnings and a calibration offset. Most tests write through the manager and read the value back
 * through Sal, or the reverse, to show that the value reaches the instrument. Calls that take Key
 * use it as the lock owner, and while another owner holds the system lock those calls throw
 * LockedException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using Xunit;
using B = Rendario.Applications.Perseus.Base.Types;
using Q = Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class BeamAndStageTests
    {
        /// <summary>
        /// A single static owner, so every keyed call in a test acts as the same lock holder.
        /// </summary>
        private static readonly object Key = new object();

        private static IMicroscope Sal { get { return XtMicroscopeManager.SalMicroscope; } }

        /// <summary>
        /// Builds a position in millimetres; a null y leaves the Y length empty.
        /// </summary>
        private static B.Position Mm(double x, double? y)
        {
            return new B.Position(B.Length.FromMillimeters(x), y.HasValue ? B.Length.FromMillimeters(y.Value) : (B.Length?)null);
        }

        [Fact]
        public void BeamSettingsReadWhatIsSetPerBeam()
        {
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                foreach (var beam in new[] { BeamType.Electron, BeamType.Ion })
                {
                    m.SetHfw(Key, beam, new Length("150 um"));
                    m.SetWorkingDistance(Key, beam, new Length("7 mm"));
                    m.SetDwellTime(beam, new Dwell("300 ns"));
                    m.SetScanResolution(beam, new ScanResolution(3072, 2048));
                    m.SetNumberOfFrames(beam, 4);
                    m.SetScanInterlacing(beam, 2);
                    m.SetBeamShift(Key, beam, new SizeLength(new Length("2 um"), new Length("-3 um")));
                    // Values are compared in SI units: 150 µm is 150e-6 m and 300 ns is 300e-9 s.
                    Assert.Equal(150e-6, m.GetHfw(beam).GetValue(LinearUnit.Meters), 12);
                    Assert.Equal(7e-3, m.GetWorkingDistance(beam).GetValue(LinearUnit.Meters), 12);
                    Assert.Equal(300e-9, m.GetDwellTime(beam).GetValue(TimeUnit.Seconds), 15);
                    Assert.Equal(new ScanResolution(3072, 2048), m.GetScanResolution(beam));
                    Assert.Equal(4u, m.GetNumberOfFrames(beam));
                    Assert.Equal(2, m.GetScanInterlacing(beam));
                    // The beam shift is read back from the microscope in metres, so -3 µm is
                    // -3e-6.
                    Assert.Equal(-3e-6, Sal.Beams[beam].BeamShift.TargetValue.Y.Value, 12);
                }

                // The ion high voltage reads 30000 V without being set in this test.
                Assert.Equal(30000, m.GetBeamHighVoltage(BeamType.Ion).GetValue(VoltUnit.Volts), 6);
                Assert.False(m.GetBeamTiltCorrection(BeamType.Electron).Enabled);
            }
        }

        [Fact]
        public void WorkingDistanceRefusesAnotherKeyAndDwellListKeepsBothBounds()
        {
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                using (started.Service<ISystemLockService>().Lock("other"))
                {
                    // While another owner holds the system lock, the working-distance write is
                    // refused; once the lock is disposed, the same call succeeds.
                    Assert.Throws<LockedException>(() => m.SetWorkingDistance(Key, BeamType.Electron, new Length("8 mm")));
                }

                m.SetWorkingDistance(Key, BeamType.Electron, new Length("9 mm"));

                // With limits from 100 ns to 10 µs, the list steps 1-3-10 and includes both
                // bounds: 100 ns, 300 ns, 1 µs, 3 µs and 10 µs.
                Sal.Beams.ElectronBeam.Scanning.DwellTime.LogicalLimits = new Limits<Q.Time>((Q.Time)new Dwell("100 ns"), (Q.Time)new Dwell("10 us"));
                Assert.Equal(new[] { "100 ns", "300 ns", "1 µs", "3 µs", "10 µs" }, m.GetDwellTimeList(BeamType.Electron).Select(d => d.ToString()));
            }
        }

        [Fact]
        public void BigSquareResolutionsOnlyWhereTheServerVersionSupportsThem()
        {
            var big = new ScanResolution(16384, 16384);
            var square = new ScanResolution(1024, 1024);
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                // With the default configuration, the 16384 square resolution is offered and every
                // option is enabled, while 1024 square is missing from the live list.
                Assert.Contains(big, m.GetAvailableResolutions(BeamType.Electron));
                Assert.DoesNotContain(square, m.GetAvailableLiveResolutions(BeamType.Electron));
                Assert.True(m.GetAvailableResolutionOptions(BeamType.Electron).All(o => o.Enabled));
            }

            // With the server version set to "4.1.11", the big square is gone and the 1024 square
            // option is listed but disabled.
            ConnectionTests.WithConfig(c => c.ServerVersion = "4.1.11", m =>
            {
                Assert.DoesNotContain(big, m.GetAvailableResolutions(BeamType.Electron));
                var options = m.GetAvailableResolutionOptions(BeamType.Electron);
                Assert.False(options.Single(o => o.ScanResolution == square).Enabled);
            });
        }

        [Fact]
        public void MicroscopeChangesAndBeamSwitchesReachTheManagerEvents()
        {
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                var seen = new List<string>();
                m.BeamHfwChanged += (s, e) => seen.Add("BeamHfw " + e.BeamType);
                m.HfwChanged += (s, e) => seen.Add("Hfw " + Math.Round(e.Hfw.Micrometers));
                m.WorkingDistanceChanged += (s, e) => seen.Add("Wd " + e.BeamType);
                m.DwellTimeChanged += (s, e) => seen.Add("Dwell " + e.BeamType);
                m.ScanResolutionChanged += (s, e) => seen.Add("Resolution " + e.BeamType + " " + e.Data);
                m.LineIntegrationChanged += (s, e) => seen.Add("Li " + e.BeamType + " " + e.Data);
                m.ScanInterlacingChanged += (s, e) => seen.Add("Il " + e.BeamType + " " + e.Data);
                m.HfwLimitsChanged += (s, e) => seen.Add("HfwLimits " + e.BeamType);
                m.DwellTimeLimitsChanged += (s, e) => seen.Add("DwellLimits " + e.BeamType);
                var ion = Sal.Beams.IonBeam;
                // Only the electron change produces HfwChanged ("Hfw 50"), so that event follows
                // the current beam, which is electron at this point.
                ion.HorizontalFieldWidth.TargetValue = new Q.Length(300e-6);
                Sal.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue = new Q.Length(50e-6);
                ion.WorkingDistance.TargetValue = new Q.Length(0.01);
                // The dwell time and the scan strategy values are set as actual values, and the
                // manager still reports them.
                ion.Scanning.DwellTime.ActualValue = new Q.Time(3e-6);
                ion.Scanning.Resolution = new ScanResolution(768, 512);
                ion.Scanning.BeamScanStrategy.LineIntegration.ActualValue = 4;
                ion.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = 2;
                ion.HorizontalFieldWidth.LogicalLimits = new Limits<Q.Length>(new Q.Length(1e-6), new Q.Length(5e-4));
                Sal.Beams.ElectronBeam.Scanning.DwellTime.LogicalLimits = new Limits<Q.Time>(new Q.Time(1e-7), new Q.Time(1e-4));
                Assert.Equal(new[]
                {
                    "BeamHfw Ion", "BeamHfw Electron", "Hfw 50", "Wd Ion", "Dwell Ion", "Resolution Ion 768x512", "Li Ion 4",
                    "Il Ion 2", "HfwLimits Ion", "DwellLimits Electron"
                }, seen);

                // Switching the beam: CurrentBeamTypeChanged, then HfwChanged only when the widths differ.
                m.CurrentBeamTypeChanged += (s, e) => seen.Add("Beam " + m.CurrentBeamType);
                seen.Clear();
                // Switching to Ion reports the beam first and then "Hfw 300", because the ion
                // width (300 µm) differs from the electron width (50 µm).
                m.CurrentBeamType = BeamType.Ion;
                Assert.Equal(new[] { "Beam Ion", "Hfw 300" }, seen.SkipWhile(x => !x.StartsWith("Beam")));
                // After both widths are 300 µm, switching back produces no HfwChanged, so the beam
                // event is the last one.
                m.SetHfw(Key, BeamType.Electron, new Length("300 um"));
                seen.Clear();
                m.CurrentBeamType = BeamType.Electron;
                Assert.Equal("Beam Electron", seen.Last());
            }
        }

        [Fact]
        public void StageMovesUnderTheLockWithThePositionCorrection()
        {
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                var locks = started.Service<ISystemLockService>();
                var moving = new List<bool>();
                m.IsStageMovingChanged += (s, e) => moving.Add(m.IsStageMoving);
                // With a correction of 10 and 20 µm, the reported X at raw zero is -10 µm.
                m.SetPositionCorrection(B.Length.FromMicrometers(10), B.Length.FromMicrometers(20));
                Assert.Equal(-10, m.CurrentStagePosition.X.Value.Micrometers, 6);
                using (locks.Lock("other"))
                {
                    Assert.Throws<LockedException>(() => m.MoveTo(Key, Mm(1, 2)));
                }

                // A move to 1 mm puts the raw X at 1010 µm, which is the target plus the 10 µm
                // correction.
                m.MoveTo(Key, Mm(1, 2));
                Assert.Equal(1010, Sal.Positioning.RawPosition.X.Value * 1e6, 6);
                Assert.Equal(2020, m.CurrentStagePosition.Y.Value.Micrometers, 6);
                // The synchronous move takes the lock and gives it back before it returns.
                Assert.False(locks.IsLocked);

                var unlocked = new ManualResetEvent(false);
                locks.IsLockedChanged += (s, e) => { if (!locks.IsLocked) unlocked.Set(); };
                // A second asynchronous move requested right after this one is refused with
                // InvalidOperationException.
                m.MoveToAsync(Key, Mm(3, 3));
                Assert.Throws<InvalidOperationException>(() => m.MoveToAsync(Key, Mm(4, null)));
                // The lock is released when the asynchronous move ends, so this wait marks its
                // completion.
                Assert.True(unlocked.WaitOne(TimeSpan.FromSeconds(5)));

                Assert.Equal(3, m.CurrentStagePosition.X.Value.Millimeters, 9);
                // Each of the two moves reported moving and then stopped.
                Assert.Equal(new[] { true, false, true, false }, moving);
                Assert.False(locks.IsLocked);
                Assert.Equal(0.1, m.XPrecision.Value.Micrometers, 9);
                Assert.Equal(0.01, m.RPrecision.Value.Degrees, 9);
            }
        }

        [Fact]
        public void ToleranceWithoutUnitIsReadAsMetersOrDegrees()
        {
            var section = new AppSettingsSection();
            section.Settings.Add("T", "0.0000002");
            // Calls the private static readers by reflection with the section, the key and null.
            Func<string, object> read = name => typeof(XtMicroscopeManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { section, "T", null });
            // The unitless "0.0000002" is read as 2e-7 m by the linear reader and as 2e-7 degrees
            // by the angle reader.
            Assert.Equal(2e-7, ((Length)read("ReadLinearProperty")).GetValue(LinearUnit.Meters), 15);
            Assert.Equal(2e-7, ((Angle)read("ReadAngleProperty")).GetValue(AngleUnit.Degrees), 15);
        }

        [Fact]
        public void ScanRotationPerBeamWithWarningsEventsAndCalibration()
        {
            using (var started = new StartedPlugin())
            {
                var m = started.Manager;
                var seen = new List<string>();
                m.ScanRotationChanged += (s, e) => seen.Add(e.BeamType + " " + Math.Round(e.Data.GetValue(AngleUnit.Degrees)));
                m.ScanRotationAngleChanged += (s, e) => seen.Add("Angle");
                m.ScanRotationLimitsChanged += (s, e) => seen.Add("Limits");
                Func<BeamType[]> warned = () => m.StatusList.OfType<XtScanRotationWarningMicroscopeMessage>().Select(w => w.BeamType).ToArray();

                // ScanRotationAngle writes the electron beam ("Electron 5"), so both beams now
                // warn; setting the ion angle to Empty gives 0 and clears only the ion warning.
                m.SetScanRotation(BeamType.Ion, new Angle(10, AngleUnit.Degrees));
                m.ScanRotationAngle = B.Angle.FromDegrees(5);
                Assert.Equal(10, m.GetScanRotation(BeamType.Ion).GetValue(AngleUnit.Degrees), 9);
                Assert.Equal(new[] { BeamType.Ion, BeamType.Electron }, warned());
                m.SetScanRotation(BeamType.Ion, Angle.Empty);
                Assert.Equal(new[] { BeamType.Electron }, warned());

                // ScanRotationLimits follows the electron limits (±1 rad), not the ion limits.
                Sal.Beams.IonBeam.ScanRotation.LogicalLimits = new Limits<Q.Angle>(new Q.Angle(-0.5), new Q.Angle(0.5));
                Sal.Beams.ElectronBeam.ScanRotation.LogicalLimits = new Limits<Q.Angle>(new Q.Angle(-1), new Q.Angle(1));
                Assert.Equal(1, m.ScanRotationLimits.Max.Radians, 9);
                // Turning off control clears CanSetScanRotation and adds no event to seen.
                Sal.Beams.ElectronBeam.ScanRotation.IsControllable = false;
                Assert.False(m.CanSetScanRotation);
                Assert.Equal(new[] { "Ion 10", "Angle", "Electron 5", "Ion 0", "Limits" }, seen);

                Sal.Beams.ElectronBeam.ScanRotation.IsControllable = true;
                // With a 2° calibration offset, setting 10° writes 12° to the microscope and reads
                // back 10°; once calibration is off, the raw 12° is returned.
                m.SetStageRotationCalibrationOffset(BeamType.Electron, B.Angle.FromDegrees(2));
                m.StageRotationCalibrated = true;
                m.SetScanRotation(BeamType.Electron, new Angle(10, AngleUnit.Degrees));
                Assert.Equal(12, Sal.Beams.ElectronBeam.ScanRotation.TargetValue.Value * 180 / Math.PI, 6);
                Assert.Equal(10, m.GetScanRotation(BeamType.Electron).GetValue(AngleUnit.Degrees), 6);
                m.StageRotationCalibrated = false;
                Assert.Equal(12, m.GetScanRotation(BeamType.Electron).GetValue(AngleUnit.Degrees), 6);
            }
        }
    }
}
