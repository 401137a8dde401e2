/*
 * Exercises the plug-in's live imaging source against the simulated microscope: frame streaming,
 * forwarding of partial frames, following the current beam, focus stepping within limits and when
 * autofocus may run. Each test starts a fresh StartedPlugin and disposes it. The raw image data
 * sources are reached through the static SAL microscope, so the tests share state through that
 * static. Focus steps complete asynchronously, so Step waits for FocusChanged before a working
 * distance is read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Xunit;
using static Rendario.Applications.SAL.Imaging.ImageDataSourceState;
using B = Rendario.Applications.Perseus.Base.Types;
using Q = Rendario.Common.Quantities;
using T = Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class LiveImagingTests
    {
        /// <summary>
        /// Returns a beam's default image data source, the one the live source drives; the tests
        /// read its state and subscribe to its raw updates.
        /// </summary>
        private static IImageDataSource Source(BeamType beam) => XtMicroscopeManager.SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beam);

        private static double Wd(StartedPlugin started, BeamType beam) => started.Manager.GetWorkingDistance(beam).ToBase().Meters;

        // Runs the step and waits until the live source reports the focus it caused.
        private static void Step(XtLiveImagingSource live, Action step)
        {
            // The handler is attached before the step runs, so a FocusChanged raised synchronously
            // inside the step is still caught.
            var changed = new ManualResetEvent(false);
            EventHandler<B.EventArgs<B.Length>> handler = (s, e) => changed.Set();
            live.FocusChanged += handler;
            step();
            Assert.True(changed.WaitOne(TimeSpan.FromSeconds(5)));
            live.FocusChanged -= handler;
        }

        [Fact]
        public void LiveImagingStreamsFramesAndStepsFocus()
        {
            using var started = new StartedPlugin();
            var live = started.Plugin.LiveImagingSource;
            NewFrameAvailableEventArgs frame = null;
            var gotFrame = new ManualResetEvent(false);
            live.NewFrameAvailable += (s, e) => { frame = e; gotFrame.Set(); };
            live.Start();
            Assert.True(gotFrame.WaitOne(TimeSpan.FromSeconds(5)));
            // The frame is 1536 by 1024 at 8 bits, one byte a pixel, so the stride equals the
            // width and the buffer holds 1536 * 1024 = 1572864 bytes.
            Assert.Equal(new[] { 1536, 1024, 1536, 8, 1536 * 1024 },
                new[] { frame.PixelSize.Width, frame.PixelSize.Height, frame.Stride, frame.PixelDepth, frame.Buffer.Length });

            double before = Wd(started, BeamType.Electron);
            Step(live, live.StepFocusUp);
            Step(live, live.StepFocusUp);
            Step(live, live.StepFocusDown);
            // Two steps up and one down leave a net change of one FocusStep above the starting
            // working distance, compared to 12 decimals.
            Assert.Equal(before + live.FocusStep.Meters, Wd(started, BeamType.Electron), 12);
        }

        [Fact]
        public void PartialFramesAreThrottledEndOfFrameNever()
        {
            using var started = new StartedPlugin();
            var live = started.Plugin.LiveImagingSource;
            var updates = new List<bool[]>(); // { end of frame, forwarded }, noted before the live source forwards it
            var enough = new ManualResetEvent(false);
            // This handler is attached before the live source starts, so each raw update is
            // recorded before the live source decides whether to forward it; the forwarding
            // handler then marks the latest entry.
            Source(BeamType.Electron).LiveImageUpdate += (s, e) => { lock (updates) updates.Add(new[] { e.IsEndOfFrame, false }); };
            live.NewFrameAvailable += (s, e) =>
            {
                lock (updates) updates.Last()[1] = true;
                if (updates.Count(u => u[0]) >= 3) enough.Set();
            };
            live.Start();
            Assert.True(enough.WaitOne(TimeSpan.FromSeconds(10)));
            live.Stop();

            lock (updates)
            {
                // Every end-of-frame update must have been forwarded, whatever the throttling does
                // to partial ones.
                Assert.All(updates.Where(u => u[0]), u => Assert.True(u[1]));
                // Partial updates come in pairs at once: after a forwarded one, the next is dropped.
                for (int i = 1; i < updates.Count; i++)
                    if (!updates[i][0] && !updates[i - 1][0] && updates[i - 1][1]) Assert.False(updates[i][1]);
                // At least one partial update must get through, so throttling never drops them
                // all.
                Assert.Contains(updates, u => !u[0] && u[1]);
            }
        }

        [Fact]
        public void LiveImagingFollowsTheCurrentBeamAndStops()
        {
            using var started = new StartedPlugin();
            var live = started.Plugin.LiveImagingSource;
            var running = new List<bool>();
            live.IsRunningChanged += (s, e) => running.Add(e.Data);
            live.Start();
            Assert.Equal(Acquiring, Source(BeamType.Electron).GetState());

            // Switching the current beam moves the live source to the ion beam: its focus and
            // focus limits now come from the ion working distance, the electron source goes idle
            // and the ion one acquires.
            started.Manager.CurrentBeamType = BeamType.Ion;
            Assert.Equal(Wd(started, BeamType.Ion), live.Focus.Meters, 12);
            Assert.Equal(started.Manager.GetWorkingDistanceLimits(BeamType.Ion).ToBase().Max, live.FocusLimits.Max);
            Assert.Equal(Idle, Source(BeamType.Electron).GetState());
            Assert.Equal(Acquiring, Source(BeamType.Ion).GetState());

            live.Stop();
            live.Start();
            live.Dispose();
            Assert.Equal(Idle, Source(BeamType.Ion).GetState());
            // Start gives true, the beam switch stops and restarts (false, true), Stop gives
            // false, Start true again, and Dispose ends with false: six changes in all.
            Assert.Equal(new[] { true, false, true, false, true, false }, running);
        }

        [Fact]
        public void FocusFollowsOnlyTheCurrentBeamAndStepsStayWithinLimits()
        {
            using var started = new StartedPlugin();
            var live = started.Plugin.LiveImagingSource;
            var sal = XtMicroscopeManager.SalMicroscope;
            // The ion working distance and limits change while the electron beam is current; focus
            // stays at the electron value 0.004 m with its 0.001 m minimum, so other beams are
            // ignored.
            started.Manager.SetWorkingDistance(this, BeamType.Ion, new T.Length(0.02));
            sal.Beams.IonBeam.WorkingDistance.LogicalLimits = new Limits<Q.Length>(new Q.Length(0.002), new Q.Length(0.03));
            Assert.Equal(0.004, live.Focus.Meters, 12);
            Assert.Equal(0.001, live.FocusLimits.Min.Meters, 12);

            started.Manager.SetWorkingDistance(this, BeamType.Electron, new T.Length(0.00105));
            sal.Beams.ElectronBeam.WorkingDistance.LogicalLimits = new Limits<Q.Length>(new Q.Length(0.001), new Q.Length(0.00108));
            Assert.Equal(0.00105, live.Focus.Meters, 12);
            Assert.Equal(0.00108, live.FocusLimits.Max.Meters, 12);

            // From 0.00105 m a 100 µm step down would reach 0.00095 m and is clamped to the 0.001
            // m minimum; the next step up would reach 0.0011 m and is clamped to the 0.00108 m
            // maximum.
            live.FocusStep = B.Length.FromMicrometers(100);
            Step(live, live.StepFocusDown);
            Assert.Equal(0.001, Wd(started, BeamType.Electron), 12);
            Step(live, live.StepFocusUp);
            Assert.Equal(0.00108, Wd(started, BeamType.Electron), 12);
        }

        [Fact]
        public void AutoFocusRunsUnderTheLockOnlyWhileRunningAndUnlocked()
        {
            using var started = new StartedPlugin();
            var live = started.Plugin.LiveImagingSource;
            var locks = started.Service<ISystemLockService>();
            started.Manager.SetWorkingDistance(this, BeamType.Electron, new T.Length(0.02));
            var focused = new ManualResetEvent(false);
            var lockedWhileFocusing = new List<bool>();
            started.Manager.WorkingDistanceChanged += (s, e) => { lockedWhileFocusing.Add(locks.IsLocked); focused.Set(); };

            live.AutoFocus();
            // Autofocus before Start does nothing, so no working distance change arrives within
            // 300 ms.
            Assert.False(focused.WaitOne(300));
            live.Start();
            using (locks.Lock(this))
            {
                // While another holder keeps the system lock, autofocus is refused even though
                // live imaging runs.
                live.AutoFocus();
                Assert.False(focused.WaitOne(300));
            }

            live.AutoFocus();
            Assert.True(focused.WaitOne(TimeSpan.FromSeconds(5)));
            // The simulated autofocus finds the surface at the configured 4 mm.
            Assert.Equal(0.004, Wd(started, BeamType.Electron), 12);
            // Exactly one working distance change arrived, and the system lock was held while it
            // happened, so the autofocus takes the lock itself.
            Assert.Equal(new[] { true }, lockedWhileFocusing);
        }
    }
}
