/*
 * Runs one Nav-Cam image acquisition as an IJobEngine job. Start validates the job and the
 * microscope state, marks the job Running and queues GrabNavCamThread on the thread pool. The
 * worker holds the system lock, picks the widest infrared scan resolution, switches the sight
 * position to IR, grabs a frame-averaged image from the chosen quadrant detector and saves it as a
 * temporary TIFF. It then restores the previous beam type. On success it sets Progress to 1, goes
 * Idle and raises Completed; on failure it logs, raises Error and goes Idle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging.AdornedImage;
using Rendario.Imaging.IO;
using Rendario.Logging;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Serves only NavCamAcquisitionJob instances and cannot be stopped once a job is running.
    /// </summary>
    public class XtNavCamAcquisitionJobEngine : IJobEngine
    {
        public Guid EngineGuid
        {
            get
            {
                // Backed by a static readonly field, so every instance reports the same engine id.
                return XtNavCamAcquisitionJobEngine.engineGuid;
            }
        }

        public XtNavCamAcquisitionJobEngine(IXtMicroscopeManager microscopeManager, XtAppSettings xtAppSettings, IServiceFactory serviceFactory)
        {            
            // Defaults to quadrant 3; the worker reads this when it runs, so a change must happen
            // before Start to affect that job.
            QuadToAcquire = 3;
            this.xtAppSettings = xtAppSettings;
            this.microscopeManager = microscopeManager;
            // Taken from the static XtMicroscopeManager.SalMicroscope, not from the injected
            // microscopeManager instance.
            this.salMicroscope = XtMicroscopeManager.SalMicroscope;
            this.dispatcherService = serviceFactory.GetService<IDispatcherService>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
        }

        public event EventHandler<NavCamImageAvailableEventArgs> ImageAvailable;

        private void OnImageAvailable(string filename)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a NullReferenceException.
            EventHandler<NavCamImageAvailableEventArgs> handler = ImageAvailable;
            if (handler != null)
                handler(this, new NavCamImageAvailableEventArgs() {ImageFilename = filename});
        }

        #region Implementation of IJobEngine

        public bool CanServeJob(IJob job)
        {
            return job is NavCamAcquisitionJob;
        }

        public IJob CurrentJob { get { return currentJob; } }
        /// <summary>
        /// Start checks the same condition again, because the microscope state can change between
        /// reading CanStart and calling Start.
        /// </summary>
        public bool CanStart { get { return microscopeManager.ProperStateForNavCam(); } }
        public event EventHandler CanStartChanged;

        public void OnCanStartChanged()
        {
            EventHandler handler = CanStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void Start(IJob job)
        {
            // precondition check
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.");
            }
            // The check is repeated here so a job never reaches the worker while
            // ProperStateForNavCam is false.
            if (!microscopeManager.ProperStateForNavCam())
            {
                throw new InvalidOperationException("External NavCam is not accessible while under vacuum.");
            }
            // The 'as' cast cannot give null here, because CanServeJob has already confirmed the
            // type.
            currentJob = job as NavCamAcquisitionJob;
            Progress = 0;
            // State and Progress are set on the caller's thread before the work is queued, so
            // listeners see Running before the worker can set Idle.
            State = JobState.Running;
            ThreadPool.QueueUserWorkItem(GrabNavCamThread);
        }

        public void Stop()
        {
            // SupportsStop is false, so callers must check it before calling Stop.
            throw new NotSupportedException();
        }

        public bool SupportsStop { get { return false; } }
        public JobState State
        {
            get
            {
                return jobState;
            }
            private set
            {
                // StateChanged fires only on an actual change; setting Idle while already Idle
                // raises nothing.
                if (value != jobState)
                {
                    jobState = value;
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            EventHandler handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double Progress
        {
            get { return progress; }
            private set
            {
                // this implementation does not post progress updates, only 0 and 1
                progress = value;
                // Unlike State, this raises ProgressChanged on every assignment, even when the
                // value is unchanged.
                OnProgressChanged();
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            EventHandler handler = ProgressChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;
        private void OnStopped()
        {
            EventHandler handler = Stopped;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public event EventHandler Completed;

        private void OnCompleted()
        {
            EventHandler handler = Completed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string CurrentActivityDescription { get { return "Acquiring Nav-Cam image..."; } }
        public event EventHandler CurrentActivityDescriptionChanged;
        private void OnCurrentActivityDescriptionChanged()
        {
            EventHandler handler = CurrentActivityDescriptionChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public event EventHandler<WarningEventArgs> Warning;

        private void OnWarning(string warningMessage, out bool canContinue)
        {
            var handler = Warning;
            if (handler != null)
            {
                WarningEventArgs e = new WarningEventArgs(warningMessage);
                handler(this, e);
                // A handler can veto continuation through CanContinue; with no subscribers the
                // result defaults to true.
                canContinue = e.CanContinue;
            }
            else
                canContinue = true;
        }

        public event EventHandler<ErrorEventArgs> Error;
        private void OnError(Exception ex)
        {
            var handler = Error;
            if (handler != null)
            {
                // With no subscribers the exception is only logged by the caller and reaches no
                // listener.
                handler(this, new ErrorEventArgs(ex));
            }
        }

        public int QuadToAcquire { get; set; }
        #endregion

        #region private
        private void GrabNavCamThread(object obj)
        {
            try
            {
                // The lock covers the whole sequence, including restoring the sight position, and
                // is released when the using block ends, even on an exception.
                using (systemLockService.Lock(this))
                {
                    // Starting at 0x0 lets any listed resolution with a positive width win; e.g.
                    // from 1024x884 and 2048x1768 the loop keeps 2048x1768. On equal widths the
                    // first is kept. If the beam is available but lists no resolutions, 0x0
                    // remains.
                    ScanResolution highResResolution = new ScanResolution(0,0);
                    if (salMicroscope.Beams.InfraredBeam.Scanning.IsAvailable == true)
                    {
                        foreach (var resolution in salMicroscope.Beams.InfraredBeam.Scanning.Resolutions)
                        {
                            if (resolution.Width > highResResolution.Width)
                                highResResolution = resolution;
                        }
                    }
                    else
                        highResResolution = new ScanResolution(2048, 1768);
                    // Five frames at 24-bit colour depth, with the dwell time given as Time(1.0).
                    var grabSettings = new ImageGrabSettings { ScanResolution = highResResolution, ColorDepth = 24, DwellTime = new Time(1.0), NumberOfFrames = 5 };
                    // The current beam type is captured before switching to IR so it can be
                    // restored after the save, or after a failed step.
                    BeamType prevBeamType = microscopeManager.CurrentBeamType;
                    // This call sits outside the inner try, so if it throws the finally does not
                    // run and control goes to the outer catch.
                    microscopeManager.EnsureSightPosition(BeamType.IR);
                    try
                    {
                        // The same QuadToAcquire value selects both the attached detector and the
                        // data source, so they refer to the same quadrant.
                        salMicroscope.Imaging.DetectorManager.AttachDetector(BeamType.IR, DetectorType.Quadrant, QuadToAcquire);
                        AdornedImage myImage = salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.IR, QuadToAcquire).GrabImage(grabSettings);
                        // A new GUID name makes collisions unlikely; the delete only removes a
                        // leftover file of the same name.
                        string tempFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
                        if (File.Exists(tempFilename)) File.Delete(tempFilename);
                        AdornedImageIO.Save(tempFilename, myImage);
                        // ImageAvailable is raised on the dispatcher from a separate task, so the
                        // worker does not wait for it, and no order with Completed is enforced.
                        Task.Factory.StartNew(() => dispatcherService.Invoke(new Action(() => OnImageAvailable(tempFilename))));
                    }
                    finally
                    {
                        // Restores the beam type captured before the switch, whether the grab and
                        // save succeeded or threw.
                        microscopeManager.EnsureSightPosition(prevBeamType);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure in locking, grabbing, saving or restoring ends here; Progress is not
                // set to 1 and Completed is not raised.
                Log.WriteException("Exception while acquiring navcam image", "InternalError", "XtNavCamAcquisitionJobEngine", exception);
                OnError(exception);
                State = JobState.Idle;
                return;
            }
            // Reached only after the lock is released, so Completed listeners can start new work
            // that needs the lock.
            Progress = 1;
            State = JobState.Idle;
            OnCompleted();
        }
        #endregion

        private static readonly Guid engineGuid = new Guid("{DCB10E8C-C46A-4EF9-8C5E-6C4B4904C31F}");
        private readonly XtAppSettings xtAppSettings;
        private readonly IXtMicroscopeManager microscopeManager;
        private readonly IMicroscope salMicroscope;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        /// <summary>
        /// Set by Start and read through CurrentJob.
        /// </summary>
        private NavCamAcquisitionJob currentJob;
        private JobState jobState;
        private double progress;
    }
}
