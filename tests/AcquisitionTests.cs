/*
 * Runs the plugin's tile acquisition end to end against the microscope interface. Each test starts
 * a fresh StartedPlugin, creates tile layers and asks the acquisition request service to queue
 * jobs on the job director. RunToEnd is the point where a test waits: it subscribes to
 * QueuedJobsChanged before starting, so assertions only run once the director reports no current
 * and no queued job. TilesAcquired must be attached before the request so that it records every
 * tile in the order taken. The assertions then check the stored images, the layer flags, the locks
 * and the microscope state that the enabled sleep actions leave behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.RetractableDevices;
using Rendario.Common.Metadata;
using Xunit;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
using QAngle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    /// <summary>Acquisition requests, tile set and preview tile acquisition, sleep actions (issue 10).</summary>
    public class AcquisitionTests
    {
        /// <summary>
        /// Creates the layer through the concrete layers manager under this plugin's GUID, so
        /// requests treat it as one of the plugin's own layers.
        /// </summary>
        private static TileLayer Layer(StartedPlugin s, string name, int columns, int rows)
        {
            var layer = ((LayersManagerService)s.Service<ILayersManagerService>()).CreateTileLayer(s.Plugin.PluginGuid, name, columns, rows);
            // Tests that need other tile sizes overwrite these after this call.
            layer.TilePixelWidth = layer.TilePixelHeight = 256; // quick to simulate
            return layer;
        }

        /// <summary>
        /// Returns the per-layer parameters that the job later reads, so setting properties on the
        /// returned object configures how that layer is acquired.
        /// </summary>
        private static XtAcquisitionParameters Params(StartedPlugin s, ITileLayer layer)
        {
            return (XtAcquisitionParameters)s.Service<IConfigurationProvider>().GetLayerData(s.Plugin.PluginGuid, layer.Guid);
        }

        private static JobDirector Director(StartedPlugin s) { return (JobDirector)s.Service<IJobDirector>(); }

        /// <summary>
        /// Tests write target and actual values here directly to steer the acquisition, and read
        /// them back to see what the sleep actions did.
        /// </summary>
        private static IMicroscope Sal { get { return Microscope.GetMicroscopeInterface(); } }

        /// <summary>Runs the action, waits until the director has nothing running or queued.</summary>
        private static void RunToEnd(StartedPlugin s, Action start)
        {
            var director = Director(s);
            // A manual reset event stays set, so an idle signal raised before WaitOne is still
            // seen.
            var idle = new ManualResetEvent(false);
            // Fires on every queue change, but sets idle only when nothing is running and nothing
            // is queued, which happens after the last job has finished.
            EventHandler onChange = (o, e) => { if (director.CurrentJob == null && director.QueuedJobs.Count == 0) idle.Set(); };
            // Subscribing before start() means even a job that ends at once is noticed.
            director.QueuedJobsChanged += onChange;
            try
            {
                start();
                // The 60-second cap turns a hung engine into a failed assertion instead of a hung
                // test run.
                Assert.True(idle.WaitOne(TimeSpan.FromSeconds(60)), "the jobs did not end");
            }
            finally { director.QueuedJobsChanged -= onChange; }
        }

        private static void Request(StartedPlugin s, params Guid[] layers)
        {
            s.Service<IAcquisitionRequestService>().RequestAcquisition(layers);
        }

        /// <summary>The tiles the engine goes on to acquire, as "row,column" (1-based), in order.</summary>
        private static List<string> TilesAcquired(XtTileAcquisitionJobEngine engine)
        {
            // The handler fills the list while the engine runs, so callers read it only after
            // RunToEnd.
            var tiles = new List<string>();
            engine.CurrentActivityDescriptionChanged += (o, e) =>
            {
                // Substring(15) drops the "Acquiring tile " prefix and keeps, for example, "2,1"
                // for row 2, column 1.
                if (engine.CurrentActivityDescription.StartsWith("Acquiring tile")) tiles.Add(engine.CurrentActivityDescription.Substring(15));
            };
            return tiles;
        }

        /// <summary>
        /// This is the state that every finished, stopped or refused job must leave: the engine
        /// idle, the system lock free and the layer's own lock free.
        /// </summary>
        private static void AssertIdleAndUnlocked(StartedPlugin s, ITileLayer layer)
        {
            Assert.Equal(JobState.Idle, s.Plugin.TileAcquisitionJobEngine.State);
            Assert.False(s.Service<ISystemLockService>().IsLocked);
            Assert.False(s.Service<ILayerLockService>()[layer.Guid].IsLocked);
        }

        /// <summary>
        /// Open is 2 by 2 with one tile left out, Grid is 3 columns by 2 rows with two quads
        /// enabled, and both layers are requested together.
        /// </summary>
        [Fact]
        public void TwoRequestedLayersAreAcquiredInOrderThenTheEnabledSleepActionsRun()
        {
            using (var s = new StartedPlugin())
            {
                var settings = s.Plugin.AppSettings;
                settings.TurnOffBeamsWhenDone = true;
                settings.RetractDetectorsWhenDone = true;
                settings.MicroscopeSleepWhenDone = false;
                settings.PumpWhenDone = false;
                // With PumpWhenDone off, the vacuum staying at LoadLock at the end shows that no
                // pump step ran.
                Sal.Vacuum.Chamber.VacuumMode.TargetValue = VacuumMode.LoadLock;

                var open = Layer(s, "Open", 2, 2);
                // The tile skipped here is "1,2" in the recorded form (row 1, column 2), so Tiles
                // is indexed column first.
                open.Tiles[1, 0].Queued = false;
                var grid = Layer(s, "Grid", 3, 2);
                // Enabling two quads gives the grid two channels, which the image-count and
                // ChannelDefinitions checks rely on.
                Params(s, grid).AcquisitionOrder = AcquisitionOrder.Serpentine;
                Params(s, grid).Quads[0].Enabled = true;
                Params(s, grid).Quads[1].Enabled = true;

                var engine = s.Plugin.TileAcquisitionJobEngine;
                var jobs = new List<string>();
                var tiles = TilesAcquired(engine);
                // Completed job names show that the two layers ran in the order they were
                // requested.
                Director(s).JobCompleted += (o, e) => jobs.Add(e.Job.DisplayName);
                RunToEnd(s, () => Request(s, open.Guid, grid.Guid));

                Assert.Equal(new[] { "Acquire Open", "Acquire Grid" }, jobs);
                // Tiles are "row,column", 1-based; the grid walks serpentine.
                Assert.Equal(new[] { "1,1", "2,1", "2,2", "1,1", "1,2", "1,3", "2,3", "2,2", "2,1" }, tiles);
                // Progress reaches 1.0 once the last set has finished.
                Assert.Equal(1.0, engine.Progress);
                var images = (ImageDataService)s.Service<IImageDataService>();
                // Open contributes 3 tiles with one channel and Grid 6 tiles with two channels: 3
                // + 12 = 15 distinct files.
                Assert.Equal(3 + 6 * 2, images.TileImageFiles.Distinct().Count());
                // Each tile of a layer was imaged at its own stage position: no two are alike.
                var gridImages = images.TileImageFiles.Where(f => f.Contains(grid.Guid.ToString()) && f.Contains("_ch0_"));
                // Base64 only turns each file's bytes into a comparable string.
                Assert.Equal(6, gridImages.Select(f => Convert.ToBase64String(File.ReadAllBytes(f))).Distinct().Count());
                // Every stored file exists and lies under the project folder.
                Assert.All(images.TileImageFiles, f => Assert.True(File.Exists(f) && f.StartsWith(s.ProjectFolder)));
                // Both channels were stored for this grid tile.
                for (int channel = 0; channel < 2; channel++)
                    Assert.True(images.HasTileImage(grid.Guid, 1, 2, 0, channel, 0));
                Assert.Equal(2, grid.ChannelDefinitions.Count);
                // The unqueued tile stays unacquired while AllTilesAreAcquired is still true, so
                // that flag counts only queued tiles.
                Assert.False(open.Tiles[1, 0].Acquired);
                Assert.True(open.AllTilesAreAcquired && grid.AllTilesAreAcquired);
                AssertIdleAndUnlocked(s, grid);

                // TurnOffBeamsWhenDone switched off the target of both beams.
                Assert.False(Sal.Beams.ElectronBeam.BeamIsOn.TargetValue);
                Assert.False(Sal.Beams.IonBeam.BeamIsOn.TargetValue);
                // After retraction, exactly these two devices remain inserted, in device-list
                // order.
                var inserted = Sal.RetractableDevices.RetractableDeviceManager.DeviceList.Where(d => d.IsInserted.ActualValue).Select(d => d.DeviceType);
                Assert.Equal(new[] { RetractableDeviceType.CCDCamera, RetractableDeviceType.EDSDetector }, inserted.ToArray());
                // Sleep and pump were disabled, so the instrument is awake and the vacuum is
                // unchanged.
                Assert.False(Sal.Instrument.IsSleeping);
                Assert.Equal(VacuumMode.LoadLock, Sal.Vacuum.Chamber.VacuumMode.ActualValue);
            }
        }

        /// <summary>
        /// On 3 columns by 4 rows the spiral goes clockwise round the outer ring from the top left,
        /// ten tiles, and then takes the one-column inner ring top to bottom: "2,2", "3,2".
        /// </summary>
        [Fact]
        public void SpiralWalksEveryTileOfAOneColumnInnerRing()
        {
            using (var s = new StartedPlugin())
            {
                var layer = Layer(s, "Spiral", 3, 4);
                Params(s, layer).AcquisitionOrder = AcquisitionOrder.Spiral;
                var tiles = TilesAcquired(s.Plugin.TileAcquisitionJobEngine);
                RunToEnd(s, () => Request(s, layer.Guid));

                // Tiles are "row,column", 1-based.
                Assert.Equal(new[] { "1,1", "1,2", "1,3", "2,3", "3,3", "4,3", "4,2", "4,1", "3,1", "2,1", "2,2", "3,2" }, tiles);
                Assert.True(layer.AllTilesAreAcquired);
            }
        }

        /// <summary>
        /// Retraction is not enabled in this test, which is why every device is still inserted at
        /// the end.
        /// </summary>
        [Fact]
        public void SleepAndPumpRunWhenEnabled()
        {
            using (var s = new StartedPlugin())
            {
                s.Plugin.AppSettings.MicroscopeSleepWhenDone = true;
                s.Plugin.AppSettings.PumpWhenDone = true;
                // Starting from LoadLock makes the switch to HighVacuum visible.
                Sal.Vacuum.Chamber.VacuumMode.TargetValue = VacuumMode.LoadLock;
                var layer = Layer(s, "One", 1, 1);
                RunToEnd(s, () => Request(s, layer.Guid));

                Assert.True(Sal.Instrument.IsSleeping);
                Assert.Equal(VacuumMode.HighVacuum, Sal.Vacuum.Chamber.VacuumMode.ActualValue);
                Assert.True(Sal.RetractableDevices.RetractableDeviceManager.DeviceList.All(d => d.IsInserted.ActualValue));
            }
        }

        /// <summary>
        /// Only the plugin's own layer with queued tiles gets a job; the foreign layer, the fully
        /// unqueued layer and the unknown GUID are skipped.
        /// </summary>
        [Fact]
        public void RequestQueuesOneJobPerOwnOpenLayerWithItsDataSpace()
        {
            using (var s = new StartedPlugin())
            {
                var layer = Layer(s, "Mine", 3, 2);
                var foreign = Layer(s, "Foreign", 1, 1);
                // A different PluginGuid makes the layer belong to another plugin.
                foreign.PluginGuid = Guid.NewGuid();
                var done = Layer(s, "Done", 1, 1);
                done.Tiles[0, 0].Queued = false;

                // Held by someone else, the system lock keeps the engine from starting the jobs.
                var held = s.Service<ISystemLockService>().Lock(new object());
                Request(s, layer.Guid, foreign.Guid, done.Guid, Guid.NewGuid());
                // Asking again for a layer that is already queued adds no second job; Single below
                // checks this.
                Request(s, layer.Guid);
                var job = (XtTileSetAcquistionJob)Assert.Single(Director(s).QueuedJobs);
                Assert.Equal("Acquire Mine", job.DisplayName);
                Assert.Equal(layer.Guid, job.TileLayerGuid);
                long acquired, whole;
                // DataSpaceNeeded is the estimated size still to acquire: whole minus what is
                // already acquired.
                s.Plugin.TileLayerManager.EstimateDataSize(layer, out acquired, out whole);
                Assert.True(whole > 0);
                Assert.Equal(whole - acquired, job.DataSpaceNeeded);

                // Once the lock is released, the queued job starts by itself.
                RunToEnd(s, held.Dispose);
                Assert.True(layer.AllTilesAreAcquired);

                // A failure while handling the request is shown and nothing is queued.
                var broken = Layer(s, "Broken", 1, 1);
                // A null quad makes the request handling throw.
                Params(s, broken).Quads.Add(null);
                Request(s, broken.Guid);
                Assert.Empty(Director(s).QueuedJobs);
                // Single also proves that this failure is the only message shown in the test.
                var shown = ((MessageService)s.Service<IMessageService>()).Messages.Single();
                Assert.Equal("Acquisition Request Error", shown.Caption);
                Assert.StartsWith("Error occurred when handling a acquisition request in the XT Plugin.", shown.Message);
            }
        }

        /// <summary>
        /// With a set running, each further request asks a Yes/No/Cancel question: Cancel adds
        /// nothing, No appends the new job, and Yes replaces the waiting jobs while the running one
        /// stays listed.
        /// </summary>
        [Fact]
        public void WhileRunningWithAQueueTheAnswerDecides()
        {
            using (var s = new StartedPlugin())
            {
                var engine = s.Plugin.TileAcquisitionJobEngine;
                var active = new ManualResetEvent(false);
                engine.StateChanged += (o, e) => { if (engine.State == JobState.Active) active.Set(); };
                // With 25 tiles the set is still running while the later requests are made.
                var running = Layer(s, "Running", 5, 5);
                var waiting = Layer(s, "Waiting", 1, 1);
                var more = Layer(s, "More", 1, 1);
                var last = Layer(s, "Last", 1, 1);
                var messages = (MessageService)s.Service<IMessageService>();
                Func<string[]> queue = () => Director(s).QueuedJobs.Select(j => j.DisplayName).ToArray();

                Request(s, running.Guid, waiting.Guid);
                // The requests below must arrive while the engine is Active, or no question would
                // be asked.
                Assert.True(active.WaitOne(TimeSpan.FromSeconds(10)));
                messages.Answer = ShowMessageResult.Cancel;
                Request(s, more.Guid);
                Assert.Equal(new[] { "Acquire Running", "Acquire Waiting" }, queue());
                messages.Answer = ShowMessageResult.No;
                Request(s, more.Guid);
                Assert.Equal(new[] { "Acquire Running", "Acquire Waiting", "Acquire More" }, queue());
                messages.Answer = ShowMessageResult.Yes;
                Request(s, last.Guid);
                Assert.Equal(new[] { "Acquire Running", "Acquire Last" }, queue());
                // One question was asked for each of the three requests made while the set was
                // running.
                Assert.Equal(3, messages.Messages.Count(m => m.Buttons == ShowMessageButtons.YesNoCancel));

                // Stop ends the running set after its current tile; the queue goes on.
                RunToEnd(s, engine.Stop);
                // At least one of the 25 tiles was taken and the last one was not: the set stopped
                // part-way.
                Assert.InRange(running.Tiles.Count(t => t.Acquired), 1, 24);
                Assert.True(last.AllTilesAreAcquired);
                Assert.False(waiting.HasAcquiredTiles || more.HasAcquiredTiles);
                AssertIdleAndUnlocked(s, running);
            }
        }

        /// <summary>
        /// CanServeJob accepts only tile-set jobs for an existing layer of this plugin, and Start
        /// with any other job type throws ArgumentException.
        /// </summary>
        [Fact]
        public void StartRefusesForeignJobsAndSetsTheMicroscopeForbids()
        {
            using (var s = new StartedPlugin())
            {
                var engine = s.Plugin.TileAcquisitionJobEngine;
                var layer = Layer(s, "Layer", 2, 1);
                var foreign = Layer(s, "Foreign", 1, 1);
                foreign.PluginGuid = Guid.NewGuid();
                Assert.True(engine.CanServeJob(new XtTileSetAcquistionJob { TileLayerGuid = layer.Guid }));
                Assert.False(engine.CanServeJob(new XtTileSetAcquistionJob { TileLayerGuid = foreign.Guid }));
                Assert.False(engine.CanServeJob(new XtTileSetAcquistionJob { TileLayerGuid = Guid.NewGuid() }));
                Assert.False(engine.CanServeJob(new XtPreviewJob()));
                Assert.Throws<ArgumentException>(() => engine.Start(new XtPreviewJob()));

                var x = Sal.Positioning.PositioningOptions.UnavailableAxes;
                // Marking the X axis unavailable makes Start refuse; the axis is restored so the
                // later runs can move.
                x.ActualValue = StageAxisMask.X;
                var ex = Assert.ThrowsAny<Exception>(() => engine.Start(new XtTileSetAcquistionJob { TileLayerGuid = layer.Guid }));
                Assert.Contains("Some axes required for the acquisition are locked or not available", ex.Message);
                x.ActualValue = StageAxisMask.None;

                var rotated = Layer(s, "Rotated", 1, 1);
                // The layer asks for 30° while the beam's scan rotation cannot be controlled, so
                // Start refuses.
                rotated.ScanRotation = BaseAngle.FromDegrees(30);
                Sal.Beams.ElectronBeam.ScanRotation.IsControllable = false;
                ex = Assert.ThrowsAny<Exception>(() => engine.Start(new XtTileSetAcquistionJob { TileLayerGuid = rotated.Guid }));
                Assert.Contains("It requires the scan rotation angle 30°", ex.Message);
                Sal.Beams.ElectronBeam.ScanRotation.IsControllable = true;

                // A refused start leaves the layers free: asked again, the sets are acquired.
                RunToEnd(s, () => Request(s, layer.Guid, rotated.Guid));
                Assert.True(layer.AllTilesAreAcquired && rotated.AllTilesAreAcquired);

                // Without the layer lock the start gives up (after five seconds).
                using (s.Service<ILayerLockService>()[layer.Guid].WaitForLock(TimeSpan.Zero))
                    Assert.Throws<TimeoutException>(() => engine.Start(new XtTileSetAcquistionJob { TileLayerGuid = layer.Guid }));
            }
        }

        /// <summary>
        /// Interpolated working distance with empty interpolation data stops the job before any
        /// tile is taken, and the reason is shown.
        /// </summary>
        [Fact]
        public void MissingFocusPointsAndADeclinedRotationWarningStopTheJob()
        {
            using (var s = new StartedPlugin())
            {
                var engine = s.Plugin.TileAcquisitionJobEngine;
                var stopped = 0;
                engine.Stopped += (o, e) => stopped++;
                var layer = Layer(s, "Focus", 2, 1);
                Params(s, layer).WorkingDistanceOption = WorkingDistanceOption.WdInterpolation;
                Params(s, layer).WdInterpolationData = new WdInterpolationData();
                RunToEnd(s, () => Request(s, layer.Guid));
                Assert.Equal(1, stopped);
                Assert.False(layer.HasAcquiredTiles);
                Assert.Equal("One or more interpolated focus points has not been set.", ((MessageService)s.Service<IMessageService>()).Messages.Single().Message);
                AssertIdleAndUnlocked(s, layer);

                var rotated = Layer(s, "Rotated", 2, 1);
                // Sets the scan rotation one degree over the warning bound, converted from degrees
                // to radians.
                Sal.Beams.ElectronBeam.ScanRotation.TargetValue = new QAngle((XtMicroscopeManager.ScanRotationWarningBounds + 1) * Math.PI / 180);
                // The director asks the warning through the message service; No ends the job.
                var messages = (MessageService)s.Service<IMessageService>();
                Func<ShownMessage[]> warnings = () => messages.Messages.Where(m => m.Image == ShowMessageImage.Warning).ToArray();
                messages.Answer = ShowMessageResult.No;
                RunToEnd(s, () => Request(s, rotated.Guid));
                // The declined warning counts as the job's second stop.
                Assert.Equal(2, stopped);
                var warning = Assert.Single(warnings());
                Assert.StartsWith("Scan rotation is too high", warning.Message);
                Assert.Equal(ShowMessageButtons.YesNo, warning.Buttons);
                Assert.False(rotated.HasAcquiredTiles);
                AssertIdleAndUnlocked(s, rotated);

                messages.Answer = ShowMessageResult.Yes;
                RunToEnd(s, () => Request(s, rotated.Guid));
                // The second run showed exactly one more warning; answering Yes lets the set
                // complete.
                Assert.Equal(2, warnings().Length);
                Assert.True(rotated.AllTilesAreAcquired);
            }
        }

        /// <summary>
        /// An origin 5 m away makes the tile move fail with ArgumentOutOfRangeException, which is
        /// reported through Error, and the job ends with the locks freed.
        /// </summary>
        [Fact]
        public void ATileErrorEndsTheJobWithErrorAndFreesTheLocks()
        {
            using (var s = new StartedPlugin())
            {
                var errors = new List<Exception>();
                var failed = new SemaphoreSlim(0);
                // The semaphore is released once per report, so each Wait below takes exactly one;
                // waiting after RunToEnd does not depend on the error being raised before the
                // director went idle.
                s.Plugin.TileAcquisitionJobEngine.Error += (o, e) => { errors.Add(e.GetException()); failed.Release(); };
                var layer = Layer(s, "Far away", 2, 1);
                layer.Origin = new BasePosition(BaseLength.FromMeters(5), BaseLength.FromMeters(5), layer.Origin.Z);
                RunToEnd(s, () => Request(s, layer.Guid));
                Assert.True(failed.Wait(TimeSpan.FromSeconds(5)));
                Assert.IsType<ArgumentOutOfRangeException>(Assert.Single(errors));
                Assert.False(layer.HasAcquiredTiles);
                AssertIdleAndUnlocked(s, layer);

                // A tile the project cannot store (a file stands where the layer's tile folder goes)
                // is reported once; the next layer is acquired.
                var blocked = Layer(s, "Blocked", 2, 1);
                var next = Layer(s, "Next", 2, 1);
                // A file named after the layer GUID sits where that layer's tile folder would be
                // created, so storing its tiles fails with an IOException.
                Directory.CreateDirectory(Path.Combine(s.ProjectFolder, "Tiles"));
                File.WriteAllText(Path.Combine(s.ProjectFolder, "Tiles", blocked.Guid.ToString()), "");
                RunToEnd(s, () => Request(s, blocked.Guid, next.Guid));
                Assert.True(failed.Wait(TimeSpan.FromSeconds(5)));
                Assert.IsAssignableFrom<IOException>(errors[1]);
                // Only one new error came from the blocked layer, and the queue went on to Next.
                Assert.Equal(2, errors.Count);
                Assert.True(next.AllTilesAreAcquired);
                AssertIdleAndUnlocked(s, blocked);
                AssertIdleAndUnlocked(s, next);
            }
        }

        [Fact]
        public void PreviewTilesUseThePreviewResolutionAndGoToThePreviewGroup()
        {
            using (var s = new StartedPlugin())
            {
                var images = (ImageDataService)s.Service<IImageDataService>();
                var live = Sal.Imaging.ImageDataSourceManager.GetActiveImageDataSource();
                var scanning = Sal.Beams.ElectronBeam.Scanning;
                // Queues a two-tile preview job directly and starts the director, bypassing the
                // request service.
                Action<ITileLayer> preview = layer => RunToEnd(s, () =>
                {
                    Director(s).QueueJob(new XtPreviewTileJob { TileLayerGuid = layer.Guid, Tiles = new List<Point> { new Point(1, 0), new Point(0, 1) } });
                    Director(s).TryStart();
                });

                // Not square, preview 1024 x 884: the available 3:2 resolution nearest its size.
                var wide = Layer(s, "Wide", 2, 2);
                wide.TilePixelWidth = 1536;
                wide.TilePixelHeight = 1024;
                // The live source is acquiring before the preview and still acquiring after it,
                // unlike after a full set.
                live.StartAcquiring();
                preview(wide);
                // 1536 by 1024 is 3:2, and 768 by 512 is the 3:2 resolution chosen.
                Assert.Equal(new ScanResolution(768, 512), scanning.Resolution);
                Assert.Equal(2, images.PreviewImages.Count);
                // All previews go to the electron preview group and no tile image files are
                // written.
                Assert.All(images.PreviewImages, p => Assert.Equal(XtPreviewJobEngine.GetPreviewGroupDescriptor(BeamType.Electron).Guid, p.PreviewGroup.Guid));
                Assert.Empty(images.TileImageFiles);
                Assert.Equal(ImageDataSourceState.Acquiring, live.GetState());

                // Square: a square of the preview width, 512 when that width is not 512, 1024 or 2048.
                var square = Layer(s, "Square", 2, 2);
                // A preview width of 1536 is not 512, 1024 or 2048, so the square preview falls
                // back to 512 by 512.
                s.Plugin.AppSettings.PreviewSettings.First(p => p.BeamType == BeamType.Electron).ScanResolution = new ScanResolution(1536, 1024);
                preview(square);
                Assert.Equal(new ScanResolution(512, 512), scanning.Resolution);
                // A width of 1024 is allowed, giving 1024 by 1024.
                s.Plugin.AppSettings.PreviewSettings.First(p => p.BeamType == BeamType.Electron).ScanResolution = new ScanResolution(1024, 884);
                preview(square);
                Assert.Equal(new ScanResolution(1024, 1024), scanning.Resolution);

                // No preview settings for the beam: the default preview resolution.
                s.Plugin.AppSettings.PreviewSettings.Remove(s.Plugin.AppSettings.PreviewSettings.First(p => p.BeamType == BeamType.Electron));
                preview(square);
                // Four preview runs of two tiles each give eight preview images.
                Assert.Equal(8, images.PreviewImages.Count);

                // A full set leaves the live source stopped.
                RunToEnd(s, () => Request(s, square.Guid));
                Assert.NotEqual(ImageDataSourceState.Acquiring, live.GetState());
            }
        }
    }
}
