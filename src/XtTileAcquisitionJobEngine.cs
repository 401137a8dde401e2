/*
 * Runs tile-set acquisition jobs for a plugin's tile layers. It turns a layer and its cached
 * acquisition parameters into a tile set definition and hands that definition to a tile
 * acquisition engine on a thread-pool thread. Start checks the job, takes the layer lock and
 * validates axes, scan rotation and focus points. InternalStart then takes the system lock,
 * configures the beam and builds the definition, including the tile order for full jobs and the
 * beam resolution for previews. Events from the acquisition engine drive State, Progress and the
 * per-tile calls into the image data service. Setting State to Idle releases both locks, and the
 * stop, completion and error paths resume the paused live image source for preview jobs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;

using RENDARIO.Applications.Common.Utils;
using RENDARIO.Applications.Tiling.Framework;
using RENDARIO.Applications.Tiling.Interfaces;
using RENDARIO.Applications.GenericInterface;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Common.Manager.Composition;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;

using Rendario.Common.Metadata;
using Rendario.Imaging.AdornedImage;
using Rendario.Logging;
using Rendario.TileAcquisition.SalEngine;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using ScanMode = Rendario.Applications.SAL.ScanMode;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
	/// <summary>
	/// Implements the very basic job engine marshalling the application capabilities.
	/// </summary>
    public class XtTileAcquisitionJobEngine : IJobEngine, IDisposable
    {
        /// <summary>
        /// Fixed identity returned by EngineGuid; it is static, so every instance of this engine
        /// reports the same value.
        /// </summary>
        private static readonly Guid engineGuid = new Guid("{62D50587-C71E-4CFC-B69C-984CF753C85E}");
        public Guid EngineGuid
        {
            get { return engineGuid; }
        }
        /// <summary>
        /// Composite format string with five indexed numeric fields, each zero-padded to its own
        /// digit count. It becomes the ImageFilenameFormat of every tile set, and the constructor
        /// replaces it when a non-empty TileFilenamePattern app setting exists.
        /// </summary>
        private const string DefaultFilenamePattern = "Tile_{0:D3}-{1:D3}-{2:D2}_{3:D1}-{4:D3}";
        private readonly string filenamePattern = DefaultFilenamePattern;

        /// <summary>
        /// Layer of the job being run, looked up by guid in Start. The tile event handlers read its
        /// Guid and Tiles, so it must be set before the acquisition engine raises tile events.
        /// </summary>
        private Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayer JobTileLayer { get; set; }

        private const string LogOriginator = "XtTileAcquisitionJobEngine";

        #region Private Fields

        private readonly ITileAcquisition tileAcquisition;
	    private readonly IImageDataService imageDataService;
        /// <summary>
        /// Maps a tile layer to its acquisition parameters. CheckScanRotation, InternalStart and
        /// the preview branch of TileAcquired all read it for the job's layer.
        /// </summary>
        private readonly ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache;
	    private readonly IConfigurationProvider configProvider;
	    private readonly ISystemLockService systemLockService;
	    private readonly ILayersManagerService layerManagerService;
	    private readonly ILayerLockService layerLockService;
	    private readonly IXtMicroscopeManager microscopeManager;
	    private readonly XtTileLayerManager tileLayerManager;
	    private readonly IMicroscope salMicroscope;
	    private readonly IMessageService msgService;
	    private XtAppSettings xtAppSettings;

        /// <summary>
        /// Layer lock, taken in Start with a five-second wait, and system lock, taken in
        /// InternalStart. TryDisposeJobLocks releases both only once State is Idle; Dispose
        /// releases them in any state.
        /// </summary>
        IDisposable currentJobLock = null;
        IDisposable microscopeLock = null;

        /// <summary>
        /// totalTiles is the TileMap count fixed just before Run, and completedTiles counts tiles
        /// whose channel 0 has arrived. Progress is completedTiles divided by totalTiles.
        /// </summary>
        private int totalTiles;
        private int completedTiles;

        /// <summary>
        /// One-based "row,column" text of the tile in progress. TileStart writes it and
        /// CurrentActivityDescriptionChanged inserts it into the activity text.
        /// </summary>
        private string currentTile;
        private IPluginDescriptor pluginDescriptor;

        string currentActivityDescription = string.Empty;
        
        /// <summary>
        /// Set by Start. Its runtime type, preview or full tile set, selects the branch taken in
        /// InternalStart, TileAcquired and PopActiveDataSource.
        /// </summary>
        XtAcquistionJobBase currentJob;

        #endregion Private Fields

        /// <summary>
        /// Resolves the shared services from the factory, creates the acquisition engine and
        /// subscribes to all of its events before any job can run. The SAL microscope comes from
        /// the static XtMicroscopeManager property, not from the injected manager.
        /// </summary>
        public XtTileAcquisitionJobEngine(
            IServiceFactory serviceFactory,
            IXtMicroscopeManager microscopeManager,
            XtTileLayerManager tileLayerManager, 
            XtAppSettings xtAppSettings, IPluginDescriptor pluginDescriptor, ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.tileLayerDataCache = tileLayerDataCache;
            this.configProvider = serviceFactory.GetService<IConfigurationProvider>();
            this.imageDataService = serviceFactory.GetService<IImageDataService>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.layerManagerService = serviceFactory.GetService<ILayersManagerService>();
            this.layerLockService = serviceFactory.GetService<ILayerLockService>();
            this.msgService = serviceFactory.GetService<IMessageService>();
            this.microscopeManager = microscopeManager;
            this.xtAppSettings = xtAppSettings;
            this.tileLayerManager = tileLayerManager;
            this.salMicroscope = XtMicroscopeManager.SalMicroscope;
            this.Progress = 0;
            // CreateTileAcquisition calls the virtual TileAcquisitionEngineType, so an override in
            // a derived class runs here before that class's own constructor body has executed.
            this.tileAcquisition = CreateTileAcquisition();
            this.tileAcquisition.Started += tileAcquisition_Started;
            this.tileAcquisition.TileAcquisitionStateChanged += tileAcquisition_TileAcquisitionStateChanged;
            this.tileAcquisition.CurrentActivityDescriptionChanged += tileAcquisition_CurrentActivityDescriptionChanged;
            this.tileAcquisition.TileStart += tileAcquisition_TileStart;
            this.tileAcquisition.TileAcquired += tileAcquisition_TileAcquired;
            this.tileAcquisition.TileFinish += tileAcquisition_TileFinish;
            this.tileAcquisition.TileError += tileAcquisition_TileError;
            this.tileAcquisition.Stopped += tileAcquisition_Stopped;
            this.tileAcquisition.Completed += tileAcquisition_Completed;
            this.tileAcquisition.StageRotationCalibrationChanged += tileAcquisition_StageRotationCalibrationChanged;

            // Connection and lock changes only re-raise CanStartChanged; CanStart itself is
            // recomputed on every read.
            microscopeManager.IsConnectedChanged += MicroscopeManager_IsConnectedChanged;
            this.systemLockService.IsLockedChanged += MicroscopeManager_IsLockedChanged;

            // A missing or empty setting keeps the default pattern; any other value replaces it
            // unchecked.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["TileFilenamePattern"]))
            {
                this.filenamePattern = ConfigurationManager.AppSettings["TileFilenamePattern"];
            }
        }

        /// <summary>
        /// Uses the service-backed acquisition when the static flag is set. Otherwise the factory
        /// builds an engine of the type given by TileAcquisitionEngineType.
        /// </summary>
        private ITileAcquisition CreateTileAcquisition()
        {
            if (XtMicroscopeManager.UseTileAcquisitionService)
            {
                return new ServiceTileAcquisition();
            }
            return TileAcquisitionEngineFactory.CreateTileAcquisitionEngine(TileAcquisitionEngineType());
        }

        /// <summary>
        /// Derived engines override this to pick another acquisition engine type. The base
        /// CreateTileSetDefinition uses the same type, so the definition and the factory-built
        /// engine stay matched.
        /// </summary>
        protected virtual Type TileAcquisitionEngineType()
        {
            return typeof(TileAcquisitionSalEngine);
        }

        protected virtual TileSetDefinition CreateTileSetDefinition(ITileLayer jobTileLayer)
        {
            return new TileSetDefinition(TileAcquisitionEngineType());
        }

        void tileAcquisition_Started(object sender, EventArgs e)
        {
            // The engine's Started event is what moves the job from Starting to Active; Start
            // itself only reaches Starting.
            State = JobState.Active;
        }

        void tileAcquisition_TileAcquisitionStateChanged(object sender, StateChangedEventArgs e)
        {
        }

        void tileAcquisition_CurrentActivityDescriptionChanged(object sender, ActivityDescriptionChangedEventArgs e)
        {
            // The engine's description is used as a format string whose {0} receives the current
            // tile text. For example, "Acquiring {0}" during engine row 0, column 2 becomes
            // "Acquiring 1,3".
            this.CurrentActivityDescription = string.Format(e.ActivityDescription, currentTile);
        }

        void tileAcquisition_TileStart(object sender, TileStartEventArgs e)
        {
            // Engine indices are zero-based and the display text is one-based: row 0, column 2
            // gives "1,3".
            this.currentTile = string.Format("{0},{1}", e.Row + 1, e.Column + 1);

            var tileData = this.JobTileLayer.Tiles[(int)e.Column, (int)e.Row];
            
            this.imageDataService.TileStarted(this.JobTileLayer.Guid, (int)e.Row, (int)e.Column);

            // Progress does not change when a tile starts, so ProgressChanged is raised directly
            // to let listeners refresh for the new tile.
            this.OnProgressChanged();
        }

        void tileAcquisition_TileFinish(object sender, TileFinishEventArgs e)
        {
            this.imageDataService.TileFinished(this.JobTileLayer.Guid, (int)e.Row, (int)e.Column);
            this.OnProgressChanged();
        }

        void tileAcquisition_TileAcquired(object sender, TileAcquiredEventArgs e)
        {
            try
            {
                // Only channel 0 counts, so a tile delivered on three channels adds one tile, not
                // three. Example: with totalTiles 4, the second tile's channel 0 makes
                // completedTiles 2 and Progress 0.5.
                if (e.ChannelIndex == 0)
                {
                    this.completedTiles++;
                }
                Progress = (double)completedTiles / totalTiles;
                // Preview tiles go into the project as preview images placed at the current stage
                // position and HFW, grouped by the job's beam type or the current one. Full-job
                // tiles are recorded against the layer at their row, column and channel.
                if (currentJob is XtPreviewTileJob)
                {
                    XtAcquisitionParameters jobParameters =
                        this.tileLayerDataCache.GetParameters(this.JobTileLayer);

                    BeamType beamType = jobParameters.BeamType ?? this.microscopeManager.CurrentBeamType;
                    imageDataService.AddPreviewImageToProject(e.Filename, XtPreviewJobEngine.GetPreviewGroupDescriptor(beamType), this.microscopeManager.CurrentStagePosition, this.microscopeManager.Hfw);
                }
                else
                {
                    this.imageDataService.TileAcquired(e.Filename, this.JobTileLayer.Guid, (int)e.Row, (int)e.Column,
                        0, e.ChannelIndex, 0, false, null);
                }
            }
            catch (Exception ex)
            {
                // On failure the engine reports the error, goes Idle, which releases both locks,
                // and then rethrows the exception to the event source.
                Log.WriteException("Exception caught in tileAcquisition_TileComplete", "InternalError", LogOriginator, ex);
                
                this.OnError(ex);
                this.State = JobState.Idle;
                throw;
            }
        }

        void tileAcquisition_TileError(object sender, TileErrorEventArgs e)
        {
            Log.WriteException("Tile acquisition error.", "InternalError", LogOriginator, e.Exception);

            Exception ex = e.Exception;

            // Walks the InnerException chain and reports the first ApplicationException whose
            // Source equals "BigSnapshotCommon". Without such an exception, the outer exception is
            // reported.
            for (Exception innerException = e.Exception; innerException != null; innerException = innerException.InnerException)
            {
                if (innerException is ApplicationException && innerException.Source != null
                    && innerException.Source.Equals("BigSnapshotCommon"))
                {
                    ex = innerException;
                    break;
                }
            }

            // State goes Idle before Error is raised, so the locks are already released when Error
            // listeners run.
            this.State = JobState.Idle;
            this.OnError(ex);
        }

        void tileAcquisition_Stopped(object sender, EventArgs e)
        {
            // Idle first releases the locks, then OnStopped resumes a paused preview source and
            // raises Stopped.
            State = JobState.Idle;
            this.OnStopped();
        }

        void tileAcquisition_Completed(object sender, EventArgs e)
        {
            // Same order as for a stop: locks released through Idle, then the data source and
            // Completed listeners.
            State = JobState.Idle;
            this.OnCompleted();
        }

        void tileAcquisition_StageRotationCalibrationChanged(object sender, StageRotationCalibrationChangedEventArgs e)
        {
            ((IXtScanRotation)microscopeManager).StageRotationCalibrated = e.CalibrationIsSet;
        }

        void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            this.UpdateCanStart();
        }

        void MicroscopeManager_IsLockedChanged(object sender, EventArgs e)
        {
            this.UpdateCanStart();
        }

		/// <summary>
		/// Returns true, if the engine supports to start the specified job.
		/// </summary>
		/// <param name="job">The job to be started.</param>
		/// <returns>True, if the engine supports to start the specified job.</returns>
		public bool CanServeJob(IJob job)
        {
            // Only the two Xt job types qualify, and a null job fails the type test. The job's
            // layer must exist in the layers manager and belong to this plugin; otherwise Start
            // throws ArgumentException.
            bool servesJob = job is XtPreviewTileJob || job is XtTileSetAcquistionJob;
            ITileLayer theTileLayer = null;
            if (servesJob)
            {
                XtAcquistionJobBase xtJob = (XtAcquistionJobBase) job;
                theTileLayer = (ITileLayer)this.layerManagerService.FindLayer(xtJob.TileLayerGuid);
            }
           
            return servesJob && theTileLayer != null && theTileLayer.PluginGuid == this.pluginDescriptor.PluginGuid;
        }

        /// <summary>
        /// Gets the job currently executed by the engine.
        /// </summary>
        public IJob CurrentJob
        {
            get { return currentJob; }
        }

        public bool CanStart
        {
            // Needs a connected microscope. A system lock blocks starting unless it is the lock
            // this engine took in InternalStart, so the engine's own running job does not make
            // CanStart false.
            get { return microscopeManager != null && microscopeManager.IsConnected && (!systemLockService.IsLocked || microscopeLock != null); }
        }
        public event EventHandler CanStartChanged;
        public void OnCanStartChanged()
        {
            if (CanStartChanged != null)
            {
                CanStartChanged(this, EventArgs.Empty);
            }
        }
        private void UpdateCanStart()
        {
            // Raises the event without comparing old and new values, so listeners may be told even
            // when CanStart did not change.
            OnCanStartChanged();
        }

		/// <summary>
		/// Initializes execution of the specified job. If the engine is able to serve the specified job,
		/// the job execution will start immediately.
		/// </summary>
		/// <param name="job">The job to be executed by the engine.</param>
		/// <exception cref="ArgumentException">Thrown when the engine is not able to serve the specified job. 
		/// The exception will be also thrown if such job is a null reference.</exception>
		/// <exception cref="NotSupportedException">Thrown when the job execution is not supported in the
		/// current state of the engine (eg. if the engine is busy).</exception>
        public void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.");
            }

            // Casting with as is safe here because CanServeJob has already restricted the job to
            // the two XtAcquistionJobBase types.
            this.currentJob = job as XtAcquistionJobBase;
            this.JobTileLayer = (ITileLayer) this.layerManagerService.FindLayer(this.currentJob.TileLayerGuid);
            try
            {
                // Any failure of the wait, including a timeout, is replaced by a TimeoutException
                // naming the layer, so the original exception is not passed on.
                this.currentJobLock = this.layerLockService[this.currentJob.TileLayerGuid].WaitForLock(TimeSpan.FromSeconds(5.0));
            }
            catch
            {
                throw new TimeoutException("Cannot obtain exclusive lock for layer " + JobTileLayer.DisplayName);
            }

            // The checks below run after the layer lock is taken. A failing axis or scan-rotation
            // check releases that lock, then throws.
            StageAxisMask axesMask;
            bool axesAreAvailable = this.tileLayerManager.CheckAxes(this.JobTileLayer, out axesMask);

            if (!axesAreAvailable)
            {
                this.TryDisposeJobLocks();
                throw new Exception("The tile set cannot be acquired. Some axes required for the acquisition are locked or not available.");
            }

            bool scanRotationIsSet = this.tileLayerManager.CheckScanRotation(this.JobTileLayer);

            if (!scanRotationIsSet)
            {
                this.TryDisposeJobLocks();
                throw new Exception(string.Format("The tile set cannot be acquired. It requires the scan rotation angle {0}°. The angle cannot be set.", JobTileLayer.ScanRotation.Degrees));
            }

            // Missing focus points show a message and end the job as stopped, not as an error, so
            // Error is not raised.
            bool isWdPointSet = this.tileLayerManager.IsWDPointSets(this.JobTileLayer);

            if (!isWdPointSet)
            {

                Log.Write("One or more interpolated focus points has not been set.", LogSeverity.Normal);

                this.msgService.ShowMessage("One or more interpolated focus points has not been set.", "Job failed");
                this.TryDisposeJobLocks();
                OnStopped();
                return;
            }

            // A scan rotation warning that the user declines ends the job the same way.
            if (!this.CheckScanRotation(job))
            {
                this.TryDisposeJobLocks();
                OnStopped();
                return;
            }

            // State and Progress are reset on the caller's thread. The remaining work runs on a
            // pool thread, so Start returns before acquisition begins.
            State = JobState.Starting;
            Progress = 0;

            CurrentActivityDescription = "Initializing...";
            
            ThreadPool.QueueUserWorkItem(InternalStart);
        }


        /// <summary>
        /// Reads the scan rotation of the job's beam, or of the current beam when the parameters
        /// name none. The absolute value in degrees is compared with the warning bound, so −30° and
        /// 30° are treated alike. Above the bound, Warning listeners decide whether to continue;
        /// any job that is not XtAcquistionJobBase returns false.
        /// </summary>
        private bool CheckScanRotation(IJob job)
        {
            XtAcquistionJobBase theJob = job as XtAcquistionJobBase;
            if (theJob == null)
            {
                return false;
            }

            ITileLayer theTileLayer = (ITileLayer) this.layerManagerService.FindLayer(theJob.TileLayerGuid);
            
            XtAcquisitionParameters jobParameters =
                       this.tileLayerDataCache.GetParameters(theTileLayer);

            BeamType beamType = jobParameters.BeamType ?? this.microscopeManager.CurrentBeamType;
            Angle angle = this.microscopeManager.GetScanRotation(beamType);
            double angleDegrees = angle.GetValue(AngleUnit.Degrees);
            if (Math.Abs(angleDegrees) > XtMicroscopeManager.ScanRotationWarningBounds)
            {
                bool canContinue;
                OnWarning(String.Format("Scan rotation is too high ({0})", angle.ToString()), out canContinue);
                return canContinue;
            }
            return true;
        }

        /// <summary>
        /// Holds the image source that was acquiring when the job began. It is null when none was
        /// acquiring.
        /// </summary>
        IImageDataSource activeDataSource;

        /// <summary>
        /// Stops live acquisition before the tile engine runs and keeps the source only if it was
        /// acquiring. A source in any other state is dropped, so it is never restarted later.
        /// </summary>
        public void PushActiveDataSource()
        {
            activeDataSource = salMicroscope.Imaging.ImageDataSourceManager.GetActiveImageDataSource();
            if (activeDataSource.GetState() != ImageDataSourceState.Acquiring)
            {
                activeDataSource = null;
                return;
            }
            activeDataSource.StopAcquiring();
        }

        public void PopActiveDataSource()
        {
            // Restarts acquisition only after preview jobs. After a full tile set the live source
            // stays stopped.
            if (activeDataSource != null && currentJob is XtPreviewTileJob)
            {
                activeDataSource.StartAcquiring();
            }
        }

        /// <summary>
        /// Runs on a pool thread. Any exception while building the definition or starting Run is
        /// logged and raised as Error, and then State goes Idle, which releases both locks.
        /// </summary>
        void InternalStart(object o)
        {
            try
            {

                // The system lock is taken here, after Start's checks passed. Holding it keeps
                // CanStart true for this engine.
                this.microscopeLock = this.systemLockService.Lock(this);

                XtAcquisitionParameters jobParameters =
                    this.tileLayerDataCache.GetParameters(this.JobTileLayer);

                BeamType beamType = jobParameters.BeamType ?? this.microscopeManager.CurrentBeamType;

                var beam = salMicroscope.Beams[beamType];

                beam.Scanning.ScanMode.Mode = ScanMode.Tv;
               
                TileSetDefinition tileSetDefinition = this.CreateTileSetDefinition(JobTileLayer);
                string tempFolder = Path.GetTempPath();
              
                // The beam type resolves the same way as in CheckScanRotation: the parameter's
                // beam if set, else the current one. The stage rotation calibration offset is read
                // for that beam.
                tileSetDefinition.BeamType = jobParameters.BeamType ?? this.microscopeManager.CurrentBeamType;
                tileSetDefinition.ScanRotationOffsets = ((XtMicroscopeManager)this.microscopeManager).GetStageRotationCalibrationOffset(tileSetDefinition.BeamType).ToRendarioType();

                // Comparing with true makes a null setting count as disabled.
                tileSetDefinition.AutoContrastBrightness = jobParameters.AutoContrastBrightnessEnabled == true;
                tileSetDefinition.AutoFocus = jobParameters.WorkingDistanceOption == WorkingDistanceOption.Auto;
                tileSetDefinition.InitialAutoFocus = jobParameters.WorkingDistanceOption == WorkingDistanceOption.InitialAuto;
                tileSetDefinition.AutoStigmation = jobParameters.StigOption == StigOptions.Auto;
                tileSetDefinition.InitialAutoStigmation = jobParameters.StigOption == StigOptions.InitialAuto;
                // An explicit stigmation value is used only when one is present; the same
                // condition later fills BeamStigmation.
                tileSetDefinition.UseExplicitStigmationValue = jobParameters.StigOption == StigOptions.Explicit && jobParameters.BeamStigmation != null;
                tileSetDefinition.Columns = (uint)JobTileLayer.Columns;
                tileSetDefinition.Rows = (uint)JobTileLayer.Rows;

                
                // Get the offset from the stage briefly since we know we are positioned at the origin
                // We will use this offset to correct the origin point so that after acquisition we can set
                // the stage back to the origin without needing offset correction
                Length xOffset, yOffset;
                this.microscopeManager.GetPositionCorrection(out xOffset, out yOffset);
                var tileLayerOrigin = this.JobTileLayer.Origin;
                tileSetDefinition.TileOrigin = new Position(tileLayerOrigin.X + xOffset, tileLayerOrigin.Y + yOffset, JobTileLayer.Origin.Z, JobTileLayer.Origin.R, JobTileLayer.Origin.AT, JobTileLayer.Origin.BT).ToSalPosition();

                tileSetDefinition.ScanRotation = JobTileLayer.ScanRotation.ToRendarioType();
                // The tile map starts empty and is filled below, either from the preview job's
                // tiles or by ComputeAcquisitionOrder.
                tileSetDefinition.AcquireAllTiles = false;
                tileSetDefinition.TileMap = new List<Point>();
                // The lens mode is passed only when the settings allow changing it and the
                // parameters carry a value; otherwise the definition leaves it unset.
                if (xtAppSettings.CanChangeLensMode)
                {
                    if (jobParameters.LensMode.HasValue)
                    {
                        tileSetDefinition.LensMode = jobParameters.LensMode.Value.ToString();
                    }

                }
                this.PushActiveDataSource();
                if (currentJob is XtPreviewTileJob)
                {
                    tileSetDefinition.IsPreview = true;
                    XtPreviewTileJob job = currentJob as XtPreviewTileJob;
                    // Preview tiles are copied in the order the job lists them, with no
                    // reordering.
                    foreach(Point p in job.Tiles)
                    {
                        tileSetDefinition.TileMap.Add(p);
                    }

                    // Default preview resolution, used when the matching preview settings entry
                    // has no ScanResolution.
                    ScanResolution previewResolution = new ScanResolution(1024, 884);

                    XtAcquisitionParameters previewParameters = new XtAcquisitionParameters();
                    // Takes the first preview settings entry whose beam type matches the beam of
                    // the job; without one, the empty parameters keep the defaults.
                    foreach(XtAcquisitionParameters p in xtAppSettings.PreviewSettings)
                    {
                        if (p.BeamType == beamType)
                        {
                            previewParameters = p;
                            break;
                        }
                    }

                    if (previewParameters.ScanResolution.HasValue)
                    {
                        previewResolution = previewParameters.ScanResolution.Value;
                    }

                    // Square tiles use a square beam resolution built from the preview width, kept
                    // only if it is 512, 1024 or 2048 and set to 512 otherwise. For example, the
                    // default 1024 x 884 gives 1024 x 1024, and a width of 800 gives 512 x 512.
                    if (JobTileLayer.TilePixelWidth == JobTileLayer.TilePixelHeight)
                    {
                        int size = previewResolution.Width;
                        switch(size)
                        {
                            case 512:
                            case 1024:
                            case 2048:
                                break;
                            default:
                                size = 512;
                                break;
                        }

                        tileSetDefinition.BeamResolution = new ScanResolution(size, size);
                    }
                    else if (!AspectRatioEquals(new ScanResolution(JobTileLayer.TilePixelWidth, JobTileLayer.TilePixelHeight), previewResolution))
                    {
                        // A 0 x 0 start makes bestSize 0, so the first candidate with a matching
                        // aspect ratio is always taken.
                        ScanResolution bestResolution = new ScanResolution(0, 0);
                        int bestSize = bestResolution.Width * bestResolution.Height;
                        int desiredSize = previewResolution.Width * previewResolution.Height;
                        // Searches the beam's available resolutions with the tile's aspect ratio
                        // for the one whose pixel count is closest to the preview's. Ties go to
                        // the later candidate because of <=. Example: tiles 1536 x 1024 and
                        // preview 1024 x 884 (905,216 px); candidate 768 x 512 is 512,000 away and
                        // 1536 x 1024 is 667,648 away, so 768 x 512 wins.
                        foreach (var candidate in microscopeManager.GetAvailableResolutions(tileSetDefinition.BeamType))
                        {
                            if (AspectRatioEquals(new ScanResolution(JobTileLayer.TilePixelWidth, JobTileLayer.TilePixelHeight), candidate))
                            {
                                int candidateSize = candidate.Width * candidate.Height;
                                if (bestSize == 0 || Math.Abs(candidateSize - desiredSize) <= Math.Abs(bestSize - desiredSize))
                                {
                                    bestResolution = candidate;
                                    bestSize = bestResolution.Width * bestResolution.Height;
                                }
                            }
                        }
                        // When no candidate matched the ratio, the result stays 0 x 0 and the
                        // preview resolution is used unchanged.
                        if (bestResolution.Width > 0 && bestResolution.Height > 0)
                        {
                            tileSetDefinition.BeamResolution = bestResolution;
                        }
                        else
                        {
                            tileSetDefinition.BeamResolution = previewResolution;
                        }
                    }
                    else
                    {
                        // Non-square tiles whose aspect ratio already equals the preview's use the
                        // preview resolution as is.
                        tileSetDefinition.BeamResolution = previewResolution;
                    }
                    // Frames default to 1 when the preview entry has none, and the dwell time is
                    // copied from the preview entry as it stands.
                    tileSetDefinition.NumberOfFrames = previewParameters.NumberOfFrames.HasValue ? previewParameters.NumberOfFrames.Value : 1; 
                    tileSetDefinition.DwellTime = previewParameters.DwellTime;
                }
                else
                {
                    tileSetDefinition.IsPreview = false;
                    // Full jobs get the queued tiles in the order set by the parameters.
                    ComputeAcquisitionOrder(this.JobTileLayer, jobParameters, tileSetDefinition);
                    // Full jobs scan at exactly the tile pixel size, with no resolution matching.
                    tileSetDefinition.BeamResolution = new ScanResolution(this.JobTileLayer.TilePixelWidth, this.JobTileLayer.TilePixelHeight);
                    tileSetDefinition.NumberOfFrames = jobParameters.NumberOfFrames.HasValue ? jobParameters.NumberOfFrames.Value : 1;
                    // Without a dwell time in the parameters, the microscope's current dwell time
                    // for the beam is used.
                    tileSetDefinition.DwellTime = jobParameters.DwellTime ?? this.microscopeManager.GetDwellTime(tileSetDefinition.BeamType);
                }
                // Missing line integration or scan interlacing values default to 1.
                tileSetDefinition.LineIntegration = (uint)(jobParameters.LineIntegration.HasValue ? (int)jobParameters.LineIntegration.Value : 1);
                tileSetDefinition.ScanInterlacing = (uint)(jobParameters.ScanInterlacing.HasValue ? (int)jobParameters.ScanInterlacing.Value : 1);
                tileSetDefinition.HorizontalFieldWidth = JobTileLayer.TileHfw.ToRendarioType();
                tileSetDefinition.InterpolateWorkingDistance = jobParameters.WorkingDistanceOption == WorkingDistanceOption.WdInterpolated;

                // Interpolation reference points are copied only when the option is WdInterpolated
                // and the interpolation data exist.
                if (tileSetDefinition.InterpolateWorkingDistance && jobParameters.WdInterpolationData != null)
                {
                    tileSetDefinition.InterpolationReferencePositon1 = jobParameters.WdInterpolationData.StageLocation1;
                    tileSetDefinition.InterpolationReferencePositon2 = jobParameters.WdInterpolationData.StageLocation2;
                    tileSetDefinition.InterpolationReferencePositon3 = jobParameters.WdInterpolationData.StageLocation3;
                    tileSetDefinition.InterpolationReferenceWD1 = jobParameters.WdInterpolationData.WorkingDistance1;
                    tileSetDefinition.InterpolationReferenceWD2 = jobParameters.WdInterpolationData.WorkingDistance2;
                    tileSetDefinition.InterpolationReferenceWD3 = jobParameters.WdInterpolationData.WorkingDistance3;
                }

                // An unset or Default option passes no working distance. Any other option,
                // including the auto and interpolated ones, passes FixedWorkingDistance.
                if (!jobParameters.WorkingDistanceOption.HasValue || jobParameters.WorkingDistanceOption == WorkingDistanceOption.Default)
                {
                    tileSetDefinition.WorkingDistance = null;
                }
                else
                {
                    tileSetDefinition.WorkingDistance = jobParameters.FixedWorkingDistance;
                }
                tileSetDefinition.WorkingDistanceUseDegauss = xtAppSettings.WorkingDistanceUseDegauss;
                // Converts the setting in seconds to ticks: 0.5 s times 10,000,000 ticks per
                // second gives 5,000,000 ticks.
                tileSetDefinition.StageSettleDelay = new TimeSpan((long)(TimeSpan.TicksPerSecond * xtAppSettings.StageSettleDelay));
                tileSetDefinition.OverlapVertical = this.JobTileLayer.VerticalOverlap.ToRendarioPercentage();
                tileSetDefinition.OverlapHorizontal = this.JobTileLayer.HorizontalOverlap.ToRendarioPercentage();
                tileSetDefinition.ColorDepth = JobTileLayer.PixelFormat.BitsPerPixel;
               
                tileSetDefinition.BeamCurrent = jobParameters.BeamCurrent;
                tileSetDefinition.BeamHighVoltage = jobParameters.BeamHighVoltage;
                if (jobParameters.StigOption == StigOptions.Explicit && jobParameters.BeamStigmation != null)
                {
                    tileSetDefinition.BeamStigmation = new PointVolt(
                        jobParameters.BeamStigmation.Value.X,
                        jobParameters.BeamStigmation.Value.Y,
                        VoltUnit.Volts);
                }
                // Only enabled quads are passed, each as its index paired with its detector.
                var quads = new List<Tuple<int, Detector>>();
                foreach (QuadDefinition q in jobParameters.Quads)
                {
                    if (q.Enabled)
                    {
                        quads.Add(new Tuple<int, Detector>(q.QuadIndex, q.Detector));
                    }
                }
                tileSetDefinition.Quads = quads;

                XtUtils.RefreshChannels(JobTileLayer, jobParameters, microscopeManager);

                // Tilt correction settings are copied only when the parameters carry them;
                // otherwise the definition keeps its own values.
                if (jobParameters.BeamTiltCorrection != null)
                {
                    tileSetDefinition.BeamTiltCorrectionOn = jobParameters.BeamTiltCorrection.Enabled;
                    tileSetDefinition.BeamTiltCorrectionAngle =
                        jobParameters.BeamTiltCorrection.TiltCorrectionAngle;
                    tileSetDefinition.BeamPreTiltCorrectionAngle =
                        jobParameters.BeamTiltCorrection.PreTiltCorrectionAngle;
                }

                // GDI acquisitions copy the GDI parameters into the definition and set the layer's
                // ReferenceChannelIndex to −1.
                if (jobParameters.AcquisitionType == AcquisitionType.Gdi)
                {
                    tileSetDefinition.IsGdiAcquisition = true;
                    tileSetDefinition.GdiAssemblyPath = jobParameters.GdiParameters.AssemblyPath;
                    tileSetDefinition.GdiProjectGuid = jobParameters.GdiParameters.ProjectGuid;
                    tileSetDefinition.GdiProjectName = jobParameters.GdiParameters.ProjectName;
                    tileSetDefinition.GdiCustomParameters = jobParameters.GdiParameters.CustomParameters;

                    JobTileLayer.ReferenceChannelIndex = -1;
                }
                
                tileSetDefinition.ImageFilenameFormat = this.filenamePattern;

                // The tile count is taken after the map is filled, so Progress covers exactly the
                // tiles in the map.
                this.totalTiles = tileSetDefinition.TileMap.Count;
                this.completedTiles = 0;
                // The microscope is switched to the definition's beam. ApplyTileSetDefinition runs
                // only for full jobs, and previews skip it.
                microscopeManager.CurrentBeamType = tileSetDefinition.BeamType;
                if (!(currentJob is XtPreviewTileJob))
                {
                    microscopeManager.ApplyTileSetDefinition(this, this.JobTileLayer);
                }

                // Run receives the system temp folder and this plugin's project folder. Completion
                // and failures come back through the subscribed events.
                this.tileAcquisition.Run(tileSetDefinition, tempFolder, this.configProvider.GetPluginProjectFolder(this.pluginDescriptor.PluginGuid));
            }
            catch (Exception exception)
            {
                Log.WriteException("Exception caught in XtTileAcquisitionJobEngine.InternalStart", "InternalError", LogOriginator, exception);
                this.OnError(exception);
                State = JobState.Idle;
            }
        }

        /// <summary>
        /// Appends a (column, row) point for each queued tile in the order chosen by
        /// AcquisitionOrder. Tiles that are not queued are skipped, but the points of the others
        /// keep their grid positions. Tiles is indexed [column, row] throughout.
        /// </summary>
        internal static void ComputeAcquisitionOrder(ITileLayer jobTileLayer, XtAcquisitionParameters parameters, TileSetDefinition tileSet)
        {
            switch (parameters.AcquisitionOrder)
            {
                // Serpentine alternates direction per row. With 3 x 3 queued tiles:
                // (0,0)(1,0)(2,0), then (2,1)(1,1)(0,1), then (0,2)(1,2)(2,2).
                case AcquisitionOrder.Serpentine:
                    for (int row = 0; row < jobTileLayer.Rows; row++)
                    {
                        for (int col = 0; col < jobTileLayer.Columns; col++)
                        {
                            if (jobTileLayer.Tiles[col, row].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(col, row));
                            }
                        }
                        // The row is advanced inside the loop for the backward pass, and the
                        // loop's own increment moves past it. With an odd row count, the break
                        // ends the walk after the last forward row.
                        row++;
                        if (row >= jobTileLayer.Rows)
                        {
                            break;
                        }
                        for (int col = ((int)jobTileLayer.Columns - 1); col >= 0; col--)
                        {
                            if (jobTileLayer.Tiles[col, row].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(col, row));
                            }
                        }
                    }
                    break;
                // Spiral walks the outer ring clockwise, then shrinks all four bounds by one and
                // repeats until they cross. Example with 3 rows and 3 columns: top row
                // (0,0)(1,0)(2,0), right column (2,1)(2,2), bottom row (1,2), left column
                // (0,2)(0,1), then the centre (1,1).
                case AcquisitionOrder.Spiral:
                    // With zero rows or columns, bottom or right starts at −1, so the loop never
                    // runs and nothing is added.
                    int top = 0;
                    int bottom = (int)jobTileLayer.Rows - 1;
                    int left = 0;
                    int right = (int)jobTileLayer.Columns - 1;
                    while (top <= bottom && left <= right)
                    {
                        for (int i = left; i <= right; i++)
                        {
                            if (jobTileLayer.Tiles[i, top].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(i, top));
                            }
                        }

                        // Runs below the top row down to the bottom row, so a single remaining
                        // column is walked to its end.
                        for (int i = top + 1; i <= bottom; i++)
                        {
                            if (jobTileLayer.Tiles[right, i].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(right, i));
                            }
                        }

                        // Starts left of the corner the right pass took. The top < bottom guard
                        // stops a single remaining row from being walked twice, once forward and
                        // once back.
                        for (int i = right - 1; i > left && top < bottom; i--)
                        {
                            if (jobTileLayer.Tiles[i, bottom].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(i, bottom));
                            }
                        }

                        // Climbs from the bottom-left corner, which the bottom pass skipped, up to
                        // just below the top row. The left < right guard stops a single remaining
                        // column from being walked a second time.
                        for (int i = bottom; i > top && left < right; i--)
                        {
                            if (jobTileLayer.Tiles[left, i].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(left, i));
                            }
                        }

                        top++;
                        bottom--;
                        left++;
                        right--;
                    }
 
                    break;

                default:
                    // Row-major order, left to right in every row. A 2 x 2 layer gives
                    // (0,0)(1,0)(0,1)(1,1).
                    for (int row = 0; row < jobTileLayer.Rows; row++)
                    {
                        for (int col = 0; col < jobTileLayer.Columns; col++)
                        {
                            if (jobTileLayer.Tiles[col, row].Queued)
                            {
                                tileSet.TileMap.Add(new System.Drawing.Point(col, row));
                            }
                        }
                    }
                    break;
            }
        }

        private bool AspectRatioEquals(ScanResolution resolution1, ScanResolution resolution2)
        {
            // Cross-multiplies instead of dividing, so no rounding occurs: 1536 x 1024 against 768
            // x 512 gives 786,432 on both sides. A 0 x 0 resolution compares equal to any
            // resolution.
            return resolution1.Width * resolution2.Height == resolution2.Width * resolution1.Height;
        }


        private static string LensModeToString(ElectronBeamLensMode? lensMode)
        {
            if (lensMode == null)
            {
                return "DoNotChange";
            }
            switch (lensMode.Value)
            {
                case ElectronBeamLensMode.FieldFree:
                    return "Field Free";
                case ElectronBeamLensMode.Edx:
                    return "EDX";
                case ElectronBeamLensMode.Immersion:
                    return "Immersion";
                default:
                    throw new ArgumentException("Unknown LensMode: " + lensMode.Value);
            }
        }

        public void Stop()
        {
            // Only requests the stop. The engine's Stopped event later sets Idle, which releases
            // the locks.
            State = JobState.Stopping;
            ThreadPool.QueueUserWorkItem(InternalStop);
        }

        private void InternalStop(object o)
        {
            this.tileAcquisition.Stop();
        }

        /// <summary>
        /// Gets a value indicating whether job cancelling is supported by the engine.
        /// </summary>
        public bool SupportsStop
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the job state of the engine.
        /// </summary>
        private JobState jobState;
        public JobState State
        {
            get { return jobState; }
            set
            {
                // Setting the same state again does nothing. Locks are released after the new
                // state is stored, so a move to Idle frees them before StateChanged listeners run.
                if (value != jobState)
                {
                    jobState = value;
                    TryDisposeJobLocks();
                    OnStateChanged();
                }
            }
        }

        void TryDisposeJobLocks()
        {
            // Releases locks only while the state is Idle. In any other state both locks stay
            // held.
            if (jobState == JobState.Idle)
            {
                if (currentJobLock != null)
                {
                    currentJobLock.Dispose();
                    currentJobLock = null;
                }
                if (microscopeLock != null)
                {
                    microscopeLock.Dispose();
                    microscopeLock = null;
                }
            }
        }

        /// <summary>
        /// Occurs when the job state is being changed.
        /// </summary>
        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            if (StateChanged != null)
                StateChanged(this, EventArgs.Empty);
        }

		/// <summary>
		/// Gets a value between 0.0 and 1.0 indicating the job progress. (Zero means that no part
		/// of the job has not been evaluated yet and 1.0 means that the job is completed.)
		/// </summary>
        private double progress;
        public double Progress
        {
            get { return progress; }
            private set
            {
                // Raises ProgressChanged only on a real change of value; TileStart and TileFinish
                // raise it directly instead.
                if (progress != value)
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when the progress of the current job is changed.
        /// </summary>
        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            if (ProgressChanged != null)
                ProgressChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the engine processing of the job is stopped by a call to the Stop method.
        /// </summary>
        public event EventHandler Stopped;

        private void OnStopped()
        {
            // Stopped, Completed and Error paths each call PopActiveDataSource before notifying
            // listeners.
            this.PopActiveDataSource();
            if (Stopped != null)
            {
                Stopped(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when the engine processing of the job is complete.
        /// </summary>
        public event EventHandler Completed;

        private void OnCompleted()
        {
            this.PopActiveDataSource();
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the description of the current activity.
        /// </summary>
        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            private set 
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when the associated description is changed.
        /// </summary>
        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            if (CurrentActivityDescriptionChanged!=null)
                CurrentActivityDescriptionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when there is a warning, the output is paused, and the user needs to decide how to continue.
        /// </summary>
        public event EventHandler<WarningEventArgs> Warning;

        private void OnWarning(string warningMessage, out bool canContinue)
        {
            // Handlers decide by setting CanContinue on the shared event args. With no handler
            // attached, the job continues.
            if (Warning != null)
            {
                var eventArgs = new WarningEventArgs(warningMessage);
                Warning(this, eventArgs);
                canContinue = eventArgs.CanContinue;
            }
            else
                canContinue = true;
        }

        /// <summary>
        /// Occurs when the engine processing of the job ends with an error.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        private void OnError(Exception ex)
        {
            // Resumes a paused preview source first, so listeners see the live image already
            // restored.
            this.PopActiveDataSource();
            if (Error != null)
            {
                Error(this, new ErrorEventArgs(ex));
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the acquisition first, then releases any locks still held, whatever the job
        /// state is, and leaves the services' events.
        /// </summary>
        public void Dispose()
        {
            if (this.tileAcquisition as IDisposable != null)
            {
                // dispose of the object in case there is a long term connection that needs closing
                IDisposable disposable = this.tileAcquisition as IDisposable;
                disposable.Dispose();
            }
            if (this.currentJobLock != null)
            {
                this.currentJobLock.Dispose();
                this.currentJobLock = null;
            }
            if (this.microscopeLock != null)
            {
                this.microscopeLock.Dispose();
                this.microscopeLock = null;
            }
            // Detaches from the microscope and lock services so their changes no longer raise
            // CanStartChanged on a disposed engine.
            this.microscopeManager.IsConnectedChanged -= MicroscopeManager_IsConnectedChanged;
            this.systemLockService.IsLockedChanged -= MicroscopeManager_IsLockedChanged;
        }

        #endregion
    }
}
