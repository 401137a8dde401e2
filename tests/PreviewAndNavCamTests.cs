/*
 * Drives preview and NavCam acquisition jobs end to end through the job director against the
 * simulated microscope, then checks what reached the project and the microscope. Preview queues a
 * job, starts the director and blocks until JobCompleted. LastGrab reads back the last image
 * grabbed by a beam's quad source, which shows the resolution the engine used. The NavCam tests
 * watch GUID-named temporary .tif files around the import events to see that the intermediate file
 * is removed, even when the import fails. Sight position, live source state and HFW are sampled
 * from events to check what the engines change and restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Common.Metadata;
using Xunit;
using static Rendario.Applications.SAL.Imaging.ImageDataSourceState;
using B = Rendario.Applications.Perseus.Base.Types;
using T = Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class PreviewAndNavCamTests
    {
        private static IMicroscope Sal => XtMicroscopeManager.SalMicroscope;

        /// <summary>
        /// The cast reaches the concrete service's PreviewImages and NavigationImages lists.
        /// </summary>
        private static ImageDataService Images(StartedPlugin p) => (ImageDataService)p.Service<IImageDataService>();

        // Runs a preview job through the director and waits for its end.
        private static void Preview(StartedPlugin started, XtAcquisitionParameters parameters, B.Position? position = null)
        {
            var director = started.Service<IJobDirector>();
            var ended = new ManualResetEvent(false);
            // Subscribed before the job is queued and started, so a fast completion is not missed;
            // 30 seconds bounds the wait.
            director.JobCompleted += (s, e) => ended.Set();
            director.QueueJob(new XtPreviewJob { AcquisitionParameters = parameters, StagePosition = position });
            director.TryStart();
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)));
        }

        private static AdornedImage LastGrab(BeamType beam, int quad) => Sal.Imaging.ImageDataSourceManager.GetImageDataSource(beam, quad).GetImageCopy();

        [Fact]
        public void PreviewJobPutsItsImageIntoTheProject()
        {
            using var started = new StartedPlugin();
            // The stage position 1 mm, 2 mm and the 50 µm field width reappear on the stored
            // image, which the assertion compares in micrometers as 1000, 2000 and 50.
            Preview(started, (XtAcquisitionParameters)started.Manager.CreatePreviewParameters(B.Length.FromMicrometers(50)), new B.Position(B.Length.FromMillimeters(1), B.Length.FromMillimeters(2)));

            var image = Images(started).PreviewImages.Single();
            Assert.True(File.Exists(image.FilePath));
            Assert.Same(XtPreviewJobEngine.ElectronPreviewGroupDescriptor, image.PreviewGroup);
            Assert.Equal(new[] { 1000.0, 2000, 50 }, new[] { image.StagePosition.X, image.StagePosition.Y, image.Hfw }.Select(l => Math.Round(l.Value.Micrometers)));
        }

        [Fact]
        public void PreviewPausesLiveImagingZeroesBeamShiftAndRestoresAGivenHfw()
        {
            using var started = new StartedPlugin();
            var live = Sal.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(BeamType.Electron);
            started.Plugin.LiveImagingSource.Start();
            started.Manager.SetBeamShift(this, BeamType.Electron, new T.SizeLength(1e-6, 2e-6, T.LinearUnit.Meters));
            var duringMove = new List<ImageDataSourceState>();
            // Samples the electron live source state at each stage move, to see whether it was
            // paused during the move.
            Sal.Positioning.StageMoved += (s, e) => duringMove.Add(live.GetState());

            Preview(started, new XtAcquisitionParameters { Hfw = new T.Length(30e-6) }, new B.Position(B.Length.FromMillimeters(-3), null));

            // Exactly one stage move happened, with the live source idle during it; after the job
            // it is acquiring again.
            Assert.Equal(new[] { Idle }, duringMove.ToArray());
            Assert.Equal(Acquiring, live.GetState());
            // The job used a 30 µm field width, but the earlier 100 µm is back afterwards, and the
            // beam shift set before the job is now zero.
            Assert.Equal(100e-6, started.Manager.Hfw.Meters, 12);
            Assert.Equal(0.0, Sal.Beams.ElectronBeam.BeamShift.TargetValue.X.Value);

            // A failing grab (no image of zero height) still restores the width and the live source.
            Preview(started, new XtAcquisitionParameters { Hfw = new T.Length(30e-6), ScanResolution = new ScanResolution(1024, 0) });
            Assert.Equal(100e-6, started.Manager.Hfw.Meters, 12);
            Assert.Equal(Acquiring, live.GetState());
        }

        [Fact]
        public void PreviewResolutionComesFromTheJobElseThePreviewSettingsElseTheDefault()
        {
            using var started = new StartedPlugin();
            var ionSettings = started.Plugin.AppSettings.PreviewSettings.Single(p => p.BeamType == BeamType.Ion);
            ionSettings.ScanResolution = new ScanResolution(512, 512);

            // Resolution order: the job's own 768 x 512 wins over the settings' 512 x 512; the
            // next job has none and gets 512 from the settings; with the settings' resolution
            // cleared the engine falls back to the default, 1024 x 884.
            Preview(started, new XtAcquisitionParameters { BeamType = BeamType.Ion, ScanResolution = new ScanResolution(768, 512) });
            Assert.Equal(768, LastGrab(BeamType.Ion, 2).Width);
            Preview(started, new XtAcquisitionParameters { BeamType = BeamType.Ion });
            Assert.Equal(512, LastGrab(BeamType.Ion, 2).Height);
            ionSettings.ScanResolution = null;
            Preview(started, new XtAcquisitionParameters { BeamType = BeamType.Ion });
            Assert.Equal("1024x884 8 bit", LastGrab(BeamType.Ion, 2).ToString());

            // No job HFW: the field width stays; the idle live source is not started.
            Assert.Equal(200e-6, started.Manager.Hfw.Meters, 12);
            var image = Images(started).PreviewImages.Last();
            Assert.Same(XtPreviewJobEngine.IonPreviewGroupDescriptor, image.PreviewGroup);
            Assert.Equal(200e-6, image.Hfw.Meters, 12);
            Assert.Equal(Idle, Sal.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(BeamType.Ion).GetState());

            // No preview settings for the beam: the default.
            started.Plugin.AppSettings.PreviewSettings.Remove(ionSettings);
            Preview(started, new XtAcquisitionParameters { BeamType = BeamType.Ion });
            // Three earlier previews plus this one make four images, so a beam with no preview
            // settings entry still yields a preview.
            Assert.Equal(4, Images(started).PreviewImages.Count);
        }

        [Fact]
        public void PreviewCanStartFollowsConnectionAndSystemLock()
        {
            // Without a microscope connection the preview engine cannot start.
            using (var offline = new StartedPlugin(offline: true))
                Assert.False(offline.Plugin.PreviewJobEngine.CanStart);
            using var started = new StartedPlugin();
            var engine = started.Plugin.PreviewJobEngine;
            Assert.True(engine.CanStart);
            // Holding the system lock blocks starting; disposing the lock handle makes the engine
            // startable again.
            using (started.Service<ISystemLockService>().Lock(this))
                Assert.False(engine.CanStart);
            Assert.True(engine.CanStart);
        }

        private static string[] TempTifs()
        {
            // Only .tif files in the temp folder whose name parses as a GUID are counted, which
            // keeps other files there out of the comparison.
            return Directory.GetFiles(Path.GetTempPath(), "*.tif").Where(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out _)).ToArray();
        }

        // Grabs a NavCam image and waits for the end of its import; true when a temp .tif went away meanwhile.
        private static bool GrabNavCam(StartedPlugin started)
        {
            string[] atBegin = null, atEnd = null;
            var ended = new ManualResetEvent(false);
            var navCam = started.Plugin.NavCamManager;
            navCam.NavCamImportBegin += (s, e) => atBegin = TempTifs();
            navCam.NavCamImportEnd += (s, e) => { atEnd = TempTifs(); ended.Set(); };
            navCam.GrabNavCamImageAsync();
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(30)), "NavCam import did not end");
            // True when a GUID-named .tif present at import begin is gone at import end; files
            // appearing meanwhile do not count.
            return atBegin.Except(atEnd).Any();
        }

        [Fact]
        public void NavCamSnapshotIsImportedIntoTheProject()
        {
            using var started = new StartedPlugin();
            Assert.True(GrabNavCam(started));

            // A single navigation image is stored, with the NavCam display name and an existing
            // file.
            var image = Images(started).NavigationImages.Single();
            Assert.Equal("Rendario SimBeam 600 NavCam", image.DisplayName);
            Assert.True(File.Exists(image.FilePath));
        }

        [Fact]
        public void NavCamPreemptsGrabsItsQuadAndReturnsToTheBeam()
        {
            using var started = new StartedPlugin();
            var engine = started.Plugin.NavCamJobEngine;
            engine.QuadToAcquire = 2;
            var sights = new List<SightPosition>();
            // Records the sight position at every stage move, so the first entry shows the move to
            // the NavCam and the last the return.
            Sal.Positioning.StageMoved += (s, e) => sights.Add(Sal.Positioning.SightPositioning.GetCurrentSightPosition());
            var atCompletion = new List<object>();
            // Captured when the engine reports completion: its progress, its state and the latest
            // sight position.
            engine.Completed += (s, e) => atCompletion.AddRange(new object[] { engine.Progress, engine.State, sights.Last() });
            var ended = new List<IJob>();
            var bothEnded = new CountdownEvent(2);
            started.Service<IJobDirector>().JobCompleted += (s, e) => { ended.Add(e.Job); bothEnded.Signal(); };
            var preview = new XtPreviewJob { AcquisitionParameters = new XtAcquisitionParameters() };
            // The preview is only queued, not started, so the NavCam request has to run ahead of
            // it.
            started.Service<IJobDirector>().QueueJob(preview);

            started.Plugin.NavCamManager.GrabNavCamImageAsync();

            Assert.True(bothEnded.Wait(TimeSpan.FromSeconds(30)));
            // The NavCam job ends first and the queued preview second, so the NavCam job goes
            // before jobs already waiting.
            Assert.IsType<NavCamAcquisitionJob>(ended[0]);
            Assert.Same(preview, ended[1]);
            Assert.Equal(new object[] { 1.0, JobState.Idle, SightPosition.Beam }, atCompletion.ToArray());
            Assert.Equal(SightPosition.NavCam, sights[0]);
            // The grab used infrared quad 2 as set through QuadToAcquire, at 2048 x 1768 and 24
            // bits, over 5 frames as read from the source's last grab settings.
            Assert.Equal("2048x1768 24 bit", LastGrab(BeamType.Infrared, 2).ToString());
            Assert.Equal(5, ((ImageDataSource)Sal.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Infrared, 2)).LastGrabSettings.NumberOfFrames);
        }

        [Fact]
        public void ExternalNavCamStartsOnlyWhileVented()
        {
            using var started = new StartedPlugin();
            var engine = started.Plugin.NavCamJobEngine;
            Assert.True(engine.CanStart);
            // With an external NavCam the engine can start only in the load-lock vacuum mode; in
            // the simulator's current mode it refuses.
            started.Plugin.AppSettings.NavCamIsExternal = true;
            Assert.False(engine.CanStart);

            started.Plugin.NavCamManager.GrabNavCamImageAsync();
            var director = started.Service<IJobDirector>();
            // The request is still queued, but the director stays idle because the engine cannot
            // start.
            var job = director.QueuedJobs.Single();
            Assert.Equal(JobState.Idle, director.State);
            // Starting the engine directly fails with InvalidOperationException for its own job
            // type, and with ArgumentException for a preview job, which it does not accept.
            Assert.Throws<InvalidOperationException>(() => engine.Start(job));
            Assert.Throws<ArgumentException>(() => engine.Start(new XtPreviewJob()));
            // The refused job is removed so it is not left queued when CanStart turns true.
            director.ClearQueue();

            Sal.Vacuum.Chamber.VacuumMode.TargetValue = VacuumMode.LoadLock;
            Assert.True(engine.CanStart);
        }

        [Fact]
        public void NavCamFailuresEndTheJobAndTheImport()
        {
            using var started = new StartedPlugin();
            var engine = started.Plugin.NavCamJobEngine;
            var failed = new ManualResetEvent(false);
            var idle = new ManualResetEvent(false);
            engine.Error += (s, e) => failed.Set();
            engine.StateChanged += (s, e) => { if (engine.State == JobState.Idle) idle.Set(); };
            // Quad 9 makes the grab fail: the engine raises Error, then goes back to idle with
            // progress at zero.
            engine.QuadToAcquire = 9;
            started.Plugin.NavCamManager.GrabNavCamImageAsync();
            Assert.True(failed.WaitOne(TimeSpan.FromSeconds(30)));
            // The engine returns to idle right after raising Error.
            Assert.True(idle.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Equal(0.0, engine.Progress);

            // A file blocks the Navigation folder: the import fails, the temp file still goes.
            File.WriteAllText(Path.Combine(started.ProjectFolder, "Navigation"), "");
            engine.QuadToAcquire = 3;
            Assert.True(GrabNavCam(started));
            // The temporary file is still removed, yet no navigation image reaches the project.
            Assert.Empty(Images(started).NavigationImages);
        }
    }
}
