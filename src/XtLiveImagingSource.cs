/*
 * Connects the microscope manager and the SAL microscope to the live imaging interface. Start
 * takes the default image data source for the current beam type, subscribes to its frames and
 * starts acquiring. Incoming frames are throttled and raised again as NewFrameAvailable, and Stop
 * undoes the subscription and acquisition. Focus and FocusLimits follow the current beam type's
 * working distance through the manager's events, while focus steps and autofocus run on the thread
 * pool and only send requests to the hardware. Dispose stops acquisition and removes the three
 * manager subscriptions added by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.SAL.Imaging;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class XtLiveImagingSource : ILiveImagingSource, IDisposable
    {
        // Sync. objects
        private static object autoFocusLock = new object();

        // Services
        private readonly IXtMicroscopeManager microscopeManager;
        /// <summary>
        /// Taken from the static XtMicroscopeManager.SalMicroscope, not from the injected manager;
        /// both imaging and autofocus go through it.
        /// </summary>
        private readonly Rendario.Applications.SAL.IMicroscope salMicroscope;
        /// <summary>
        /// Gates AutoFocus: no autofocus is queued while the system is locked, and
        /// InternalAutoFocus holds the lock while autofocus starts.
        /// </summary>
        private readonly ISystemLockService systemLockService;

        // State
        private IImageDataSource currentImageDataSource;
        /// <summary>
        /// Starting at DateTime.MinValue means the first partial frame after construction always
        /// passes the throttle in the frame handler.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Partial-frame updates closer together than this are dropped, so at most about ten are
        /// forwarded per second; end-of-frame updates are not limited.
        /// </summary>
        private readonly TimeSpan minimumUpdateTime = TimeSpan.FromSeconds(0.1);

        /// <summary>
        /// The service factory must supply ISystemLockService. The manager keeps a reference to
        /// this instance through the three event subscriptions until Dispose removes them.
        /// </summary>
        public XtLiveImagingSource( IXtMicroscopeManager microscopeManager, Perseus.Plugin.Interfaces.IServiceFactory serviceFactory ) {
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();

            this.microscopeManager = microscopeManager;
            this.salMicroscope = XtMicroscopeManager.SalMicroscope;

            // Initialize Focus
            this.FocusStepChoices = new List<Base.Types.Length> { Base.Types.Length.FromMeters( 1e-6 ),
                Base.Types.Length.FromMeters( 5e-6 ), Base.Types.Length.FromMeters( 1e-5 ),
                Base.Types.Length.FromMeters( 2e-5 ), Base.Types.Length.FromMeters( 5e-5 ),
                Base.Types.Length.FromMeters( 1e-4 ) };

            // Defaults to the smallest choice, 1e-6 m; the choices go up to 1e-4 m.
            this.FocusStep = this.FocusStepChoices[0];

            // Both values are read for the beam type that is current at construction; later beam
            // changes re-read them in microscopeManager_CurrentBeamTypeChanged.
            this.Focus = microscopeManager.GetWorkingDistance( microscopeManager.CurrentBeamType ).ToBase();
            this.FocusLimits = microscopeManager.GetWorkingDistanceLimits( microscopeManager.CurrentBeamType ).ToBase();
            

            microscopeManager.CurrentBeamTypeChanged += this.microscopeManager_CurrentBeamTypeChanged;
            microscopeManager.WorkingDistanceLimitsChanged += this.microscopeManager_WorkingDistanceLimitsChanged;
            microscopeManager.WorkingDistanceChanged += this.microscopeManager_WorkingDistanceChanged;

        }

        /// <summary>
        /// The event's raw value is passed to FromMeters, so it is taken as meters.
        /// </summary>
        private void microscopeManager_WorkingDistanceChanged( object sender, BeamPropertyChangedEventArgs<Rendario.Types.Length> e ) {
            // Focus describes only the current beam, so working-distance changes for any other
            // beam type are ignored.
            if( this.microscopeManager.CurrentBeamType == e.BeamType )
                this.Focus = Base.Types.Length.FromMeters( e.Data.RawValue );
        }

        private void microscopeManager_WorkingDistanceLimitsChanged( object sender, LimitsChangeEventArgs<Rendario.Types.Length> e ) {
        
            // As with focus, limits reported for a beam other than the current one are ignored.
            if( this.microscopeManager.CurrentBeamType == e.BeamType )
                this.FocusLimits = e.Data.ToBase();
        }

        private void microscopeManager_CurrentBeamTypeChanged( object sender, EventArgs e ) {
            this.Focus = microscopeManager.GetWorkingDistance( microscopeManager.CurrentBeamType ).ToBase();
            this.FocusLimits = microscopeManager.GetWorkingDistanceLimits( microscopeManager.CurrentBeamType ).ToBase();

            // If already running, have to stop and start source to get the new image resolution
            if( this.IsRunning ) {
                // Start asks for the default data source of the now-current beam type, so a
                // restart moves acquisition to the new beam's source.
                this.Stop();
                this.Start();
            }
        }

        /// <summary>
        /// Perform object cleanup.
        /// </summary>
        public void Dispose() {
            // Stopping unsubscribes from the data source, so a disposed instance no longer
            // receives frames; the manager's events are left as well.
            if (this.IsRunning)
            {
                this.Stop();
            }
            this.microscopeManager.CurrentBeamTypeChanged -= this.microscopeManager_CurrentBeamTypeChanged;
            this.microscopeManager.WorkingDistanceLimitsChanged -= this.microscopeManager_WorkingDistanceLimitsChanged;
            this.microscopeManager.WorkingDistanceChanged -= this.microscopeManager_WorkingDistanceChanged;
        }

        #region Acquisition
        /// <summary>
        /// Starts live scanning.
        /// This function switches the SEM to scan mode and starts the acquisition of frames.
        /// </summary>
        public void Start() {
            try
            {
                // Subscribe to events
                this.currentImageDataSource = this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource( this.microscopeManager.CurrentBeamType );
                // Subscribing before StartAcquiring means frames raised once acquisition begins
                // already reach the handler.
                this.currentImageDataSource.LiveImageUpdate += currentImageDataSource_LiveImageUpdate;
                
                // Call SAL function to start
                this.currentImageDataSource.StartAcquiring();

                // Set IsRunning
                this.IsRunning = true;
            }
            catch( Exception e ) {
                // Failures are only logged; IsRunning stays false, so Stop and Dispose do nothing
                // afterward, and the frame handler is detached here.
                if( this.currentImageDataSource != null )
                    this.currentImageDataSource.LiveImageUpdate -= currentImageDataSource_LiveImageUpdate;
                Log.WriteException( "Error in XtLiveImagingSource.Start", "InternalError", "XtLiveImagingSource", e );
            }
        }

        /// <summary>
        /// Receives the new image frame event from the ImageDataSource class.
        /// 
        /// Update the UI with the event arguments from the EventHandler
        /// 
        /// </summary>
        /// <param name="sender">ImageDataSource class object.</param>
        /// <param name="e">LiveImageUpdateEventsArgs.</param>
        private void currentImageDataSource_LiveImageUpdate( object sender, LiveImageUpdateEventArgs e ) {
            // For example, if the last update was at 0 ms, a partial frame at 50 ms is dropped and
            // one at 120 ms is forwarded. An end-of-frame update is always forwarded and resets
            // the timer.
            if( e.IsEndOfFrame || DateTime.Now - this.lastUpdateTime >= this.minimumUpdateTime ) {
                this.lastUpdateTime = DateTime.Now;

                // Copying the delegate first keeps a subscriber that detaches between the null
                // check and the call from causing a null invocation.
                var handler = this.NewFrameAvailable;
                if( handler != null ) {
                    var args = new NewFrameAvailableEventArgs() {
                        PixelSize = new Size( e.Width, e.Height ),
                        Buffer = e.Buffer,
                        Stride = e.Stride,
                        PixelDepth = e.PixelDepth
                    };
                    // The frame's width and height become PixelSize; buffer, stride and pixel
                    // depth are passed on from the data source's event.
                    handler( this, args );
                }
            }
        }

        /// <summary>
        /// Stop live scanning.
        /// Stops acquiring on the current image data source.
        /// </summary>
        public void Stop() {
            try
            {
                // Stop is a no-op when not running, so a second Stop call or a Stop after a failed
                // Start does nothing.
                if (this.IsRunning)
                {
                    if (this.currentImageDataSource != null)
                    {
                        this.currentImageDataSource.StopAcquiring();
                        this.currentImageDataSource.LiveImageUpdate -= currentImageDataSource_LiveImageUpdate;
                        // Clearing the source makes the next Start fetch the default source again
                        // instead of reusing this one.
                        this.currentImageDataSource = null;
                    }
                    this.IsRunning = false;
                }
            }
            catch( Exception e ) {
                Log.WriteException( "Error in XtLiveImagingSource.Stop", "InternalError", "XtLiveImagingSource", e );
            }
        }

        #endregion

        #region ILiveImagingSource

        public event EventHandler<EventArgs<bool>> IsRunningChanged;

        bool isRunning;
        /// <summary>
        /// IsRunningChanged fires only on a real change of value, carrying the new value.
        /// </summary>
        public bool IsRunning {
            get {
                return this.isRunning;
            }
            private set {
                if( value != this.isRunning ) {
                    this.isRunning = value;
                    var handler = this.IsRunningChanged;
                    if( handler != null ) {
                        handler( this, new EventArgs<bool>( this.isRunning ) );
                    }
                }
            }
        }

        public event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        /// <summary>
        /// Used as the clamp range by StepFocusUp and StepFocusDown; the manager's limit events and
        /// beam changes update it.
        /// </summary>
        public Limits<Length> FocusLimits { get; set; }

        /// <summary>
        /// Focus is not changed here; only the request is queued. For example, with Focus at 9.995
        /// mm, a step of 1e-5 m and Max at 10 mm, 10.005 mm is clamped to 10 mm before it is sent.
        /// </summary>
        public void StepFocusUp() {
            Length newFocus = this.Focus + this.FocusStep;
            if( newFocus > this.FocusLimits.Max )
                newFocus = this.FocusLimits.Max;

            // Queuing keeps the calling thread free while the manager applies the working
            // distance.
            ThreadPool.QueueUserWorkItem( this.SetFocus, newFocus );
        }

        public void StepFocusDown() {
            // Mirror of StepFocusUp: the result is clamped to FocusLimits.Min rather than Max.
            Length newFocus = this.Focus - this.FocusStep;
            if( newFocus < this.FocusLimits.Min )
                newFocus = this.FocusLimits.Min;

            ThreadPool.QueueUserWorkItem( this.SetFocus, newFocus );
        }

        /// <summary>
        /// The queued state is the new focus length; it is passed to SetWorkingDistance in meters. A
        /// failure here is only logged.
        /// </summary>
        private void SetFocus( object o ) {
            try {
                //
                // EMS expects SetWorkingDistance() in meters!
                //
                double metersFocus = ((Length)o).Meters;

                // The request always targets the beam type current when the work item runs, which
                // may differ from the one current when the step was computed.
                this.microscopeManager.SetWorkingDistance( this, this.microscopeManager.CurrentBeamType, new Rendario.Types.Length( metersFocus ) );
            }
            catch( Exception exc ) {
                Log.WriteException( "Error in XtLiveImagingSource.SetFocus", "InternalError", "XtLiveImagingSource", exc );
            }
        }

        public IList<Length> FocusStepChoices { get; set; }

        /// <summary>
        /// Settable to any length; nothing checks it against FocusStepChoices.
        /// </summary>
        public Length FocusStep { get; set; }

        Length focus;
        public Length Focus {
            get {
                return this.focus;
            }
            // Private setter: Focus changes only through the manager's events or a beam-type
            // change, and FocusChanged fires only when the value differs.
            private set {
                if( value != this.focus ) {
                    this.focus = value;
                    this.OnFocusChanged();
                }
            }
        }

        public event EventHandler<EventArgs<Length>> FocusChanged;

        protected void OnFocusChanged() {
            var handler = this.FocusChanged;
            if( handler != null )
                handler( this, new EventArgs<Length>( this.focus ) );
        }

        /// <summary>
        /// Requests made while not running or while the system is locked are silently dropped.
        /// </summary>
        public void AutoFocus() {
			if (this.IsRunning && !systemLockService.IsLocked ) {
                ThreadPool.QueueUserWorkItem( this.InternalAutoFocus );
            }
        }

        private void InternalAutoFocus( object o ) {
            try {
                // autoFocusLock is static, so every instance passes the same lock object; the lock
                // is released when the using block ends, even if Start throws.
                using (systemLockService.Lock(autoFocusLock)) {
                    this.salMicroscope.AutoFunctions.Autofocus.Start( this.microscopeManager.CurrentBeamType );
                }
            }
            catch( Exception exc ) {
                Log.WriteException( "Error in XtLiveImagingSource.InternalAutoFocus", "InternalError", "XtLiveImagingSource", exc );
            }
        }

        double minPixelFloat;
        /// <summary>
        /// Stored only; setting a different value raises MinPixelFloatChanged, and the default is
        /// 0.
        /// </summary>
        public double MinPixelFloat {
            get {
                return this.minPixelFloat;
            }
            set {
                if( this.minPixelFloat != value ) {
                    this.minPixelFloat = value;
                    this.OnMinPixelFloatChanged();
                }
            }
        }

        public event EventHandler<EventArgs<double>> MinPixelFloatChanged;

        protected void OnMinPixelFloatChanged() {
            var handler = this.MinPixelFloatChanged;
            if ( handler != null )
			    handler( this, new EventArgs<double>( this.MinPixelFloat ) );
        }

        /// <summary>
        /// Default upper bound is 1, so the initial float range is 0 to 1.
        /// </summary>
        double maxPixelFloat = 1;
        public double MaxPixelFloat {
            get {
                return this.maxPixelFloat;
            }
            set {
                if( this.maxPixelFloat != value ) {
                    this.maxPixelFloat = value;
                    this.OnMaxPixelFloatChanged();
                }
            }
        }

        public event EventHandler<EventArgs<double>> MaxPixelFloatChanged;

        protected void OnMaxPixelFloatChanged() {
            var handler = this.MaxPixelFloatChanged;
            if( handler != null )
                handler( this, new EventArgs<double>( this.MaxPixelFloat ) );
        }

        /// <summary>
        /// Starts equal to DefaultGamma.
        /// </summary>
        double gamma = 1;
        public double Gamma {
            get {
                return this.gamma;
            }
            set {
                if( this.gamma != value ) {
                    this.gamma = value;
                    this.OnGammaChanged();
                }
            }
        }

        public event EventHandler<EventArgs<double>> GammaChanged;

        protected void OnGammaChanged() {
            var handler = this.GammaChanged;
            if( handler != null )
			    handler( this, new EventArgs<double>( this.Gamma ) );
        }

        public double DefaultGamma {
            get {
                return 1.0;
            }
        }

        public event EventHandler<EventArgs<double>> DefaultGammaChanged;

        protected void OnDefaultGammaChanged() {
            var handler = this.DefaultGammaChanged;
            if( handler != null )
			    handler( this, new EventArgs<double>( this.DefaultGamma ) );
        }

        /// <summary>
        /// Moving within the image is not offered by this source; every call throws.
        /// </summary>
        public void MoveWithinImage( Point pixel ) {
            throw new NotSupportedException();
        }

        #endregion

    }
}
