/*
 * Decides whether tile layers that carry this plugin's Guid can be queued, acquired or stitched,
 * and estimates their disk size and acquisition time. It does this by reading the per-layer
 * XtAcquisitionParameters held in the layer data cache together with the live state of the
 * microscope manager. New, copied, split and template-derived layers get their parameters filled
 * from the template, from the source layer, from the current microscope state or, when no
 * microscope is connected, from fixed defaults. Templates carry the parameters both as an object
 * and as a Base64 string of the serialized object, and the template methods move values between
 * those forms and the layer cache.
 */
using RENDARIO.Applications.Common.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Common.ViewModels.Tiling;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Angle = Rendario.Types.Angle;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Most entry points first compare the layer's or template's PluginGuid with PluginGuid, which
    /// comes from the injected descriptor. Layers of other plugins are then refused with false or,
    /// for time estimates, with an exception.
    /// </summary>
    public class XtTileLayerManager : ITileLayerManager, IPluginInteroperability, ITileSetTemplateManager, IPluginDescriptor
    {
        #region fields
        /// <summary>
        /// Holds one XtAcquisitionParameters per layer. GetParameters can yield null for a layer
        /// with none, as CanBeQueued checks, while GetOrCreateParameters is used wherever values
        /// are written or must exist.
        /// </summary>
        protected readonly ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache;
        /// <summary>
        /// The two critical-acquisition-time properties read and write this settings object
        /// directly, so a change made through this manager lands in the shared settings instance.
        /// </summary>
        protected readonly XtAppSettings xtSettings;
        /// <summary>
        /// Supplies live microscope state: connection, beam type, stage axes, scan rotation, dwell,
        /// working distance and resolution. Most methods call it without a null test and so expect
        /// it to be set; MicroscopeAvailable and EstimateAcquisitionTime also handle null.
        /// </summary>
        protected readonly IXtMicroscopeManager xtMicroscopeManager;
        /// <summary>
        /// Source of PluginGuid, which every ownership test in this class compares against.
        /// </summary>
        protected readonly IPluginDescriptor pluginDescriptor;
        protected readonly IServiceFactory serviceFactory;

        /// <summary>
        /// Limits cache
        /// </summary>
        private readonly Dictionary<Guid, XtTileLayerLimits> limitsCache = new Dictionary<Guid, XtTileLayerLimits>();
        #endregion

        #region ctor
        /// <summary>
        /// Stores the injected services and subscribes to the settings' PropertyChanged event, so
        /// the settings object holds a reference to this manager through that handler.
        /// </summary>
        public XtTileLayerManager(IXtMicroscopeManager xtMicroscopeManager, IServiceFactory serviceFactory, XtAppSettings xtSettings, IPluginDescriptor pluginDescriptor, ILayerDataCache<XtAcquisitionParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.xtSettings = xtSettings;
            this.pluginDescriptor = pluginDescriptor;
            this.serviceFactory = serviceFactory;
            this.xtMicroscopeManager = xtMicroscopeManager;
            xtSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(xtSettings_PropertyChanged);
        }

        private void xtSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
        #endregion

        #region ITileLayerManager
        /// <summary>
        /// True only when a manager exists and reports a connection. Queuing, applying settings and
        /// the choice between live and fixed defaults in OnCreateNewTileLayer depend on it.
        /// </summary>
        private bool MicroscopeAvailable
        {
            get { return this.xtMicroscopeManager != null && this.xtMicroscopeManager.IsConnected; }
        }

        /// <summary>
        /// A layer belongs to this plugin when its PluginGuid equals the descriptor's Guid. The
        /// method is virtual, so a derived manager can change which layers it serves.
        /// </summary>
        public virtual bool CanServe(ITileLayer layer)
        {
            return (layer.PluginGuid == this.PluginGuid);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first failure with its message:
        /// connection, a running job on this layer, ownership, MIP layer, already complete,
        /// parameters present, interpolation points set, stage axes, then scan rotation. A layer
        /// failing several checks therefore reports only the earliest one.
        /// </summary>
        public bool CanBeQueued(ITileLayer layer, out string reasonWhyNot)
        {
            reasonWhyNot = string.Empty;

            if(!MicroscopeAvailable)
            {
                reasonWhyNot = "Microscope not available.";
                return false;
            }

            // Only a running tile-layer job whose TileLayerGuid matches this layer blocks queuing.
            // Any other job, or no job, lets the check pass.
            var currentJob = serviceFactory.GetService<IJobDirector>().CurrentJob as ITileLayerJob;
            if (currentJob != null && currentJob.TileLayerGuid == layer.Guid)
            {
                reasonWhyNot = "Job is running.";
                return false;
            }

            // check that layer is XT tile layer
            if (!this.CanServe(layer))
            {
                reasonWhyNot = "Tile layer created for different platform.";
                return false;
            }

            // check that layer is not MIP
            if (layer.IsMIPLayer)
            {
                reasonWhyNot = "MIP layer is read-only.";
                return false;
            }

            // check if all tiles have already been acquired
            if (layer.AllTilesAreAcquired)
            {
                reasonWhyNot = "All tiles have been acquired.";
                return false;
            }

            // get parameters
            var acquisitionParams = tileLayerDataCache.GetParameters(layer);
            // This null test has to come before IsWDPointSets, which reads the cached parameters
            // without guarding against null.
            if (acquisitionParams == null)
            {
                reasonWhyNot = "No acquisition parameters available for the layer.";
                return false;
            }

            // check if interpolated work distance are set
            if (!this.IsWDPointSets(layer))
            {
                reasonWhyNot = "One or more interpolated focus points has not been set.";
                return false;
            }

            // get unavailable axes
            StageAxisMask unavailableAxes;

            // check that all required axes are available
            if (!this.CheckAxes(layer, out unavailableAxes))
            {
                // Builds a comma-joined list in X, Y, R order, and hasMoreAxes becomes true once a
                // second name is appended. Example: X and R missing gives "Axes X, R ... are";
                // only Y missing gives "Axis Y ... is".
                bool hasMoreAxes = false;
                var axisList = new StringBuilder();
                if (unavailableAxes.HasFlag(StageAxisMask.X))
                    axisList.Append("X");
                if (unavailableAxes.HasFlag(StageAxisMask.Y))
                {
                    if (axisList.Length > 0)
                    {
                        axisList.Append(", ");
                        hasMoreAxes = true;
                    }
                    axisList.Append("Y");
                }
                if (unavailableAxes.HasFlag(StageAxisMask.R))
                {
                    if (axisList.Length > 0)
                    {
                        axisList.Append(", ");
                        hasMoreAxes = true;
                    }
                    axisList.Append("R");
                }
                reasonWhyNot = $"The tile set cannot be acquired. {(hasMoreAxes ? "Axes" : "Axis")} {axisList} required for the acquisition {(hasMoreAxes ? "are" : "is")} locked or not available.";
                return false;
            }

            // check that scan rotation is settable if required (and thus set to the desired value)
            if (!CheckScanRotation(layer))
            {
                // The message states the layer's required scan rotation in degrees.
                reasonWhyNot = $"The tile set cannot be acquired. It requires the scan rotation angle {layer.ScanRotation.Degrees}°. The angle cannot be set.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acquisition applies exactly the queuing rules, and the reason text comes from
        /// CanBeQueued.
        /// </summary>
        public bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot)
        {
            reasonWhyNot = string.Empty;

            return CanBeQueued(layer, out reasonWhyNot);
        }

        public bool CanBeExported(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Returns false only when the working distance option is WdInterpolation and at least one
        /// of the three interpolation working distances is null. Any other option, or no option at
        /// all, passes. Callers need cached parameters to exist, because they are read without a
        /// null guard.
        /// </summary>
        public bool IsWDPointSets(ITileLayer layer)
        {
            XtAcquisitionParameters xtpars = tileLayerDataCache.GetParameters(layer);

            if(xtpars.WorkingDistanceOption != null)
            {
                // if focus option selected is "Focus Interpolation Now" or "Focus Interpolation Each Tile"
                if(xtpars.WorkingDistanceOption.Value == WorkingDistanceOption.WdInterpolation)
                {
                    if(xtpars.WdInterpolationData.WorkingDistance1 == null || xtpars.WdInterpolationData.WorkingDistance2 == null || xtpars.WdInterpolationData.WorkingDistance3 == null)
                        return false;
                }
            }

            return true;
        }

        public bool IsStitchingSupported(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// X and Y count as unavailable whenever the manager does not report them. A missing R axis
        /// matters only when the layer origin has an angle and the stage either reports no angle or
        /// sits farther than StageAngleTolerance from it. A layer without rotation, or one already
        /// at its angle, therefore passes without R. The mask collects every failing axis for the
        /// message in CanBeQueued.
        /// </summary>
        public bool CheckAxes(ITileLayer tileLayer, out StageAxisMask unavailableAxes)
        {
            unavailableAxes = StageAxisMask.None;

            if(!xtMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.X))
                unavailableAxes |= StageAxisMask.X;

            if(!xtMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.Y))
                unavailableAxes |= StageAxisMask.Y;

            if(!xtMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.R))
            {
                var layerOrigin = tileLayer.Origin;

                if(layerOrigin.R != null)
                {
                    if(xtMicroscopeManager.CurrentStagePosition.R == null)
                    {
                        unavailableAxes |= StageAxisMask.R;
                    }
                    else
                    {
                        // Absolute difference in radians. Example: an origin at 0.10 rad and a
                        // stage at 0.12 rad give 0.02 rad, which passes if the tolerance is at
                        // least that.
                        var angleDelta = Math.Abs(layerOrigin.R.Value.Radians - xtMicroscopeManager.CurrentStagePosition.R.Value.Radians);
                        if(angleDelta > XtMicroscopeManager.StageAngleTolerance.GetValue(AngleUnit.Radians))
                        {
                            unavailableAxes |= StageAxisMask.R;
                        }
                    }
                }
            }

            return (unavailableAxes == StageAxisMask.None);
        }

        /// <summary>
        /// Passes when the current scan rotation for the layer's beam is within
        /// ScanRotationAngleTolerance of the layer's ScanRotation, or when that rotation is
        /// controllable and can therefore be set. The beam comes from the layer parameters and
        /// falls back to the current beam.
        /// </summary>
        public bool CheckScanRotation(ITileLayer tileLayer)
        {
            // GetOrCreate, so running this check also creates cached parameters for a layer that
            // had none.
            var tileLayerData = tileLayerDataCache.GetOrCreateParameters(tileLayer);

            // get the scan rotation required
            var beamType = tileLayerData.BeamType ?? xtMicroscopeManager.CurrentBeamType;
            var layerScanRotation = tileLayer.ScanRotation;
            var currentScanRotation = Angle.Empty;

            // The rotation is only read when it is available for this beam; otherwise Angle.Empty
            // is compared against the layer's angle.
            if(xtMicroscopeManager.GetScanRotationAvailable(beamType))
                currentScanRotation = xtMicroscopeManager.GetScanRotation(beamType);

            // pass if the current angle is within the tolerance
            var angleDelta = Math.Abs(layerScanRotation.Radians - currentScanRotation.GetValue(AngleUnit.Radians));

            return (angleDelta <= XtMicroscopeManager.ScanRotationAngleTolerance.GetValue(AngleUnit.Radians))
                || xtMicroscopeManager.GetScanRotationControllable(beamType);   // or the scan rotation can be changed
        }

        /// <summary>
        /// Delegates entirely to the microscope manager, which receives the whole layer.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            xtMicroscopeManager.ApplyMicroscopeSettings(tileLayer);
        }

        /// <summary>
        /// Needs only a connected microscope and ownership, none of the further checks CanBeQueued
        /// makes.
        /// </summary>
        public bool CanApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            return MicroscopeAvailable && this.CanServe(tileLayer);
        }

        /// <summary>
        /// Only layers owned by this plugin may be sparse.
        /// </summary>
        public bool CanBeSparse(ITileLayer layer)
        {
            return this.CanServe(layer);
        }

        public bool CanReacquireTiles(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Unselected layers are outlined in yellow and selected ones in lime.
        /// </summary>
        public Color GetOutlineColor(ITileLayer layer)
        {
            if (!layer.IsSelected)
                return Color.Yellow;

            return Color.Lime;
        }

        public event EventHandler<OutlineEventArgs> OutlineColorChanged;

        /// <summary>
        /// Raises OutlineColorChanged with the color GetOutlineColor returns at the time of the
        /// call. Copying the delegate to a local first keeps a handler removed between the null
        /// test and the call from causing a null invocation.
        /// </summary>
        private void OnOutlineColorChanged(ITileLayer layer)
        {
            var eh = this.OutlineColorChanged;
            if (eh != null)
            {
                var color = this.GetOutlineColor(layer);
                eh(this, new OutlineEventArgs(layer, color));
            }
        }

        /// <summary>
        /// Estimate the size of the tile layer on disk
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="acquiredSize">size in bytes for tiles already on disk</param>
        /// <param name="wholeSize">size in bytes for tiles already on disk and remaining to be acquired</param>
        public void EstimateDataSize(ITileLayer layer, out long acquiredSize, out long wholeSize)
        {
            var imageFileService = serviceFactory.GetService<IImageDataService>();
            var tileLayerData = this.tileLayerDataCache.GetOrCreateParameters(layer);

            // number of quads enabled
            int numberOfQuads = tileLayerData.Quads.FindAll(o => o.Enabled).Count;
            // At least one quad is assumed, so a list with every quad disabled does not zero the
            // estimate.
            if (numberOfQuads == 0)     // we never know, a quad enabled parameter mighg have been created awhile ago!
                numberOfQuads = 1;

            // calculate a tile image size from dimension and bpp. Assume tags to be 78500 on average 
            int bytesPerPixel = (layer.PixelFormat.BitsPerPixel == 16) ? 2 : 1;
            // Example: a 16-bit 1024×768 tile gives 2×786432+78500 = 1651364 bytes per image. Any
            // bit depth other than 16 counts one byte per pixel.
            long tileSize = bytesPerPixel * (layer.TilePixelWidth * layer.TilePixelHeight) + 78500;

            // parse all tiles of the various channels ...
            acquiredSize = 0;
            wholeSize = 0;

            // Each tile counts once per time frame, plane and channel. An image on disk adds to
            // both totals, a missing image adds to the whole size only if its tile is queued, and
            // a missing image of an unqueued tile adds nothing.
            foreach (var tile in layer.Tiles)
            {
                for (int timeFrame = 0; timeFrame < layer.TimeFrames; timeFrame++)
                {
                    for (int plane = 0; plane < layer.Planes; plane++)
                    {
                        for (int channel = 0; channel < layer.ChannelDefinitions.Count; channel++)
                        {
                            // ... and calculate size based on file existence and tile queued state. 
                            if (imageFileService.HasTileImage(layer.Guid, tile.Row, tile.Column, plane, channel, timeFrame))
                            {
                                acquiredSize += tileSize;
                                wholeSize += tileSize;
                            }
                            else if (tile.Queued)
                            {
                                wholeSize += tileSize;
                            }
                        }
                    }
                }
            }

            // Both totals get 1% extra and are scaled by the quad count. Example: 10 stored images
            // of 1651364 bytes with 2 quads give 16513640×1.01×2 = 33357552 bytes after truncation
            // to long.
            acquiredSize = (long)(acquiredSize * 1.01 * numberOfQuads);
            wholeSize = (long)(wholeSize * 1.01 * numberOfQuads);
        }

        /// <summary>
        /// Estimate acquisition time
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public TimeSpan EstimateAcquisitionTime(ITileLayer layer)
        {
            // Foreign layers raise an exception here instead of returning a value.
            if (!CanServe(layer))
            {
                throw new NotSupportedException("Only supports XT platforms.");
            }

            // Layer is already fully acquired (?)
            if (layer.AllTilesAreAcquired)
            {
                // A fully acquired layer needs no time.
                return TimeSpan.Zero;
            }

            // A layer without cached parameters is estimated with empty ones; none are stored.
            var parameters = tileLayerDataCache.GetParameters(layer) ?? new XtAcquisitionParameters();
            // Without a manager the estimate falls back to the electron beam and a 1 µs dwell. A
            // dwell stored in the parameters overrides either source.
            var beamType = xtMicroscopeManager == null ? BeamType.Electron : xtMicroscopeManager.CurrentBeamType;
            double dwellTimeSeconds = xtMicroscopeManager == null ? 1e-6d : xtMicroscopeManager.GetDwellTime(beamType).GetValue(TimeUnit.Seconds);

            if (parameters.DwellTime != null)
                dwellTimeSeconds = parameters.DwellTime.GetValue(TimeUnit.Seconds);

            // calculate pixel dwell time
            var time = dwellTimeSeconds
                 * (layer.TilePixelHeight * layer.TilePixelWidth) * (parameters.NumberOfFrames ?? 1);

            // apply the line integration factor
            if (parameters.LineIntegration.HasValue && parameters.LineIntegration.Value > 0)
                time *= parameters.LineIntegration.Value;

            // add overhead for scanning and SEM processing (empirically determined)
            TimeSpan estimatedTime = TimeSpan.FromSeconds(time) + TimeSpan.FromSeconds(0.5d);

            // add overhead for auto contrast/brightness
            if (parameters.AutoContrastBrightnessEnabled.HasValue && parameters.AutoContrastBrightnessEnabled.Value)
                estimatedTime += TimeSpan.FromSeconds(2d);

            // add overhead for WD autofocus
            if (parameters.WorkingDistanceOption == WorkingDistanceOption.AutoFocus)
                estimatedTime += TimeSpan.FromSeconds(12d);

            // aggregate additional time for pathologically long tiles
            Int64 pixels = layer.TilePixelHeight * layer.TilePixelWidth;
            // 10 × 10e-9 equals 1e-7 s per pixel, so a 4096×4096 tile of 16777216 pixels adds
            // about 1.68 s.
            estimatedTime += TimeSpan.FromSeconds(pixels * 10 * 10e-9);

            // Example for one tile: 1 µs dwell, 768×512 (393216 pixels), 1 frame, no line
            // integration gives 0.393 s scanning + 0.5 s + 0.039 s ≈ 0.93 s. Enabling auto
            // contrast/brightness and autofocus adds 14 s. No tile count enters the figure.
            return estimatedTime;
        }

        /// <summary>
        /// Returns false for other plugins' layers without touching them. Otherwise it fills each
        /// missing acquisition parameter, from the live microscope when connected and from fixed
        /// values when not. The fixed values are electron beam, 10 mm working distance, 1 ms dwell,
        /// 1 frame, 768×512 and 100 µm HFW. Values already in the cached parameters are kept.
        /// </summary>
        public virtual bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template)
        {
            if(layer.PluginGuid != PluginGuid)
                return false;

            // Set before the channel loop below, so for layers created here that loop takes its
            // 8-bit branch and sets 0 to 255.
            layer.PixelFormat = System.Windows.Media.PixelFormats.Gray8;

            // create XT specific information
            XtAcquisitionParameters xtpars = tileLayerDataCache.GetOrCreateParameters(layer);

            // apply settings, be flexible
            if(MicroscopeAvailable)
            {
                // BeamType is filled first because the working distance, dwell, frame and
                // resolution queries below are made for that beam.
                xtpars.BeamType = xtpars.BeamType ?? xtMicroscopeManager.CurrentBeamType;

                // NOTE: XtAcquisitionParameters.FixedWorkingDistance defaults to current WD
                if(xtpars.FixedWorkingDistance == null)
                    xtpars.FixedWorkingDistance = xtMicroscopeManager.GetWorkingDistance(xtpars.BeamType.Value);

                // NOTE: XtAcquisitionParameters.DwellTime defaults to current Dwell
                if(xtpars.DwellTime == null)
                    xtpars.DwellTime = xtMicroscopeManager.GetDwellTime(xtpars.BeamType.Value);

                // NOTE: XtAcquisitionParameters.NumberOfFrames defaults to current NoFrames
                if(xtpars.NumberOfFrames == null)
                    xtpars.NumberOfFrames = (int)xtMicroscopeManager.GetNumberOfFrames(xtpars.BeamType.Value);

                // NOTE: XtAcquisitionParameters.ScanResolution defaults to current Resolution
                if(xtpars.ScanResolution == null)
                    xtpars.ScanResolution = xtMicroscopeManager.GetScanResolution(xtpars.BeamType.Value);

                // Tile pixel dimensions follow the scan resolution, so the layer's tile size
                // matches the resolution stored in its parameters.
                if (xtpars.ScanResolution != null)
                {
                    layer.TilePixelWidth = xtpars.ScanResolution.Value.Width;
                    layer.TilePixelHeight = xtpars.ScanResolution.Value.Height;
                }

                // NOTE: TileLayer.TileHfw defaults to current detector HFW
                if (Length.Empty == layer.TileHfw)
                    layer.TileHfw = xtMicroscopeManager.CurrentFov.Width;
            }
            else
            {
                // by default always the electron beam
                xtpars.BeamType = xtpars.BeamType ?? Rendario.Common.Metadata.BeamType.Electron;

                if (xtpars.FixedWorkingDistance == null)
                    xtpars.FixedWorkingDistance = new Rendario.Types.Length(10.0, LinearUnit.Millimeters);

                if (xtpars.DwellTime == null)
                    xtpars.DwellTime = new Dwell(1.0, TimeUnit.MilliSeconds);

                if (xtpars.NumberOfFrames == null)
                    xtpars.NumberOfFrames = 1;

                if (xtpars.ScanResolution == null)
                {
                    xtpars.ScanResolution = new ScanResolution(768, 512);
                }

                if (xtpars.ScanResolution != null)
                {
                    layer.TilePixelWidth = xtpars.ScanResolution.Value.Width;
                    layer.TilePixelHeight = xtpars.ScanResolution.Value.Height;
                }

                // NOTE: TileLayer.HFW can be zero in a simulated mode
                if (Length.Empty == layer.TileHfw)
                    layer.TileHfw = Length.FromMicrometers(100.0f);
            }

            // Each channel's user intensity range is reset to the full range of the bit depth: 0
            // to 65535 for 16 bits, 0 to 255 otherwise.
            foreach (var channel in layer.ChannelDefinitions)
            {
                if (layer.PixelFormat.BitsPerPixel == 16)
                {
                    channel.UserMinPixelIntensity = 0;
                    channel.UserMaxPixelIntensity = 65535;
                }
                else
                {
                    channel.UserMinPixelIntensity = 0;
                    channel.UserMaxPixelIntensity = 255;
                }
            }

            return true;
        }

        /// <summary>
        /// Plugin GUID
        /// </summary>
        public Guid PluginGuid => pluginDescriptor.PluginGuid;

        /// <summary>
        /// Creates one XtTileLayerLimits per layer Guid on first request and returns that same
        /// instance afterwards, so the layer, manager and parameters are passed to it only once.
        /// GetOrCreateParameters still runs on every call, so cached parameters exist after any
        /// call.
        /// </summary>
        public ITileLayerLimits GetLimits(ITileLayer layer)
        {
            var tileLayerData = tileLayerDataCache.GetOrCreateParameters(layer);

            XtTileLayerLimits xtTilelimits;
            if (!limitsCache.TryGetValue(layer.Guid, out xtTilelimits))
            {
                xtTilelimits = new XtTileLayerLimits(layer, xtMicroscopeManager, tileLayerData);
                limitsCache.Add(layer.Guid, xtTilelimits);
            }

            return xtTilelimits;
        }
        /// <summary>
        /// Virtual names, so a derived plugin can present its own label and default layer name.
        /// </summary>
        public virtual string DisplayName => "EM Tile Set";

        public virtual string TileLayerDefaultName => "EMTileSet";

        /// <summary>
        /// Fixed capability flags: stage rotation, scan rotation and user creation are all reported
        /// as supported.
        /// </summary>
        public bool IsStageRotationSupported
        {
            get { return true; }
        }

        public bool IsScanRotationSupported
        {
            get { return true; }
        }

        public bool IsUserCreatable
        {
            get { return true; }
        }

        /// <summary>
        /// Passes straight through to the settings object, with no validation here.
        /// </summary>
        public TimeSpan CriticalTileAcquisitionTime
        {
            get { return xtSettings.CriticalTileAcquisitionTime; }
            set { xtSettings.CriticalTileAcquisitionTime = value; }
        }

        public bool DisplayCriticalAcquisitionTimeWarning
        {
            get { return xtSettings.DisplayCriticalAcquisitionTimeWarning; }
            set { xtSettings.DisplayCriticalAcquisitionTimeWarning = value; }
        }

        /// <summary>
        /// No grid-specific data is copied on import; the result only reports ownership.
        /// </summary>
        public virtual bool OnImportGrid(ITileLayer layer, ITileSetTemplate template)
        {
            return layer.PluginGuid == this.PluginGuid;
        }

        /// <summary>
        /// Copy grid extension point
        /// </summary>
        /// <param name="srcLayer">Source layer</param>
        /// <param name="destLayer">Destination layer</param>
        /// <returns><c>false</c> if the extension point cannot be applied, <c>true</c> otherwise</returns>
        public virtual bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer)
        {
            // Only the source layer's ownership is checked. The destination receives the source
            // parameters, and its tile pixel size follows the source scan resolution when one is
            // set. Any beam type still missing after the copy comes from the microscope, and so
            // does the dwell for that beam.
            if(srcLayer.PluginGuid != this.PluginGuid)
                return false;

            var layerDataSrc = tileLayerDataCache.GetOrCreateParameters(srcLayer);
            var layerDataDest = tileLayerDataCache.GetOrCreateParameters(destLayer);
            layerDataDest.CopyFrom(layerDataSrc);

            if (layerDataSrc.ScanResolution != null)
            {
                destLayer.TilePixelWidth = layerDataSrc.ScanResolution.Value.Width;
                destLayer.TilePixelHeight = layerDataSrc.ScanResolution.Value.Height;
            }

            layerDataDest.BeamType = layerDataDest.BeamType ?? xtMicroscopeManager.CurrentBeamType;

            if (layerDataDest.DwellTime == null)
                layerDataDest.DwellTime = xtMicroscopeManager.GetDwellTime(layerDataDest.BeamType.Value);
 
            return true;
        }

        /// <summary>
        /// export a tile layer to another project 
        /// </summary>
        /// <param name="sourceLayer">tile layer to be copied</param>
        /// <param name="targetLayer">resulting tile layer</param>
        public virtual void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer,
            IConfigurationProvider targetProjectConfigurationProvider)
        {
        }

        /// <summary>
        /// split a tile layer to other tile layer 
        /// </summary>
        /// <param name="source">source tile layer</param>
        /// <param name="targets">array of destination tile layers</param>
        /// channel tile acquisition parameter will be updated in this plugin
        public void OnSplitChannels(ITileLayer source, ITileLayer[] targets)
        {
            // Each target gets a full copy of the source parameters before its quads are filtered.
            var tileLayerData = tileLayerDataCache.GetOrCreateParameters(source);
            // Declared outside the loop, so each target continues after the quad kept by the
            // previous target.
            int iQuadIndex = -1;

            foreach (var target in targets)
            {
                bool bHaveOneCopy = false;
                var tileLayerDataDest = tileLayerDataCache.GetOrCreateParameters(target);
                tileLayerDataDest.CopyFrom(tileLayerData);
                // Keeps only the first enabled quad whose index is above iQuadIndex and disables
                // all others. Example: quads 0 to 2 enabled and 3 disabled with three targets, the
                // first target keeps quad 0, the second quad 1 and the third quad 2. A fourth
                // target would keep none.
                for (int i = 0; i < tileLayerDataDest.Quads.Count; i++)
                {
                    // we only copy the propertes of the first enabled quads and disable the others
                    if (tileLayerDataDest.Quads[i].Enabled && i > iQuadIndex && bHaveOneCopy == false)
                    {
                        iQuadIndex = i;
                        bHaveOneCopy = true;
                    }
                    else
                    {
                        // disable this quad as its properties have been taken from another quad already
                        tileLayerDataDest.Quads[i].Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The display is cleared on every plane change for these layers.
        /// </summary>
        public bool ClearOnDisplayPlaneChange(ITileLayer layer)
        {
            return true;
        }
        #endregion

        #region ITileSetTemplateManager
        /// <summary>
        /// A template's ownership is judged through the tile layer it carries.
        /// </summary>
        public bool CanServe(ITileSetTemplate template)
        {
            return template.TileLayer.PluginGuid == this.PluginGuid;
        }

        /// <summary>
        /// The target layer and the template's layer must both belong to this plugin.
        /// </summary>
        public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template)
        {
            return tileLayer.PluginGuid == this.PluginGuid && template.TileLayer.PluginGuid == this.PluginGuid;
        }

        /// <summary>
        /// Assigns the cached parameters object itself to PluginParametersObject and also stores
        /// its serialized form as Base64 text. When GetOrCreateParameters yields null, neither is
        /// set but true is still returned.
        /// </summary>
        public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != this.PluginGuid || template.TileLayer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            var tileLayerData = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            if (tileLayerData != null)
            {        
                // create an XML string from object containing template parameters          
                template.PluginParametersObject = tileLayerData;
                using (var stream = new MemoryStream())
                {
                    DataContractSerializer.Serialize(stream, tileLayerData);
                    // Base64 turns the serialized bytes into text that the string property can
                    // hold.
                    template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds PluginParametersObject from the Base64 text. OnApplyTemplate and
        /// OnCreateTileLayer read that object, so a template restored from text needs this call
        /// before either of them.
        /// </summary>
        public bool OnLoadTemplate(ITileSetTemplate template)
        {
            if (template.TileLayer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            using (var stream = new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters)))
            {
                template.PluginParametersObject = DataContractSerializer.Deserialize<XtAcquisitionParameters>(stream);
            }

            return true;
        }

        /// <summary>
        /// Serializes whatever object is currently held, through an as-cast to
        /// XtAcquisitionParameters, and replaces the stored text with it.
        /// </summary>
        public bool OnSaveTemplate(ITileSetTemplate template)
        {
            if (template.TileLayer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            // create an XML string from object containing template parameters
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, template.PluginParametersObject as XtAcquisitionParameters);
                template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
            }

            return true;
        }

        /// <summary>
        /// Applies the template first and stops with false if that fails. It then fills a missing
        /// beam type from the microscope and a missing dwell for that beam, querying the manager
        /// without a connection test.
        /// </summary>
        public bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            // assert that layer matches the template
            if (!OnApplyTemplate(tileLayer, template))
            {
                return false;
            }

            // create XT specific information
            XtAcquisitionParameters parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);

            // NOTE: XtAcquisitionParameters.BeamType defaults to CurrentMode
            if (parameters.BeamType == null)
                parameters.BeamType = xtMicroscopeManager.CurrentBeamType;

            if (parameters.DwellTime == null)
                parameters.DwellTime = xtMicroscopeManager.GetDwellTime(parameters.BeamType.Value);
            
            return true;
        }

        /// <summary>
        /// Copies the template parameters into the layer's cached parameters and sizes the tiles
        /// from the template scan resolution when one is set. PluginParametersObject must already
        /// hold XtAcquisitionParameters.
        /// </summary>
        public bool OnApplyTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            // assert that layer matches the template
            if (tileLayer.PluginGuid != this.PluginGuid
                || template.TileLayer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            // get XT specific information
            var xtTemplate = template.PluginParametersObject as XtAcquisitionParameters;
            var xtLayer = tileLayerDataCache.GetOrCreateParameters(tileLayer);

            xtLayer.CopyFrom(xtTemplate);

            if (xtTemplate.ScanResolution != null)
            {
                tileLayer.TilePixelWidth = xtTemplate.ScanResolution.Value.Width;
                tileLayer.TilePixelHeight = xtTemplate.ScanResolution.Value.Height;
            }

            return true;
        }

        /// <summary>
        /// Works in the opposite direction from OnApplyTemplate: the layer's cached parameters are
        /// copied into the template object. The serialized string is then refreshed, so the object
        /// and its text agree.
        /// </summary>
        public bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            // assert that layer matches the template
            if (tileLayer.PluginGuid != this.PluginGuid
                || template.TileLayer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            // get XT specific information
            var xtLayer = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            var xtTemplate = template.PluginParametersObject as XtAcquisitionParameters;

            xtTemplate.CopyFrom(xtLayer);

            // serialize both template and data
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, xtTemplate);
                template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
            }

            return true;
        }
        #endregion
    }
}
