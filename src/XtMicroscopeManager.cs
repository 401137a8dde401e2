/*
 * Connects to the instrument through the static SalMicroscope interface, tracks the connection
 * with two ten-second timers, and exposes beam, scanning, stage and imaging settings per beam
 * type. Values are converted between the instrument's quantity types (meters, seconds, radians)
 * and the application's unit types. The static constructor reads flags and tolerances from the
 * assembly's configuration file before any instance exists. The constructor probes the connection,
 * and when it is up, ConnectToMicroscope discovers the beams, picks the current beam and
 * subscribes to instrument change events, which are re-raised as this manager's events tagged with
 * their beam. Stage moves and image grabs hold the system lock for the caller's key, and an X/Y
 * correction is added to positions sent to the stage and subtracted from positions read back.
 */
namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
    using Rendario.Applications.SAL;
    using Rendario.Applications.SAL.Configuration;
    using Rendario.Applications.SAL.Imaging;
    using Rendario.Applications.SAL.Infrastructure;
    using Rendario.Common;
    using Rendario.Common.Quantities;
    using Rendario.Imaging;
    using Rendario.Imaging.IO;
    using Rendario.Logging;
    using Rendario.Types;
    using Angle = Rendario.Types.Angle;
    using BeamType = Rendario.Common.Metadata.BeamType;
    using Length = Rendario.Types.Length;

    /// <summary>
    /// Implements IMicroscopeManager for an Xt-based microscope.
    /// </summary>
    public partial class XtMicroscopeManager : IXtMicroscopeManager
    {
        /// <summary>
        /// Originator name passed to Log.Write and Log.WriteException so this manager's entries can
        /// be told apart from other sources.
        /// </summary>
        private const string LogOriginator = "MicroscopeManager";
        /// <summary>
        /// File name of the SAL configuration. The SalMicroscope getter combines it with the folder
        /// of this assembly, so the file must sit next to the plugin binary.
        /// </summary>
        private const string SalConfigPath = "Rendario.Applications.SAL.MicroscopeSettings.config";
        private readonly IPluginDescriptor pluginDescriptor;
        /// <summary>
        /// Set once in the constructor to 1.5 µm for X, Y and Z and 1° for AT and R. It is assigned
        /// field by field rather than replaced as a whole.
        /// </summary>
        private readonly Position precisionThreshold;
        /// <summary>
        /// Chosen by the constructor overload (false for the short one).
        /// GetAvailableResolutions(beamType) passes it on, so it controls whether square electron
        /// resolutions are dropped from the normal resolution list.
        /// </summary>
        private readonly bool filterSquareResolutions;
        private readonly XtAppSettings xtAppSettings;
        private readonly IServiceFactory serviceFactory;
        private readonly ISystemLockService systemLockService;
        /// <summary>
        /// Maps a tile layer to its acquisition parameters. A non-null lookup result is what
        /// IsXtTileLayer treats as "this layer belongs to this platform", and
        /// ApplyTileSetDefinition and ApplyMicroscopeSettings mutate the cached object in place.
        /// </summary>
        private readonly Perseus.Common.Manager.ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache;
        /// <summary>
        /// When true and big snapshots are supported, GetAvailableResolutions also offers
        /// 32768×32768 and 65536×65536 for the electron beam. Only the static constructor can turn
        /// it on.
        /// </summary>
        private static readonly bool enableOversizedResolutions = false;

        /// <summary>
        /// Whether the tile acquisition service is to be used, read from the configuration.
        /// </summary>
        public static readonly bool UseTileAcquisitionService = false;

        /// <summary>
        /// Bounds for the scan rotation warning, read from the configuration.
        /// </summary>
        public static readonly int ScanRotationWarningBounds = 5;

        /// <summary> Whether GDI is enabled, read from the configuration. </summary>
        public static readonly bool EnableGdi = false;

        /// <summary>
        /// Static field initializers run before the static constructor body, so these literals
        /// become the defaults handed to ReadLinearProperty and ReadAngleProperty. A configuration
        /// key with the same name replaces them. The XPrecision, YPrecision and ZPrecision
        /// properties report them.
        /// </summary>
        public static readonly Length XAxisTolerance = new Length(0.1, LinearUnit.Micrometers);
        public static readonly Length YAxisTolerance = new Length(0.1, LinearUnit.Micrometers);
        public static readonly Length ZAxisTolerance = new Length(0.1, LinearUnit.Micrometers);
        /// <summary>
        /// The AT, BT and stage angle tolerances start at 0.01° and are reported as ATPrecision,
        /// BTPrecision and RPrecision.
        /// </summary>
        public static readonly Angle ATTolerance = new Angle(0.01f, AngleUnit.Degrees);
        public static readonly Angle BTTolerance = new Angle(0.01f, AngleUnit.Degrees);
        public static readonly Angle StageAngleTolerance = new Angle(0.01f, AngleUnit.Degrees);
        /// <summary>
        /// Defaults to zero degrees, which ScanRotationAnglePrecision reports as the precision for
        /// setting scan rotation unless the configuration supplies a value.
        /// </summary>
        public static readonly Angle ScanRotationAngleTolerance = new Angle(0, AngleUnit.Degrees);
        /// <summary>
        /// Stays false unless the "Online" configuration value parses as true.
        /// </summary>
        public static readonly bool Online;
        /// <summary>
        /// Both timers fire every 10 s on a thread-pool thread. CheckIsConnected leaves exactly one
        /// of them enabled: keep-alive while connected, reconnect while not. Each Elapsed handler
        /// disables its own timer first, so the timer does not fire again while a check is still
        /// running.
        /// </summary>
        private readonly System.Timers.Timer keepAliveTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);
        private readonly System.Timers.Timer reconnectTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);

        /// <summary>
        /// Starts as None so the first CurrentBeamType assignment skips reading the old HFW, which
        /// would otherwise fail in GetHfw for a beam that isn't available.
        /// </summary>
        private BeamType currentBeamType = BeamType.None;
        /// <summary>
        /// X/Y offsets between the positions the UI uses and raw stage positions.
        /// GetMicroscopePosition adds them and GetUIPosition subtracts them. Every move resets them
        /// to Empty through ClearPositionCorrection.
        /// </summary>
        private Perseus.Base.Types.Length stageCorrectionX = Perseus.Base.Types.Length.Empty;
        private Perseus.Base.Types.Length stageCorrectionY = Perseus.Base.Types.Length.Empty;

        /// <summary>
        /// Candidate dwell times, in ascending order from 50 ns to 1 ms. GetDwellTimeList keeps
        /// only those inside the beam's current logical limits.
        /// </summary>
        private List<Dwell> defaultDwellList = new List<Dwell>
        {
            new Dwell(50, TimeUnit.NanoSeconds),
            new Dwell(100, TimeUnit.NanoSeconds),
            new Dwell(300, TimeUnit.NanoSeconds),
            new Dwell(1, TimeUnit.MicroSeconds),
            new Dwell(3, TimeUnit.MicroSeconds),
            new Dwell(10, TimeUnit.MicroSeconds),
            new Dwell(30, TimeUnit.MicroSeconds),
            new Dwell(100, TimeUnit.MicroSeconds),
            new Dwell(300, TimeUnit.MicroSeconds),
            new Dwell(500, TimeUnit.MicroSeconds),
            new Dwell(1, TimeUnit.MilliSeconds)
        };

        /// <summary>
        /// Frame counts offered by GetNumberOfFramesList. The same powers of two are returned for
        /// every available beam, as a read-only wrapper.
        /// </summary>
        private readonly List<uint> numberOfFramesList = new List<uint>
        {
            1, 2, 4, 8, 16, 32, 64, 128, 256
        };

        /// <summary>
        /// Serializes the raising of CurrentStagePositionChanged. The stage moved and move
        /// completed handlers, the beam shift handler and SetPositionCorrection all take it, so
        /// listeners never receive overlapping notifications from these sources.
        /// </summary>
        private object stageMoveEventLock = new object();
        /// <summary>
        /// Per-beam calibration offsets in degrees. FromSalScanRotation and ToSalScanRotation apply
        /// them only while StageRotationCalibrated is true, and a beam with no entry behaves as a
        /// zero offset.
        /// </summary>
        private Dictionary<BeamType, Perseus.Base.Types.Angle> stageRotationCalibrationOffsets = new Dictionary<BeamType, Perseus.Base.Types.Angle>();

        /// <summary>
        /// Runs the stage move for MoveToAsync on a background thread. A single worker means only
        /// one asynchronous move can be in flight, and MoveToAsync throws while it is busy.
        /// </summary>
        private System.ComponentModel.BackgroundWorker moveToWorker;
        /// <summary>
        /// The beams ThrowIfBeamNotAvailable accepts. It comes from GetAvailableBeams when
        /// connected, and is fixed to Electron and Ion when the constructor finds no connection.
        /// </summary>
        private List<BeamType> availableBeams;
        /// <summary>
        /// Holds the microscope messages. UpdateScanRotationWarning adds at most one scan rotation
        /// warning per beam and removes it again when the angle returns to zero.
        /// </summary>
        private readonly ObservableCollection<MicroscopeMessage> statusList;
        /// <summary>
        /// These backing fields are changed only through their property setters, and each setter
        /// raises its change event (where it has one) only when the value actually differs.
        /// </summary>
        private bool isConnected;
        private MicroscopeConnectionState connectionState;
        private bool canRotateStage;
        private StageAxisMask availableAxes;
        private bool isScanRotationSupported;
        private bool canSetScanRotation;
        private Perseus.Base.Types.Limits<Perseus.Base.Types.Angle> scanRotationLimits;
        private bool isStageMoving;

        public Guid PluginGuid
        {
            get
            {
                return this.pluginDescriptor.PluginGuid;
            }
        }

        /// <summary>
        /// Both tail percentages stay 0 unless the configuration provides a value. Single.Parse
        /// uses the current culture, so a decimal separator that doesn't match the culture makes
        /// the parse fail.
        /// </summary>
        public static float DefaultWhiteTailPercent { get; private set; }

        public static float DefaultBlackTailPercent { get; private set; }

        /// <summary>
        /// Reads the configuration that belongs to this assembly rather than to the host
        /// executable. Each flag is parsed only when its value is non-empty, and any parse failure
        /// propagates out of the static constructor, which makes the type unusable.
        /// </summary>
        static XtMicroscopeManager()
        {
            // OpenExeConfiguration given a file path opens the ".config" file named after that
            // path, here the plugin assembly's own configuration.
            Configuration mappedFile = ConfigurationManager.OpenExeConfiguration(typeof(XtMicroscopeManager).Assembly.Location);
            var settings = (AppSettingsSection)mappedFile.GetSection("appSettings");
            if (!String.IsNullOrEmpty(settings.Settings["Online"].Value))
            {
                // Boolean.Parse accepts only "true" or "false" (case-insensitive). Any other text
                // throws here.
                Online = Boolean.Parse(settings.Settings["Online"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["EnableOversizedResolutions"].Value))
            {
                enableOversizedResolutions = Boolean.Parse(settings.Settings["EnableOversizedResolutions"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["UseTileAcquisitionService"].Value))
            {
                UseTileAcquisitionService = Boolean.Parse(settings.Settings["UseTileAcquisitionService"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["ScanRotationWarningBounds"].Value))
            {
                // Read as an integer; the default is 5 when the value is empty.
                ScanRotationWarningBounds = Int32.Parse(settings.Settings["ScanRotationWarningBounds"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["EnableGdi"].Value))
            {
                EnableGdi = Boolean.Parse(settings.Settings["EnableGdi"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["DefaultWhiteTailPercent"].Value))
            {
                DefaultWhiteTailPercent = Single.Parse(settings.Settings["DefaultWhiteTailPercent"].Value);
            }

            if (!String.IsNullOrEmpty(settings.Settings["DefaultBlackTailPercent"].Value))
            {
                DefaultBlackTailPercent = Single.Parse(settings.Settings["DefaultBlackTailPercent"].Value);
            }

            // A key that is absent keeps the initializer value, because the helpers return the
            // default they are given.
            XAxisTolerance = ReadLinearProperty(settings, "XAxisTolerance", XAxisTolerance);
            YAxisTolerance = ReadLinearProperty(settings, "YAxisTolerance", YAxisTolerance);
            ZAxisTolerance = ReadLinearProperty(settings, "ZAxisTolerance", ZAxisTolerance);
            StageAngleTolerance = ReadAngleProperty(settings, "StageAngleTolerance", StageAngleTolerance);
            ScanRotationAngleTolerance = ReadAngleProperty(settings, "ScanRotationAngleTolerance", ScanRotationAngleTolerance);
            ATTolerance = ReadAngleProperty(settings, "ATTolerance", ATTolerance);
            BTTolerance = ReadAngleProperty(settings, "BTTolerance", BTTolerance);
        }

        /// <summary>
        /// Returns defaultValue when the key is absent. Otherwise it parses a number with an
        /// optional unit, throws if the number is NaN, and treats a missing unit as meters. For
        /// example, a parsed value of 0.5 with no unit becomes a 0.5 m tolerance, not 0.5 µm.
        /// </summary>
        private static Length ReadLinearProperty(AppSettingsSection appSettings, string propertyName, Length defaultValue)
        {
            if (appSettings.Settings[propertyName] != null)
            {
                double value;
                LinearUnit unit;
                Length.ParseForValueAndUnit(appSettings.Settings[propertyName].Value, out value, out unit);
                if (Double.IsNaN(value))
                {
                    throw new Exception("Incorrect value of " + propertyName + " in the XT plugin configuration file");
                }

                // Without this fallback, the Length constructor would receive a null unit when the
                // configuration value has no unit suffix.
                if (unit == null)
                {
                    unit = LinearUnit.Meters;
                }

                return new Length(value, unit);
            }

            return defaultValue;
        }

        /// <summary>
        /// Same rules as ReadLinearProperty, except that a value with no unit is taken as degrees,
        /// so 0.05 means 0.05°.
        /// </summary>
        private static Angle ReadAngleProperty(AppSettingsSection appSettings, string propertyName, Angle defaultValue)
        {
            if (appSettings.Settings[propertyName] != null)
            {
                double value;
                AngleUnit unit;
                Angle.ParseForValueAndUnit(appSettings.Settings[propertyName].Value, out value, out unit);
                if (Double.IsNaN(value))
                {
                    throw new Exception("Incorrect value of " + propertyName + " in the XT plugin configuration file");
                }

                if (unit == null)
                {
                    unit = AngleUnit.Degrees;
                }

                return new Angle(value, unit);
            }

            return defaultValue;
        }

        /// <summary>
        /// Convenience overload that keeps square resolutions in the normal resolution lists
        /// (filterSquareResolutions = false).
        /// </summary>
        public XtMicroscopeManager(IServiceFactory serviceFactory, XtAppSettings xtAppSettings, IPluginDescriptor pluginDescriptor,
                                    Perseus.Common.Manager.ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache)
            : this(serviceFactory, xtAppSettings, false, pluginDescriptor, tileLayerDataCache)
        {
        }

        /// <summary>
        /// The steps run in a fixed order: dependencies are stored, the lock service is resolved,
        /// the timer handlers are hooked, and the background worker is created. Only then is the
        /// connection probed, because CheckIsConnected enables a timer and ConnectToMicroscope
        /// needs the lock service and the worker to be ready.
        /// </summary>
        public XtMicroscopeManager(IServiceFactory serviceFactory, XtAppSettings xtAppSettings, bool filterSquareResolutions, IPluginDescriptor pluginDescriptor,
            Perseus.Common.Manager.ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.pluginDescriptor = pluginDescriptor;
            this.xtAppSettings = xtAppSettings;
            this.filterSquareResolutions = filterSquareResolutions;
            this.serviceFactory = serviceFactory;
            // Every lock-taking method uses this one service, so the service factory must provide
            // ISystemLockService before construction.
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.keepAliveTimer.Elapsed += this.keepAliveTimer_Elapsed;
            this.reconnectTimer.Elapsed += this.reconnectTimer_Elapsed;

            // Initial stage diameter of 900 µm. ConnectToMicroscope replaces it with the span of
            // the raw X stage limits once a connection exists.
            this.StageDiameter = Perseus.Base.Types.Length.FromMicrometers(900);
            this.statusList = new ObservableCollection<MicroscopeMessage>();

            // Thresholds of 1.5 µm for X, Y and Z and 1° for AT and R, converted to the
            // instrument's quantity types.
            var precisionDistance = new Length(1.5, LinearUnit.Micrometers);
            this.precisionThreshold.X = (Rendario.Common.Quantities.Length)Perseus.Base.Types.Conversions.TypeExtensions.ToQuantity(precisionDistance);
            this.precisionThreshold.Y = (Rendario.Common.Quantities.Length)Perseus.Base.Types.Conversions.TypeExtensions.ToQuantity(precisionDistance);
            this.precisionThreshold.Z = (Rendario.Common.Quantities.Length)Perseus.Base.Types.Conversions.TypeExtensions.ToQuantity(precisionDistance);

            var precisionAngle = new Angle(1.0, AngleUnit.Degrees);
            this.precisionThreshold.AT = (Rendario.Common.Quantities.Angle)Perseus.Base.Types.Conversions.TypeExtensions.ToQuantity(precisionAngle);
            this.precisionThreshold.R = (Rendario.Common.Quantities.Angle)Perseus.Base.Types.Conversions.TypeExtensions.ToQuantity(precisionAngle);

            this.moveToWorker = new System.ComponentModel.BackgroundWorker();
            this.moveToWorker.DoWork += this.moveToWorker_DoWork;

            // CheckIsConnected also sets ConnectionState, which raises the connection events and
            // enables either the keep-alive timer or the reconnect timer.
            if (this.CheckIsConnected())
            {
                this.ConnectToMicroscope();
            }
            else
            {
                // Without a connection, both beams are assumed so that beam-type checks pass.
                // Setting CurrentBeamType still runs its setter, which calls UpdateScanRotation
                // and raises CurrentBeamTypeChanged.
                this.availableBeams = new List<BeamType> { BeamType.Electron, BeamType.Ion };
                this.CurrentBeamType = BeamType.Electron;
                this.DefaultBeamType = BeamType.Electron;
            }

            // Called explicitly because the ConnectionState setter updates axes only when the
            // state changes, and the axis mask must be initialized even when it doesn't.
            this.UpdateAxesAvailability();
        }

        /// <summary>
        /// Turns itself off before checking. If the microscope is back, CheckIsConnected switches
        /// to the keep-alive timer; if not, it re-enables this timer for another 10 s attempt.
        /// </summary>
        private void reconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.reconnectTimer.Enabled = false;
            this.CheckIsConnected();
            this.keepAliveTimer.Enabled = this.IsConnected;
        }

        /// <summary>
        /// Disables itself and re-checks. CheckIsConnected re-enables keep-alive while the
        /// connection holds and starts the reconnect timer when it is lost, so each timer works as
        /// a one-shot that the check re-arms.
        /// </summary>
        private void keepAliveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.keepAliveTimer.Enabled = false;
            this.CheckIsConnected();
        }

        /// <summary>
        /// Connects to the microscope.
        /// </summary>
        private void ConnectToMicroscope()
        {
            // GetAvailableBeams throws when neither the electron nor the ion beam can be reached,
            // so the code below runs only with at least one beam in the list.
            this.availableBeams = this.GetAvailableBeams();

            // Beam preference order is Electron, then Ion, then Optical.
            if (this.availableBeams.Contains(BeamType.Electron))
            {
                // The chained assignment sets DefaultBeamType first and then CurrentBeamType. The
                // CurrentBeamType setter refreshes the scan rotation state for that beam and
                // raises its change events.
                this.CurrentBeamType = this.DefaultBeamType = BeamType.Electron;
            }
            else if (this.availableBeams.Contains(BeamType.Ion))
            {
                this.CurrentBeamType = this.DefaultBeamType = BeamType.Ion;
            }
            else
            {
                this.CurrentBeamType = this.DefaultBeamType = BeamType.Optical;
            }

            // Since C# 5, each foreach iteration has its own beamType variable, so every lambda
            // below reports the beam it was subscribed for. An exception for one beam is logged
            // and the loop continues with the next beam. Only beams whose HFW property is
            // available get any of these subscriptions.
            foreach (var beamType in this.availableBeams)
            {
                try
                {
                    if (SalMicroscope.Beams[beamType].HorizontalFieldWidth.IsAvailable)
                    {
                        SalMicroscope.Beams[beamType].HorizontalFieldWidth.TargetValueChanged += (o, e) =>
                                                                                                      {
                                                                                                          this.OnHfwChanged(beamType, new Length((double)(Quantity)e.Data, LinearUnit.Meters));
                                                                                                      };
                        // Brings the status list in line with the scan rotation present at connect
                        // time, before any change notification arrives.
                        this.UpdateScanRotationWarning(beamType, this.GetScanRotation(beamType));
                        SalMicroscope.Beams[beamType].Scanning.ScanResolutionChanged += (o, e) =>
                            {
                                this.OnScanResolutionChanged(beamType, e.NewValue);
                            };

                        SalMicroscope.Beams[beamType].Scanning.DwellTime.ActualValueChanged += (o, e) =>
                            {
                                this.OnDwellTimeChanged(beamType, new Dwell((double)(Quantity)e.Data, TimeUnit.Seconds));
                            };

                        // The scan rotation controllable, value and limit events are subscribed
                        // only when the beam reports scan rotation as available; otherwise
                        // accessing them isn't attempted.
                        if (SalMicroscope.Beams[beamType].ScanRotation.IsAvailable)
                        {
                            SalMicroscope.Beams[beamType].ScanRotation.ControllableChanged += (o, e) =>
                                {
                                    this.OnScanRotationControllableChanged(beamType, e.Data);
                                };
                            SalMicroscope.Beams[beamType].ScanRotation.TargetValueChanged += (o, e) =>
                                {
                                    this.OnSalScanRotationAngleChanged(beamType, e.Data);
                                };
                            SalMicroscope.Beams[beamType].ScanRotation.LogicalLimitsChanged += (o, e) =>
                                {
                                    this.OnScanRotationLimitsChanged(beamType, e.Data);
                                };
                        }

                        if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                        {
                            SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.ActualValueChanged += (o, e) =>
                                {
                                    this.OnLineIntegrationChanged(beamType, e.Data);
                                };
                        }

                        if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                        {
                            SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.ActualValueChanged += (o, e) =>
                                {
                                    this.OnScanInterlacingChanged(beamType, e.Data);
                                };
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("ConnectToMicroscope(): Failed to connect to microscope.",
                                       "InternalError", LogOriginator,
                                       ex);
                }
            }

            // Both stage events re-raise CurrentStagePositionChanged under stageMoveEventLock, so
            // listeners see intermediate positions during a move as well as the final one.
            SalMicroscope.Positioning.StageMoved += this.Positioning_StageMoved;
            SalMicroscope.Positioning.StageMoveCompleted += this.Positioning_StageMoveCompleted;

            // Limit and working distance events use named per-beam handlers, which tag the
            // re-raised event with the beam explicitly. The line integration and scan interlacing
            // handlers are subscribed only when the feature is available.
            if (this.AvailableBeams.Contains(BeamType.Ion))
            {
                SalMicroscope.Beams.IonBeam.Scanning.DwellTime.LogicalLimitsChanged += this.IonBeam_DwellTimeLimitsChanged;
                SalMicroscope.Beams.IonBeam.HorizontalFieldWidth.LogicalLimitsChanged += this.IonBeam_HfwLimitsChanged;
                SalMicroscope.Beams.IonBeam.WorkingDistance.LogicalLimitsChanged += this.IonBeam_WorkingDistanceLimitsChanged;
                SalMicroscope.Beams.IonBeam.WorkingDistance.TargetValueChanged += this.IonBeam_WorkingDistanceChanged;

                if (SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                {
                    SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.LogicalLimitsChanged +=
                        this.IonBeam_LineIntegrationLimitsChanged;
                }

                if (SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                {
                    SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimitsChanged +=
                        this.IonBeam_ScanInterlacingLimitsChanged;
                }

                // A beam shift change is reported as a stage position change, so
                // CurrentStagePosition listeners re-read the position after the shift.
                SalMicroscope.Beams.IonBeam.BeamShift.TargetValueChanged += this.BeamShift_TargetValueChanged;
            }

            if (this.AvailableBeams.Contains(BeamType.Electron))
            {
                SalMicroscope.Beams.ElectronBeam.Scanning.DwellTime.LogicalLimitsChanged += this.ElectronBeam_DwellTimeLimitsChanged;
                SalMicroscope.Beams.ElectronBeam.HorizontalFieldWidth.LogicalLimitsChanged += this.ElectronBeam_HfwLimitsChanged;
                SalMicroscope.Beams.ElectronBeam.WorkingDistance.LogicalLimitsChanged += this.ElectronBeam_WorkingDistanceLimitsChanged;
                SalMicroscope.Beams.ElectronBeam.WorkingDistance.TargetValueChanged += this.ElectronBeam_WorkingDistanceChanged;

                if (SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                {
                    SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.LogicalLimitsChanged +=
                        this.ElectronBeam_LineIntegrationLimitsChanged;
                }

                if (SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                {
                    SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimitsChanged +=
                        this.ElectronBeam_ScanInterlacingLimitsChanged;
                }

                SalMicroscope.Beams.ElectronBeam.BeamShift.TargetValueChanged += this.BeamShift_TargetValueChanged;
            }

            // Axis availability is recomputed whenever the instrument's unavailable-axes value
            // changes, but only when that property exists.
            if (SalMicroscope.Positioning.PositioningOptions.UnavailableAxes.IsAvailable)
            {
                SalMicroscope.Positioning.PositioningOptions.UnavailableAxes.ActualValueChanged += this.UnavailableAxes_ActualValueChanged;
            }

            // The stage diameter is the span of the raw X limits. For example, a minimum of −0.05
            // m and a maximum of 0.05 m give 0.1 m. If either limit converts to null, 100 mm is
            // used and a warning is logged.
            var limits = SalMicroscope.Positioning.RawStagePositionLimits;
            var minX = (Length)(Rendario.Common.Quantities.Length)limits.Min.X;
            var maxX = (Length)(Rendario.Common.Quantities.Length)SalMicroscope.Positioning.RawStagePositionLimits.Max.X;
            Length diameter;
            if (minX != null && maxX != null)
            {
                diameter = maxX - minX;
            }
            else
            {
                diameter = new Length(100, LinearUnit.Millimeters);
                Log.Write("Cannot retrieve RawStagePositionLimits, defaulting stage diameter to 100mm", LogSeverity.Warning, "Developer2", "XtMicroscopeManager");
            }

            // StageDiameter is stored before StageGeometryChanged is raised, so handlers read the
            // new value. The scan rotation support, controllability and limits are then refreshed
            // for the current beam.
            this.StageDiameter = diameter.ToBase();
            this.OnStageGeometryChanged();
            this.UpdateScanRotation(this.CurrentBeamType);
        }

        /// <summary>
        /// Runs the end-of-job steps in a fixed order: all available beams off, detectors
        /// retracted, sleep, pump to high vacuum. Each step runs only if its setting is on, and the
        /// manager itself is passed as the lock key. availableBeams only ever holds Electron or Ion
        /// here, both of which TurnBeam handles.
        /// </summary>
        public void ExecuteSleepActions()
        {
            if (this.xtAppSettings.TurnOffBeamsWhenDone)
            {
                foreach (var beam in this.AvailableBeams)
                {
                    this.TurnBeam(this, beam, false);
                }
            }

            if (this.xtAppSettings.RetractDetectorsWhenDone)
            {
                this.RetractDetectors(this);
            }

            if (this.xtAppSettings.MicroscopeSleepWhenDone)
            {
                this.Sleep(this);
            }

            if (this.xtAppSettings.PumpWhenDone)
            {
                this.PumpToHiVac(this);
            }
        }

        /// <summary>
        /// Only the current beam's limit change updates ScanRotationLimits. Another beam's new
        /// limits are picked up by UpdateScanRotation when that beam becomes current. The setter
        /// raises ScanRotationLimitsChanged only if Min or Max differs.
        /// </summary>
        private void OnScanRotationLimitsChanged(BeamType beamType, Limits<Rendario.Common.Quantities.Angle> limits)
        {
            if (beamType == this.CurrentBeamType)
            {
                var perseusLimits = new Perseus.Base.Types.Limits<Perseus.Base.Types.Angle>
                {
                    Min = limits.Min.ToBase(),
                    Max = limits.Max.ToBase()
                };

                this.ScanRotationLimits = perseusLimits;
            }
        }

        /// <summary>
        /// Changes for a beam that isn't current are ignored. UpdateScanRotation re-reads
        /// controllability from the instrument on the next beam switch.
        /// </summary>
        private void OnScanRotationControllableChanged(BeamType beamType, bool isControlable)
        {
            if (beamType == this.CurrentBeamType)
            {
                this.CanSetScanRotation = isControlable;
            }
        }

        /// <summary>
        /// The raw angle is converted with the calibration offset first, so the warning and the
        /// events use the calibrated angle. The warning is updated for every beam,
        /// ScanRotationAngleChanged and HfwChanged are raised only for the current beam, and
        /// ScanRotationChanged is raised for every beam with its angle.
        /// </summary>
        private void OnSalScanRotationAngleChanged(BeamType beamType, Rendario.Common.Quantities.Angle scanRotationAngle)
        {
            var rendarioScanRotation = this.FromSalScanRotation(beamType, scanRotationAngle);
            this.UpdateScanRotationWarning(beamType, rendarioScanRotation);

            if (beamType == this.CurrentBeamType)
            {
                this.OnScanRotationAngleChanged();
            }

            var handler = this.ScanRotationChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<Angle>(beamType, rendarioScanRotation));
            }
        }

        private void UnavailableAxes_ActualValueChanged(object sender, EventArgs<StageAxisMask> e)
        {
            this.UpdateAxesAvailability();
        }

        /// <summary>
        /// When disconnected, the mask is None without touching the instrument. CanRotateStage then
        /// follows the R flag, so it is false whenever the stage is disconnected or R is
        /// unavailable.
        /// </summary>
        private void UpdateAxesAvailability()
        {
            if (this.IsConnected)
            {
                this.AvailableAxes = this.GetAvailableAxes();
            }
            else
            {
                this.AvailableAxes = StageAxisMask.None;
            }

            this.CanRotateStage = this.AvailableAxes.HasFlag(StageAxisMask.R);
        }

        /// <summary>
        /// An axis counts as available when it is writable and not marked unavailable. If the
        /// writable-axes property doesn't exist, every axis is treated as writable. Only X, Y, R, Z
        /// and AT are tested, so BT never appears in the result. For example, unavailable = Z with
        /// writable = X|Y|Z|R gives X|Y|R.
        /// </summary>
        private StageAxisMask GetAvailableAxes()
        {
            var unavailableAxis =
                SalMicroscope.Positioning.PositioningOptions.UnavailableAxes.IsAvailable ?
                SalMicroscope.Positioning.PositioningOptions.UnavailableAxes.ActualValue :
                StageAxisMask.None;

            var writableAxis =
                SalMicroscope.Positioning.PositioningOptions.WritableAxes.IsAvailable ?
                SalMicroscope.Positioning.PositioningOptions.WritableAxes.ActualValue :
                StageAxisMask.XYZ | StageAxisMask.R | StageAxisMask.AT | StageAxisMask.BT;

            var availableAxis = StageAxisMask.None;

            if (!unavailableAxis.HasFlag(StageAxisMask.X) && writableAxis.HasFlag(StageAxisMask.X))
            {
                availableAxis |= StageAxisMask.X;
            }

            if (!unavailableAxis.HasFlag(StageAxisMask.Y) && writableAxis.HasFlag(StageAxisMask.Y))
            {
                availableAxis |= StageAxisMask.Y;
            }

            if (!unavailableAxis.HasFlag(StageAxisMask.R) && writableAxis.HasFlag(StageAxisMask.R))
            {
                availableAxis |= StageAxisMask.R;
            }

            if (!unavailableAxis.HasFlag(StageAxisMask.Z) && writableAxis.HasFlag(StageAxisMask.Z))
            {
                availableAxis |= StageAxisMask.Z;
            }

            if (!unavailableAxis.HasFlag(StageAxisMask.AT) && writableAxis.HasFlag(StageAxisMask.AT))
            {
                availableAxis |= StageAxisMask.AT;
            }

            return availableAxis;
        }

        private void BeamShift_TargetValueChanged(object sender, EventArgs<Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Length>> e)
        {
            lock (this.stageMoveEventLock)
            {
                this.OnCurrentStagePositionChanged();
            }
        }

        /// <summary>
        /// The explicit conversion turns the instrument length into the application Length before
        /// it is re-raised as WorkingDistanceChanged for the ion beam.
        /// </summary>
        private void IonBeam_WorkingDistanceChanged(object sender, EventArgs<Rendario.Common.Quantities.Length> e)
        {
            OnWorkingDistanceChanged(BeamType.Ion, (Length)e.Data);
        }

        private void ElectronBeam_WorkingDistanceChanged(object sender, EventArgs<Rendario.Common.Quantities.Length> e)
        {
            OnWorkingDistanceChanged(BeamType.Electron, (Length)e.Data);
        }

        /// <summary>
        /// A layer belongs to this platform exactly when the data cache holds acquisition
        /// parameters for it. CanApplyTileSetDefinition and the two apply methods depend on this
        /// test.
        /// </summary>
        private bool IsXtTileLayer(ITileLayer tileLayer)
        {
            return this.tileLayerDataCache.GetParameters(tileLayer) != null;
        }

        public Rendario.Applications.Perseus.Project.MicroscopePlatform MicroscopePlatform
        {
            get
            {
                return Rendario.Applications.Perseus.Project.MicroscopePlatform.Xt;
            }
        }

        public bool SubTileSupported
        {
            get
            {
                return true;
            }
        }

        public bool SparseTileSetsSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the SAL microscope interface, loading the SAL configuration on first use.
        /// </summary>
        public static IMicroscope SalMicroscope
        {
            // The SAL configuration is loaded only the first time, when SAL.Microscope.Config is
            // still null, and the loaded configuration is shared by all instances because this is
            // static. GetMicroscopeInterface is called on every access, so callers that reach
            // SalMicroscope repeatedly in one method go through that call each time.
            get
            {
                if (SAL.Microscope.Config == null)
                {
                    string assemblyFolder = Path.GetDirectoryName(typeof(XtMicroscopeManager).Assembly.Location);
                    string configPath = Path.Combine(assemblyFolder, SalConfigPath);
                    SAL.Microscope.Config = SALConfiguration.CreateFromXMLFile(configPath);
                }

                return SAL.Microscope.GetMicroscopeInterface();
            }
        }

        /// <summary>
        /// Reading SalMicroscope forces the configuration to load. Any exception, from a missing
        /// configuration file or the connection interface, is reported as unavailable rather than
        /// thrown.
        /// </summary>
        public static bool IsMicroscopeAvailable()
        {
            try
            {
                var microscope = SalMicroscope;
                return !SAL.Microscope.GetConnectionInterface().IsOffline();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public BeamType DefaultBeamType { get; private set; }

        public event EventHandler CurrentBeamTypeChanged;

        /// <summary>
        /// The old HFW is read before the switch (skipped while the beam is None). The new beam's
        /// scan rotation state is refreshed, CurrentBeamTypeChanged is raised, and then HfwChanged
        /// is raised if the two HFW objects compare unequal. UpdateScanRotation also raises
        /// HfwChanged through OnScanRotationAngleChanged, so listeners can receive it twice for one
        /// switch.
        /// </summary>
        public BeamType CurrentBeamType
        {
            get
            {
                return this.currentBeamType;
            }

            set
            {
                if (this.currentBeamType != value)
                {
                    Length oldHfw = null;
                    if (this.currentBeamType != BeamType.None)
                    {
                        oldHfw = this.GetHfw(this.currentBeamType);
                    }

                    this.currentBeamType = value;
                    this.UpdateScanRotation(value);
                    var handler = this.CurrentBeamTypeChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }

                    Length newHfw = null;
                    if (this.currentBeamType != BeamType.None)
                    {
                        newHfw = this.GetHfw(this.currentBeamType);
                    }

                    if (oldHfw != newHfw)
                    {
                        var hfwHandler = this.HfwChanged;
                        if (hfwHandler != null)
                        {
                            hfwHandler(this, new HfwChangedEventArgs(newHfw.ToBase()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the instrument's automatic contrast and brightness for the given beam while
        /// holding the caller's lock.
        /// </summary>
        public void RunAutoContrastBrightness(object key, BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            using (this.systemLockService.Lock(key))
            {
                SalMicroscope.AutoFunctions.AutoContrastBrightness.Start(beamType);
            }
        }

        /// <summary>
        /// Reads the attached detector, adds offset to its gain and writes the detector back. For
        /// example, a gain of 0.5 with an offset of −0.1 becomes 0.4. This method applies no range
        /// check of its own.
        /// </summary>
        public void AdjustGain(double offset, BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            Detector detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType);
            detector.Gain = detector.Gain + offset;
            SalMicroscope.Imaging.DetectorManager.SetDetector(beamType, detector);
        }

        /// <summary>
        /// The UI position gets the correction added before the move. With X = 10 µm and a
        /// correction of 2 µm, the stage goes to raw X = 12 µm. Afterwards the correction is
        /// cleared, which raises CurrentStagePositionChanged, so the reported position equals the
        /// raw position again.
        /// </summary>
        public void MoveTo(object key, Perseus.Base.Types.Position position)
        {
            using (this.systemLockService.Lock(key))
            {
                this.MoveToInternal(this.GetMicroscopePosition(position).ToSalPosition());
                this.ClearPositionCorrection();
            }
        }

        /// <summary>
        /// The lock is taken on the caller's thread, and ownership passes to the worker through
        /// MoveToParameters. The worker releases it when the move ends. If starting fails, for
        /// example because a move is already running, the lock is released here and the exception
        /// rethrown. The target is computed with the correction in force at call time.
        /// </summary>
        public void MoveToAsync(object key, Perseus.Base.Types.Position position)
        {
            IDisposable systemLock = this.systemLockService.Lock(key);
            try
            {
                if (this.moveToWorker.IsBusy)
                {
                    throw new InvalidOperationException("Another move action in progress.");
                }

                this.moveToWorker.RunWorkerAsync(new MoveToParameters
                {
                    Position = this.GetMicroscopePosition(position).ToSalPosition(),
                    Lock = systemLock
                });
            }
            catch
            {
                if (systemLock != null)
                {
                    systemLock.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The finally block clears the correction and releases the
        /// caller's lock even if the move throws. BackgroundWorker captures that exception in its
        /// completion result instead of throwing it to the MoveToAsync caller.
        /// </summary>
        private void moveToWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var parameters = (MoveToParameters)e.Argument;
            try
            {
                this.MoveToInternal(parameters.Position);
            }
            finally
            {
                this.ClearPositionCorrection();
                if (parameters.Lock != null)
                {
                    parameters.Lock.Dispose();
                }
            }
        }

        /// <summary>
        /// IsStageMoving is true only for the duration of the Move call and is reset in finally, so
        /// a failed move doesn't leave it set. The target is absolute and in raw coordinates.
        /// Failures are logged and rethrown.
        /// </summary>
        private void MoveToInternal(Position position)
        {
            try
            {
                Log.Write(string.Format("MoveTo: {0}", position), LogSeverity.Debug, "Developer2");
                this.IsStageMoving = true;
                SalMicroscope.Positioning.Move(position, PositioningMoveMode.Absolute, PositioningCoordinateSystem.Raw);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception while trying to move stage", "InternalError", LogOriginator, ex);
                throw;
            }
            finally
            {
                this.IsStageMoving = false;
            }
        }

        /// <summary>
        /// Moves, clears the correction, then delegates to the parameter overload. That overload
        /// locks again with the same key while this outer lock is still held.
        /// </summary>
        public string GrabImage(object key, Perseus.Base.Types.Position stagePosition, IAcquisitionParameters acquisitionParameters)
        {
            using (this.systemLockService.Lock(key))
            {
                this.MoveToInternal(this.GetMicroscopePosition(stagePosition).ToSalPosition());
                this.ClearPositionCorrection();
                return this.GrabImage(key, acquisitionParameters);
            }
        }

        /// <summary>
        /// Missing parameters fall back to the beam's current resolution and dwell time, and the
        /// frame count falls back to 1. Only the beam, resolution, dwell time and frame count are
        /// used; other parameter fields are not applied here. The image is saved to a new temporary
        /// file whose path is returned, and that file is left for the caller.
        /// </summary>
        public string GrabImage(object key, IAcquisitionParameters acquisitionParameters)
        {
            var parameters = (XtAcquisitionParameters)acquisitionParameters;
            BeamType beamType = parameters.BeamType ?? this.CurrentBeamType;
            ScanResolution resolution = parameters.ScanResolution ?? this.GetScanResolution(beamType);
            Dwell dwell = parameters.DwellTime ?? this.GetDwellTime(beamType);
            int frames = parameters.NumberOfFrames ?? 1;
            AdornedImage image = this.GrabImage(key, beamType, resolution, dwell, (uint)frames);
            string fileName = Path.GetTempFileName();
            AdornedImageIO.Save(fileName, image);
            return fileName;
        }

        /// <summary>
        /// The stage is moved to the beam's sight position first. The beam is made current, which
        /// can raise beam and HFW events, and then switched on if needed; it stays on after the
        /// grab. Only ion and electron beams can be grabbed.
        /// </summary>
        public AdornedImage GrabImage(object key, BeamType beamType, ScanResolution resolution, Dwell dwell, uint frames)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            using (this.systemLockService.Lock(key))
            {
                this.EnsureSightPosition(beamType);
                this.CurrentBeamType = beamType;
                // SAL takes the dwell time in seconds.
                var grabSettings = new ImageGrabSettings(resolution, new Rendario.Common.Quantities.Time(dwell.GetValue(TimeUnit.Seconds)), (int)frames);
                switch (beamType)
                {
                    case BeamType.Ion:
                        if (!SalMicroscope.Beams.IonBeam.BeamIsOn.TargetValue)
                        {
                            SalMicroscope.Beams.IonBeam.BeamIsOn.TargetValue = true;
                        }

                        break;
                    case BeamType.Electron:
                        if (!SalMicroscope.Beams.ElectronBeam.BeamIsOn.TargetValue)
                        {
                            SalMicroscope.Beams.ElectronBeam.BeamIsOn.TargetValue = true;
                        }

                        break;
                    default:
                        throw new NotImplementedException("Not implemented for beamtype: " + beamType);
                }

                return SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GrabImage(grabSettings);
            }
        }

        /// <summary>
        /// Grabs with the current beam's own resolution, dwell time and frame count, without
        /// changing them or turning the beam on.
        /// </summary>
        public AdornedImage GrabImage(object key)
        {
            using (this.systemLockService.Lock(key))
            {
                this.EnsureSightPosition(this.CurrentBeamType);
                var grabSettings = new ImageGrabSettings(
                    this.GetScanResolution(this.CurrentBeamType),
                    (Rendario.Common.Quantities.Time)this.GetDwellTime(this.CurrentBeamType),
                    (int)this.GetNumberOfFrames(this.CurrentBeamType));
                return SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(this.CurrentBeamType).GrabImage(grabSettings);
            }
        }

        /// <summary>
        /// Moves the stage to the sight position that belongs to the given beam.
        /// </summary>
        /// <param name="beamType">The beam to be used.</param>
        public void EnsureSightPosition(BeamType beamType)
        {
            // The infrared beam needs the NavCam sight position, and every other beam needs the
            // Beam sight position. The stage is moved only when the current sight position
            // differs, and nothing happens when sight positioning isn't available. No lock is
            // taken here, so callers hold it.
            if (SalMicroscope.Positioning.SightPositioning.IsAvailable)
            {
                SightPosition currentSightPosition = SalMicroscope.Positioning.SightPositioning.GetCurrentSightPosition();
                if (beamType == BeamType.Infrared && currentSightPosition != SightPosition.NavCam)
                {
                    SalMicroscope.Positioning.SightPositioning.MoveStageToSightPosition(SightPosition.NavCam);
                    return;
                }

                if (beamType != BeamType.Infrared && currentSightPosition != SightPosition.Beam)
                {
                    SalMicroscope.Positioning.SightPositioning.MoveStageToSightPosition(SightPosition.Beam);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the image in the given quad of the current beam, or null on any
        /// exception. With justTesting set, the failure isn't logged, so a caller can probe a quad
        /// quietly.
        /// </summary>
        public AdornedImage CopyImageFromXTUI(object key, int quadIndex, bool justTesting = false)
        {
            using (this.systemLockService.Lock(key))
            {
                try
                {
                    return SalMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(this.CurrentBeamType, quadIndex).GetImageCopy();
                }
                catch (Exception ex)
                {
                    if (!justTesting)
                    {
                        Log.WriteException(string.Format("Cannot retrieve image copy from XTUI quad {0}", quadIndex), "Developer2", "XtMicroscopeManager", ex);
                    }

                    return null;
                }
            }
        }

        public event EventHandler<BeamPropertyChangedEventArgs<ScanResolution>> ScanResolutionChanged;

        protected void OnScanResolutionChanged(BeamType beamType, ScanResolution value)
        {
            // Each raiser copies the delegate to a local before testing it, so an unsubscribe on
            // another thread between the null check and the call can't cause a null invocation.
            var handler = this.ScanResolutionChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<ScanResolution>(beamType, value));
            }
        }

        public event EventHandler<BeamPropertyChangedEventArgs<int>> ScanInterlacingChanged;

        protected void OnScanInterlacingChanged(BeamType beamType, int value)
        {
            var handler = this.ScanInterlacingChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<int>(beamType, value));
            }
        }

        public event EventHandler<BeamPropertyChangedEventArgs<int>> LineIntegrationChanged;

        protected void OnLineIntegrationChanged(BeamType beamType, int value)
        {
            var handler = this.LineIntegrationChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<int>(beamType, value));
            }
        }

        public event EventHandler<BeamPropertyChangedEventArgs<Dwell>> DwellTimeChanged;

        protected void OnDwellTimeChanged(BeamType beamType, Dwell value)
        {
            var handler = this.DwellTimeChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<Dwell>(beamType, value));
            }
        }

        public event EventHandler<BeamPropertyChangedEventArgs<int>> NumberOfFramesChanged;

        protected void OnNumberOfFramesChanged(BeamType beamType, int value)
        {
            var handler = this.NumberOfFramesChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<int>(beamType, value));
            }
        }

        /// <summary>
        /// Writes the HFW under the caller's lock. Only ion and electron are settable here,
        /// although GetHfw also reads the infrared beam.
        /// </summary>
        public void SetHfw(object key, BeamType beamType, Length hfw)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            using (this.systemLockService.Lock(key))
            {
                switch (beamType)
                {
                    case BeamType.Ion:
                        SalMicroscope.Beams.IonBeam.HorizontalFieldWidth.TargetValue = hfw.ToQuantity();
                        break;
                    case BeamType.Electron:
                        SalMicroscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue = hfw.ToQuantity();
                        break;
                    default:
                        throw new NotImplementedException("Not implemented for beamtype: " + beamType);
                }
            }
        }

        public Perseus.Base.Types.Length StageDiameter { get; private set; }

        public event EventHandler StageGeometryChanged;

        /// <summary>
        /// Raised by ConnectToMicroscope after StageDiameter has been updated from the stage
        /// limits.
        /// </summary>
        protected void OnStageGeometryChanged()
        {
            var handler = this.StageGeometryChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument server version supports big snapshots.
        /// </summary>
        public bool IsBigSnapshotSupported
        {
            // Queries the instrument server version on every read, and new Version throws on text
            // it can't parse. Supported versions are 4.1 with build 12 or later, 5.1 and later
            // 5.x, 6.1 and later 6.x, and 7 and above. For example, "5.2.0" is true, while
            // "4.1.11" and "6.0" are false.
            get
            {
                string serverVersion = SalMicroscope.InstrumentServices.InstrumentInfo.InstrumentServerVersion;
                var version = new Version(serverVersion);
                return (version.Major == 4 && version.Minor == 1 && version.Build >= 12)
                    || (version.Major == 5 && version.Minor >= 1)
                    || (version.Major == 6 && version.Minor >= 1)
                    || version.Major >= 7;
            }
        }

        public ReadOnlyCollection<ScanResolution> AvailableResolutions
        {
            get
            {
                return this.GetAvailableResolutions(this.CurrentBeamType);
            }
        }

        public ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType)
        {
            return this.GetAvailableResolutions(beamType, this.filterSquareResolutions);
        }

        public ReadOnlyCollection<ScanResolution> GetAvailableLiveResolutions(BeamType beamType)
        {
            return this.GetAvailableResolutions(beamType, true);
        }

        /// <summary>
        /// Works on a copy of the instrument's list. Ion resolutions pass through unchanged.
        /// Electron resolutions either lose their square entries or, when big snapshots are
        /// supported, gain 16384×16384 (and the oversized sizes if enabled), each appended only
        /// when missing.
        /// </summary>
        private ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType, bool noSquareResolutions)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            IList<ScanResolution> resolutions;
            switch (beamType)
            {
                case BeamType.Ion:
                    resolutions = SalMicroscope.Beams.IonBeam.Scanning.Resolutions;
                    break;
                case BeamType.Electron:
                    resolutions = SalMicroscope.Beams.ElectronBeam.Scanning.Resolutions;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            var result = new List<ScanResolution>(resolutions);
            if (beamType == BeamType.Electron)
            {
                if (noSquareResolutions)
                {
                    // The loop enumerates the source list while removing from the copy, so the
                    // collection being enumerated is never modified.
                    foreach (var resolution in resolutions)
                    {
                        if (resolution.Width == resolution.Height)
                        {
                            result.Remove(resolution);
                        }
                    }
                }
                else if (this.IsBigSnapshotSupported)
                {
                    var bigResolution = new ScanResolution(16384, 16384);
                    if (!result.Contains(bigResolution))
                    {
                        result.Add(bigResolution);
                    }

                    // The oversized squares are added only on top of the big-snapshot entry and
                    // only when the static configuration flag enabled them.
                    if (enableOversizedResolutions)
                    {
                        bigResolution = new ScanResolution(32768, 32768);
                        if (!result.Contains(bigResolution))
                        {
                            result.Add(bigResolution);
                        }

                        bigResolution = new ScanResolution(65536, 65536);
                        if (!result.Contains(bigResolution))
                        {
                            result.Add(bigResolution);
                        }
                    }
                }
            }

            return new ReadOnlyCollection<ScanResolution>(result);
        }

        public ReadOnlyCollection<ScanResolutionOption> AvailableResolutionOptions
        {
            get
            {
                return this.GetAvailableResolutionOptions(this.CurrentBeamType);
            }
        }

        /// <summary>
        /// Square resolutions are always kept here (false is passed), but each is marked disabled
        /// unless big snapshots are supported. Non-square resolutions are always enabled.
        /// IsBigSnapshotSupported is evaluated once per resolution.
        /// </summary>
        public ReadOnlyCollection<ScanResolutionOption> GetAvailableResolutionOptions(BeamType beamType)
        {
            IList<ScanResolution> resolutions = this.GetAvailableResolutions(beamType, false);
            var options = new List<ScanResolutionOption>();
            foreach (var resolution in resolutions)
            {
                bool enabled = resolution.Width != resolution.Height || this.IsBigSnapshotSupported;
                options.Add(new ScanResolutionOption(resolution, enabled));
            }

            return new ReadOnlyCollection<ScanResolutionOption>(options);
        }

        /// <summary>
        /// Each beam is probed in its own try block, so a failure on one doesn't hide the others,
        /// and calling GetHashCode inside the try catches a beam object that fails when used.
        /// Infrared is never added to the list; it only sets NavCamAvailable when a NavCam detector
        /// type exists. The method throws if neither electron nor ion was found.
        /// </summary>
        private List<BeamType> GetAvailableBeams()
        {
            var beams = new List<BeamType>();
            try
            {
                if (SalMicroscope.Beams.ElectronBeam != null)
                {
                    SalMicroscope.Beams.ElectronBeam.GetHashCode();
                    beams.Add(BeamType.Electron);
                }
                else
                {
                    Log.Write("ElectronBeam is not available.", LogSeverity.Warning, "Notification", LogOriginator);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("ElectronBeam is not available due to exception", "Notification", LogOriginator, ex);
            }

            try
            {
                if (SalMicroscope.Beams.IonBeam != null)
                {
                    SalMicroscope.Beams.IonBeam.GetHashCode();
                    beams.Add(BeamType.Ion);
                }
                else
                {
                    Log.Write("IonBeam is not available.", LogSeverity.Warning, "Notification", LogOriginator);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("IonBeam is not available due to exception", "Notification", LogOriginator, ex);
            }

            try
            {
                if (SalMicroscope.Beams.InfraredBeam != null)
                {
                    SalMicroscope.Beams.InfraredBeam.GetHashCode();
                    if (SalMicroscope.Imaging.DetectorManager.AvailableDetectorTypes(BeamType.Infrared).Contains(DetectorType.NavCam))
                    {
                        this.NavCamAvailable = true;
                    }
                }
                else
                {
                    Log.Write("InfraredBeam is not available.", LogSeverity.Warning, "Notification", LogOriginator);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("InfraredBeam is not available due to exception", "Notification", LogOriginator, ex);
            }

            if (beams.Count == 0)
            {
                throw new Exception("No beams are available on this system.");
            }

            return beams;
        }

        public bool NavCamAvailable { get; private set; }

        /// <summary>
        /// If the NavCam is configured as external, the chamber must be vented. If that setting is
        /// unset or false, the NavCam state is always acceptable.
        /// </summary>
        public bool ProperStateForNavCam()
        {
            if (this.xtAppSettings.NavCamIsExternal.HasValue && this.xtAppSettings.NavCamIsExternal.Value)
            {
                return SalMicroscope.Vacuum.Chamber.ChamberState == VacuumState.Vented;
            }

            return true;
        }

        /// <summary>
        /// Returns a read-only wrapper over the live list, so callers see it change if
        /// ConnectToMicroscope replaces its contents.
        /// </summary>
        public ReadOnlyCollection<BeamType> AvailableBeams
        {
            get
            {
                return this.availableBeams.AsReadOnly();
            }
        }

        public ObservableCollection<MicroscopeMessage> StatusList
        {
            get
            {
                return this.statusList;
            }
        }

        /// <summary>
        /// Reads the raw stage position and subtracts the correction, so the UI sees corrected
        /// coordinates. When disconnected it returns a default position without touching the
        /// instrument.
        /// </summary>
        public Perseus.Base.Types.Position CurrentStagePosition
        {
            get
            {
                if (this.IsConnected)
                {
                    return this.GetUIPosition(SalMicroscope.Positioning.GetPosition(PositioningCoordinateSystem.Raw).ToBase());
                }

                return default(Perseus.Base.Types.Position);
            }
        }

        /// <summary>
        /// The correction is stored before the event is raised under the stage event lock, so
        /// handlers that read CurrentStagePosition already get positions with the new correction.
        /// For example, a raw X of 12 µm with a correction of 2 µm reads as 10 µm.
        /// </summary>
        public void SetPositionCorrection(Perseus.Base.Types.Length x, Perseus.Base.Types.Length y)
        {
            this.stageCorrectionX = x;
            this.stageCorrectionY = y;
            lock (this.stageMoveEventLock)
            {
                this.OnCurrentStagePositionChanged();
            }
        }

        public void GetPositionCorrection(out Perseus.Base.Types.Length x, out Perseus.Base.Types.Length y)
        {
            x = this.stageCorrectionX;
            y = this.stageCorrectionY;
        }

        private void ClearPositionCorrection()
        {
            this.SetPositionCorrection(Perseus.Base.Types.Length.Empty, Perseus.Base.Types.Length.Empty);
        }

        /// <summary>
        /// Inverse of GetUIPosition: X and Y get the correction added, while Z, R, AT and BT pass
        /// through unchanged, so converting one way and back returns the original position.
        /// </summary>
        private Perseus.Base.Types.Position GetMicroscopePosition(Perseus.Base.Types.Position pos)
        {
            return new Perseus.Base.Types.Position(pos.X + this.stageCorrectionX, pos.Y + this.stageCorrectionY, pos.Z, pos.R, pos.AT, pos.BT);
        }

        private Perseus.Base.Types.Position GetUIPosition(Perseus.Base.Types.Position pos)
        {
            return new Perseus.Base.Types.Position(pos.X - this.stageCorrectionX, pos.Y - this.stageCorrectionY, pos.Z, pos.R, pos.AT, pos.BT);
        }

        /// <summary>
        /// The instrument length is taken as a number of meters.
        /// </summary>
        public Length GetWorkingDistance(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            double workingDistance;
            switch (beamType)
            {
                case BeamType.Ion:
                    workingDistance = (double)(Quantity)SalMicroscope.Beams.IonBeam.WorkingDistance.TargetValue;
                    break;
                case BeamType.Electron:
                    workingDistance = (double)(Quantity)SalMicroscope.Beams.ElectronBeam.WorkingDistance.TargetValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Length(workingDistance, LinearUnit.Meters);
        }

        /// <summary>
        /// Throws LockedException only when another key holds the lock. Otherwise it writes the
        /// value without acquiring the lock itself.
        /// </summary>
        public void SetWorkingDistance(object key, BeamType beamType, Length workingDistance)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            if (this.systemLockService.IsLocked && !this.systemLockService.IsLockedBy(key))
            {
                throw new LockedException();
            }

            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.WorkingDistance.TargetValue = (Rendario.Common.Quantities.Length)workingDistance;
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.WorkingDistance.TargetValue = (Rendario.Common.Quantities.Length)workingDistance;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        public void SetScanningMode(object key, BeamType beamType, ScanMode mode)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            using (this.systemLockService.Lock(key))
            {
                switch (beamType)
                {
                    case BeamType.Ion:
                        SalMicroscope.Beams.IonBeam.Scanning.ScanMode.Mode = mode;
                        break;
                    case BeamType.Electron:
                        SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = mode;
                        break;
                    default:
                        throw new NotImplementedException("Not implemented for beamtype: " + beamType);
                }
            }
        }

        public Limits<Length> GetWorkingDistanceLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            Limits<Rendario.Common.Quantities.Length> limits;
            switch (beamType)
            {
                case BeamType.Ion:
                    limits = SalMicroscope.Beams.IonBeam.WorkingDistance.LogicalLimits;
                    break;
                case BeamType.Electron:
                    limits = SalMicroscope.Beams.ElectronBeam.WorkingDistance.LogicalLimits;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Limits<Length>(
                new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                new Length((double)(Quantity)limits.Max, LinearUnit.Meters));
        }

        /// <summary>
        /// Converts the instrument's length limits to meter-based Length values and re-raises them
        /// tagged with the ion beam. The electron handler below does the same for its beam.
        /// </summary>
        private void IonBeam_WorkingDistanceLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Length>> e)
        {
            var handler = this.WorkingDistanceLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Length>(BeamType.Ion, new Limits<Length>(
                    new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                    new Length((double)(Quantity)limits.Max, LinearUnit.Meters))));
            }
        }

        private void ElectronBeam_WorkingDistanceLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Length>> e)
        {
            var handler = this.WorkingDistanceLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Length>(BeamType.Electron, new Limits<Length>(
                    new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                    new Length((double)(Quantity)limits.Max, LinearUnit.Meters))));
            }
        }

        public event EventHandler<LimitsChangeEventArgs<Length>> WorkingDistanceLimitsChanged;

        public event EventHandler<BeamPropertyChangedEventArgs<Length>> WorkingDistanceChanged;

        protected void OnWorkingDistanceChanged(BeamType beamType, Length wd)
        {
            var handler = this.WorkingDistanceChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<Length>(beamType, wd));
            }
        }

        public Perseus.Base.Types.Length Hfw
        {
            get
            {
                return this.GetHfw(this.CurrentBeamType).ToBase();
            }
        }

        /// <summary>
        /// Unlike most getters here, this one also supports the infrared beam, so GetCurrentFov and
        /// CreatePreviewParameters work for it.
        /// </summary>
        public Length GetHfw(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            double hfw;
            switch (beamType)
            {
                case BeamType.Ion:
                    hfw = (double)(Quantity)SalMicroscope.Beams.IonBeam.HorizontalFieldWidth.TargetValue;
                    break;
                case BeamType.Electron:
                    hfw = (double)(Quantity)SalMicroscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue;
                    break;
                case BeamType.Infrared:
                    hfw = (double)(Quantity)SalMicroscope.Beams.InfraredBeam.HorizontalFieldWidth.TargetValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Length(hfw);
        }

        public Limits<Length> GetHfwLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            Limits<Rendario.Common.Quantities.Length> limits;
            switch (beamType)
            {
                case BeamType.Ion:
                    limits = SalMicroscope.Beams.IonBeam.HorizontalFieldWidth.LogicalLimits;
                    break;
                case BeamType.Electron:
                    limits = SalMicroscope.Beams.ElectronBeam.HorizontalFieldWidth.LogicalLimits;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Limits<Length>(
                new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                new Length((double)(Quantity)limits.Max, LinearUnit.Meters));
        }

        private void IonBeam_HfwLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Length>> e)
        {
            var handler = this.HfwLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Length>(BeamType.Ion, new Limits<Length>(
                    new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                    new Length((double)(Quantity)limits.Max, LinearUnit.Meters))));
            }
        }

        private void ElectronBeam_HfwLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Length>> e)
        {
            var handler = this.HfwLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Length>(BeamType.Electron, new Limits<Length>(
                    new Length((double)(Quantity)limits.Min, LinearUnit.Meters),
                    new Length((double)(Quantity)limits.Max, LinearUnit.Meters))));
            }
        }

        public event EventHandler<LimitsChangeEventArgs<Length>> HfwLimitsChanged;

        /// <summary>
        /// Converts the dwell time to seconds for the instrument, so 1 µs is written as 1e-6 s. No
        /// lock is taken.
        /// </summary>
        public void SetDwellTime(BeamType beamType, Dwell dwellTime)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.Scanning.DwellTime.ActualValue = new Rendario.Common.Quantities.Time(dwellTime.GetValue(TimeUnit.Seconds));
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = new Rendario.Common.Quantities.Time(dwellTime.GetValue(TimeUnit.Seconds));
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        public Limits<Dwell> GetDwellTimeLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            Limits<Rendario.Common.Quantities.Time> limits;
            switch (beamType)
            {
                case BeamType.Ion:
                    limits = SalMicroscope.Beams.IonBeam.Scanning.DwellTime.LogicalLimits;
                    break;
                case BeamType.Electron:
                    limits = SalMicroscope.Beams.ElectronBeam.Scanning.DwellTime.LogicalLimits;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Limits<Dwell>(
                new Dwell((double)(Quantity)limits.Min, TimeUnit.Seconds),
                new Dwell((double)(Quantity)limits.Max, TimeUnit.Seconds));
        }

        /// <summary>
        /// Converts the instrument's time limits to Dwell values in seconds and re-raises them
        /// tagged with the ion beam. The electron handler below does the same for its beam.
        /// </summary>
        private void IonBeam_DwellTimeLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Time>> e)
        {
            var handler = this.DwellTimeLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Dwell>(BeamType.Ion, new Limits<Dwell>(
                    new Dwell((double)(Quantity)limits.Min, TimeUnit.Seconds),
                    new Dwell((double)(Quantity)limits.Max, TimeUnit.Seconds))));
            }
        }

        private void ElectronBeam_DwellTimeLimitsChanged(object sender, EventArgs<Limits<Rendario.Common.Quantities.Time>> e)
        {
            var handler = this.DwellTimeLimitsChanged;
            if (handler != null)
            {
                var limits = e.Data;
                handler(this, new LimitsChangeEventArgs<Dwell>(BeamType.Electron, new Limits<Dwell>(
                    new Dwell((double)(Quantity)limits.Min, TimeUnit.Seconds),
                    new Dwell((double)(Quantity)limits.Max, TimeUnit.Seconds))));
            }
        }

        /// <summary>
        /// Both bounds are inclusive. With limits of 100 ns to 100 µs, the result is 100 ns, 300
        /// ns, 1, 3, 10, 30 and 100 µs (seven entries), keeping the default list's ascending order.
        /// </summary>
        public ReadOnlyCollection<Dwell> GetDwellTimeList(BeamType beamType)
        {
            var dwellTimes = new List<Dwell>();
            var limits = this.GetDwellTimeLimits(beamType);
            foreach (var dwell in this.defaultDwellList)
            {
                if (dwell >= limits.Min && dwell <= limits.Max)
                {
                    dwellTimes.Add(dwell);
                }
            }

            return dwellTimes.AsReadOnly();
        }

        public event EventHandler<LimitsChangeEventArgs<Dwell>> DwellTimeLimitsChanged;

        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        public event EventHandler<HfwChangedEventArgs> HfwChanged;

        public event EventHandler<BeamPropertyChangedEventArgs<Length>> BeamHfwChanged;

        /// <summary>
        /// BeamHfwChanged is raised for every beam. HfwChanged is raised only when the beam is the
        /// current one, so listeners to HfwChanged see changes of the active field of view only.
        /// </summary>
        private void OnHfwChanged(BeamType beamType, Length hfw)
        {
            var handler = this.BeamHfwChanged;
            if (handler != null)
            {
                handler(this, new BeamPropertyChangedEventArgs<Length>(beamType, hfw));
            }

            if (beamType == this.CurrentBeamType)
            {
                var hfwHandler = this.HfwChanged;
                if (hfwHandler != null)
                {
                    hfwHandler(this, new HfwChangedEventArgs(hfw.ToBase()));
                }
            }
        }
    }
}
