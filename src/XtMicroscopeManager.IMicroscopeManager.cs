namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Common.Types;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Applications.SAL;
    using Rendario.Applications.SAL.Beams;
    using Rendario.Applications.SAL.Configuration;
    using Rendario.Applications.SAL.Imaging;
    using Rendario.Applications.SAL.Infrastructure;
    using Rendario.Applications.SAL.RetractableDevices;
    using Rendario.Common;
    using Rendario.Common.Quantities;
    using Rendario.Imaging.IO;
    using Rendario.Logging;
    using Rendario.Types;
    using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
    using BeamType = Rendario.Common.Metadata.BeamType;
    using FovRectangle = Rendario.Applications.Perseus.Base.Types.FovRectangle;
    using Length = Rendario.Types.Length;

    /// <summary>
    /// Implements IMicroscopeManager for an Xt-based microscope.
    /// </summary>
    public partial class XtMicroscopeManager
    {
        #region IMicroscopeManager implementation

        #region ITurnBeam implementation

        /// <summary>
        /// Turns a beam on or off.
        /// </summary>
        /// <param name="key">The lock key.</param>
        /// <param name="beamType">The beam to turn on or off.</param>
        /// <param name="on">True if the beam is to be turned on.</param>
        public void TurnBeam(object key, BeamType beamType, bool on)
        {
            // Beam switching goes through the lock. ExecuteSleepActions calls this with the
            // manager as its key.
            this.ThrowIfBeamNotAvailable(beamType);
            using (this.systemLockService.Lock(key))
            {
                Log.Write("Turning " + (on ? "on" : "off") + " beam: " + beamType, LogSeverity.Debug);

                switch (beamType)
                {
                    case BeamType.Ion:
                        SalMicroscope.Beams.IonBeam.BeamIsOn.TargetValue = on;
                        break;
                    case BeamType.Electron:
                        SalMicroscope.Beams.ElectronBeam.BeamIsOn.TargetValue = on;
                        break;
                    default:
                        throw (new NotImplementedException("Not implemented for beamtype: " + beamType));
                }
            }
        }

        #endregion

        #region ISleep implementation

        /// <summary>
        /// Requests the microsocpe go in to sleep mode.
        /// </summary>
        /// <param name="key">The lock key.</param>
        public void Sleep(object key)
        {
            using (this.systemLockService.Lock(key))
            {
                // Sleep is requested only when SAL reports it as startable; otherwise the request
                // is just logged.
                if (SalMicroscope.Instrument.SleepAction.IsStartable)
                {
                    Log.Write("Requesting sleep mode to microscope.", LogSeverity.Debug);
                    SalMicroscope.Instrument.Sleep();
                }
                else
                {
                    Log.Write("Unable to request sleep mode to microscope; it is not startable.", LogSeverity.Debug);
                }
            }
        }

        #endregion

        #region IRetractableDevices implementation

        /// <summary>
        /// Retracts the detectors.
        /// </summary>
        /// <param name="key">The lock key.</param>
        public void RetractDetectors(object key)
        {
            // Retracts only the BSE, STEM segment and optical LM devices, and only those that
            // report they can retract.
            using (this.systemLockService.Lock(key))
            {
                var deviceManager = SalMicroscope.RetractableDevices.RetractableDeviceManager;
                foreach (var device in deviceManager.DeviceList)
                {
                    if (device.DeviceType == RetractableDeviceType.BSEBackscatter ||
                        device.DeviceType == RetractableDeviceType.STEMSegmentDetector ||
                        device.DeviceType == RetractableDeviceType.OpticalLMDevice)
                    {
                        if (device.CanRetract.IsAvailable && device.CanRetract.ActualValue)
                        {
                            Log.Write(string.Format("Retracting detector {0}.", device.DeviceType.ToString()), LogSeverity.Debug);
                            device.Retract();
                        }
                    }
                }
            }
        }

        #endregion

        #region IStageDiameterGeometry implementation

        /// <summary>
        /// Gets the area covered by the current fov.
        /// </summary>
        /// <value>The current fov.</value>
        public IFovRectangle CurrentFov
        {
            get
            {
                return this.GetCurrentFov(this.CurrentBeamType);
            }
        }

        /// <summary>
        /// Width is the HFW. Height = width × pixel height / pixel width, so 1 mm at 1536x1024
        /// gives 0.667 mm. When offline an empty rectangle is returned.
        /// </summary>
        public FovRectangle GetCurrentFov(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            if (!this.IsConnected)
            {
                return new FovRectangle();
            }

            double width;
            switch (beamType)
            {
                case BeamType.Ion:
                    width = (double)(Quantity)SalMicroscope.Beams.IonBeam.HorizontalFieldWidth.TargetValue;
                    break;
                case BeamType.Electron:
                    width = (double)(Quantity)SalMicroscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue;
                    break;
                case BeamType.Infrared:
                    width = (double)(Quantity)SalMicroscope.Beams.InfraredBeam.HorizontalFieldWidth.TargetValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            // The scan resolution is used only for the aspect ratio.
            var scanResolution = this.GetScanResolution(beamType);
            var height = width * scanResolution.Height / scanResolution.Width;

            var fovWidth = Perseus.Base.Types.Length.FromMeters(width);
            var fovHeight = Perseus.Base.Types.Length.FromMeters(height);
            var currentPosition = this.CurrentStagePosition;
            var currentAngle = this.ScanRotationAngle;

            return new FovRectangle(currentPosition.X.Value, currentPosition.Y.Value, fovWidth, fovHeight, currentPosition.R.Value, currentAngle);
        }

        /// <summary>
        /// Guard used by almost every beam accessor: beams absent from AvailableBeams throw
        /// NotSupportedException.
        /// </summary>
        private void ThrowIfBeamNotAvailable(BeamType beamType)
        {
            if (!this.AvailableBeams.Contains(beamType))
            {
                throw new NotSupportedException("BeamType not supported: " + beamType);
            }
        }

        #endregion

        #region IMicroscopeProperties implementation

        public Ampere GetBeamCurrent(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Ampere beamCurrent;
            switch (beamType)
            {
                case BeamType.Ion:
                    beamCurrent = new Ampere((double)(Quantity)SalMicroscope.Beams.IonBeam.BeamCurrent.TargetValue, AmpereUnit.Ampere);
                    break;
                case BeamType.Electron:
                    beamCurrent = new Ampere((double)(Quantity)SalMicroscope.Beams.ElectronBeam.BeamCurrent.TargetValue, AmpereUnit.Ampere);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return beamCurrent;
        }

        /// <summary>
        /// Gets a value indicating whether or not the scan rotation property is available.
        /// </summary>
        /// <param name="beamType">The beam to get active for this check.</param>
        /// <returns>True if scan rotation is supported by the hardware, false otherwise.</returns>
        public bool GetScanRotationAvailable(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            return SalMicroscope.Beams[beamType].ScanRotation.IsAvailable;
        }

        /// <summary>
        /// Gets a value indicating whether or not the scan rotation value is currently controllable.
        /// </summary>
        /// <param name="beamType">The beam to get active for this check.</param>
        /// <returns>True if the scan rotation value is currently settable, false otherwise.</returns>
        public bool GetScanRotationControllable(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            // Settable only when the property exists and SAL currently allows control of it.
            return this.GetScanRotationAvailable(beamType) && SalMicroscope.Beams[beamType].ScanRotation.IsControllable;
        }

        /// <summary>
        /// Gets the available limits for the scan rotation.
        /// </summary>
        /// <param name="beamType">The beam to get active for this check.</param>
        /// <returns>The available limits for the beam's scan rotation.</returns>
        public Limits<Rendario.Types.Angle> GetScanRotationLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            // SAL limits are in radians. They are raw, so no calibration offset is applied.
            var rotationLimits = SalMicroscope.Beams[beamType].ScanRotation.LogicalLimits;
            return new Limits<Rendario.Types.Angle>(
                new Rendario.Types.Angle((double)(Quantity)rotationLimits.Min, AngleUnit.Radians),
                new Rendario.Types.Angle((double)(Quantity)rotationLimits.Max, AngleUnit.Radians));
        }

        /// <summary>
        /// Gets the scan rotation of the specified beam.
        /// </summary>
        /// <param name="beamType">Target beam.</param>
        /// <returns>The scan rotation of the beam.</returns>
        public Rendario.Types.Angle GetScanRotation(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Rendario.Types.Angle scanRotation;
            switch (beamType)
            {
                case BeamType.Ion:
                    scanRotation = this.FromSalScanRotation(beamType, SalMicroscope.Beams.IonBeam.ScanRotation.TargetValue);
                    break;
                case BeamType.Electron:
                    scanRotation = this.FromSalScanRotation(beamType, SalMicroscope.Beams.ElectronBeam.ScanRotation.TargetValue);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return scanRotation;
        }

        /// <summary>
        /// Sets the scan rotation of the specified beam.
        /// </summary>
        /// <param name="beamType">Target beam.</param>
        /// <param name="angle">The scan rotation.</param>
        public void SetScanRotation(BeamType beamType, Rendario.Types.Angle angle)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.ScanRotation.TargetValue = this.ToSalScanRotation(beamType, angle);
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.ScanRotation.TargetValue = this.ToSalScanRotation(beamType, angle);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        /// <summary>
        /// Adds or removes the status message that warns about a non-zero scan rotation.
        /// </summary>
        /// <param name="beamType">The beam the scan rotation belongs to.</param>
        /// <param name="angle">The scan rotation of the beam.</param>
        private void UpdateScanRotationWarning(BeamType beamType, Rendario.Types.Angle angle)
        {
            // Only the electron and ion beams carry a scan rotation warning, and other beams
            // throw.
            if (beamType != BeamType.Ion && beamType != BeamType.Electron)
            {
                throw new ArgumentException("Unknown beam type given to UpdateScanRotationWarning: " + beamType, "beamType");
            }

            // At most one warning per beam: an existing one is reused, and removed when the angle
            // is zero again.
            XtScanRotationWarningMicroscopeMessage warning = null;
            foreach (var message in this.StatusList)
            {
                var scanRotationWarning = message as XtScanRotationWarningMicroscopeMessage;
                if (scanRotationWarning != null && scanRotationWarning.BeamType == beamType)
                {
                    warning = scanRotationWarning;
                    break;
                }
            }

            if (angle.Equals(Rendario.Types.Angle.Empty))
            {
                if (warning != null)
                {
                    this.StatusList.Remove(warning);
                }
            }
            else if (warning == null)
            {
                this.StatusList.Add(new XtScanRotationWarningMicroscopeMessage(beamType, "Scan rotation of " + beamType + " beam is not 0"));
            }
        }

        /// <summary>
        /// Occurs when the scan rotation of a beam changes.
        /// </summary>
        public event EventHandler<BeamPropertyChangedEventArgs<Rendario.Types.Angle>> ScanRotationChanged;

        public Volt GetBeamHighVoltage(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Volt highVoltage;
            switch (beamType)
            {
                case BeamType.Ion:
                    highVoltage = new Volt((double)(Quantity)SalMicroscope.Beams.IonBeam.HighVoltage.TargetValue, VoltUnit.Volts);
                    break;
                case BeamType.Electron:
                    highVoltage = new Volt((double)(Quantity)SalMicroscope.Beams.ElectronBeam.HighVoltage.TargetValue, VoltUnit.Volts);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return highVoltage;
        }

        /// <summary>
        /// Gets the number of frames used by the specified beam during acquisition.
        /// </summary>
        /// <param name="beamType">Target beam type</param>
        /// <returns>Number of frames as an integer.</returns>
        public uint GetNumberOfFrames(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            uint frames = 1;

            switch (beamType)
            {
                case BeamType.Ion:
                case BeamType.Electron:
                    // Reads the SAL full-frame setting. SetNumberOfFrames writes the average
                    // filter, so reads and writes go through different paths.
                    frames = (uint)SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).ReadFullFrameScanSettings().NumberOfFrames;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return frames;
        }

        /// <summary>
        /// Sets the number of frames used by the specified beam during acquisition.
        /// </summary>
        /// <param name="beamType">Target beam type</param>
        /// <param name="frames">Number of frames</param>
        public void SetNumberOfFrames(BeamType beamType, uint frames)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                case BeamType.Electron:
                    SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).SetFilterSetting(FilterType.Average, (int)frames);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        /// <summary>
        /// Provides the frame count options of the beam.
        /// </summary>
        /// <param name="beamType">Target beam to for getting frame count.</param>
        /// <returns>The beam's frame count options.</returns>
        public IList<uint> GetNumberOfFramesList(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            return this.numberOfFramesList.AsReadOnly();
        }

        public Point GetBeamStigmation(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Point stigmation;
            switch (beamType)
            {
                case BeamType.Ion:
                    stigmation = (Point)SalMicroscope.Beams.IonBeam.Stigmator.TargetValue;
                    break;
                case BeamType.Electron:
                    stigmation = (Point)SalMicroscope.Beams.ElectronBeam.Stigmator.TargetValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return stigmation;
        }

        public TiltCorrectionData GetBeamTiltCorrection(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            TiltCorrectionData tiltCorrection = null;
            if (beamType == BeamType.Electron)
            {
                tiltCorrection = new TiltCorrectionData();
                tiltCorrection.TiltCorrectionAngle = new Rendario.Types.Angle((double)(Quantity)SalMicroscope.Beams.ElectronBeam.TiltCorrection.TiltCorrectionAngle.ActualValue, AngleUnit.Radians);
                tiltCorrection.PreTiltCorrectionAngle = new Rendario.Types.Angle((double)(Quantity)SalMicroscope.Beams.ElectronBeam.TiltCorrection.TiltCorrectionPreTilt.ActualValue, AngleUnit.Radians);
                tiltCorrection.Enabled = SalMicroscope.Beams.ElectronBeam.TiltCorrection.TiltCorrectionIsOn.ActualValue;
            }

            return tiltCorrection;
        }

        public ElectronBeamLensMode? GetLensMode(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            ElectronBeamLensMode? lensMode = null;
            if (beamType == BeamType.Electron && SalMicroscope.Beams.ElectronBeam.LensModeControl.IsAvailable)
            {
                lensMode = SalMicroscope.Beams.ElectronBeam.LensModeControl.LensMode;
            }

            return lensMode;
        }

        public Detector GetDetectorSettings(BeamType beamType, int quad)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Detector detector;
            switch (beamType)
            {
                case BeamType.Ion:
                    detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Ion, quad);
                    break;
                case BeamType.Electron:
                    detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, quad);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return detector;
        }

        /// <summary>
        /// Default quads: ion uses quad 2 and electron uses quad 1.
        /// </summary>
        public Detector GetDetectorSettings(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Detector detector;
            switch (beamType)
            {
                case BeamType.Ion:
                    detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Ion, 2);
                    break;
                case BeamType.Electron:
                    detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, 1);
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return detector;
        }

        public ScanResolution GetScanResolution(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            ScanResolution resolution;
            switch (beamType)
            {
                case BeamType.Ion:
                    resolution = SalMicroscope.Beams.IonBeam.Scanning.Resolution;
                    break;
                case BeamType.Electron:
                    resolution = SalMicroscope.Beams.ElectronBeam.Scanning.Resolution;
                    break;
                case BeamType.Infrared:
                    resolution = SalMicroscope.Beams.InfraredBeam.Scanning.Resolution;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return resolution;
        }

        public void SetScanResolution(BeamType beamType, ScanResolution scanResolution)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.Scanning.Resolution = scanResolution;
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.Scanning.Resolution = scanResolution;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        public Dwell GetDwellTime(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            double dwellTime;
            switch (beamType)
            {
                case BeamType.Ion:
                    dwellTime = (double)(Quantity)SalMicroscope.Beams.IonBeam.Scanning.DwellTime.ActualValue;
                    break;
                case BeamType.Electron:
                    dwellTime = (double)(Quantity)SalMicroscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return new Dwell(dwellTime, TimeUnit.Seconds);
        }

        /// <summary>
        /// Gets whether or not the specified beam supports turning line integration on or off.
        /// </summary>
        /// <param name="beamType">Target beam to check for line integration support.</param>
        /// <returns>True if beam type supports line integration, otherwise False.</returns>
        public bool GetLineIntegrationSupported(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            bool lineIntegrationSupported;
            switch (beamType)
            {
                case BeamType.Ion:
                    lineIntegrationSupported = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.IsAvailable;
                    break;
                case BeamType.Electron:
                    lineIntegrationSupported = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.IsAvailable;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return lineIntegrationSupported;
        }

        /// <summary>
        /// Gets the line integration count for the specified beam. E.G. 1, 2, and so on.
        /// Each sweep of the line is averaged.
        /// </summary>
        /// <param name="beamType">Target beam</param>
        /// <returns>Integer count for the line integration.</returns>
        public int GetLineIntegration(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            int lineIntegration;
            switch (beamType)
            {
                case BeamType.Ion:
                    lineIntegration = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
                    break;
                case BeamType.Electron:
                    lineIntegration = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return lineIntegration;
        }

        /// <summary>
        /// Sets the line integration of the beam.  E.G. 1, 2, and so on.
        /// Each sweep of the line is averaged.
        /// </summary>
        /// <param name="beamType">Target beam</param>
        /// <param name="integration">Integer count for the line integration.</param>
        public void SetLineIntegration(BeamType beamType, int integration)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = integration;
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = integration;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        /// <summary>
        /// Gets whether or not the specified beam supports turning scan interlacing on or off.
        /// </summary>
        /// <param name="beamType">Target beam to check for interlacing support</param>
        /// <returns>True if beam type supports interlacing, otherwise False.</returns>
        public bool GetScanInterlacingSupported(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            bool scanInterlacingSupported;
            switch (beamType)
            {
                case BeamType.Ion:
                    scanInterlacingSupported = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable;
                    break;
                case BeamType.Electron:
                    scanInterlacingSupported = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return scanInterlacingSupported;
        }

        /// <summary>
        /// Gets the scan interlacing of the specified beam.
        /// </summary>
        /// <param name="beamType">Target beam to check</param>
        /// <returns>Interlace factor</returns>
        public int GetScanInterlacing(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            int interlacing;
            switch (beamType)
            {
                case BeamType.Ion:
                    interlacing = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue;
                    break;
                case BeamType.Electron:
                    interlacing = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return interlacing;
        }

        /// <summary>
        /// Sets the scan interlacing of the specified beam.
        /// </summary>
        /// <param name="beamType">Target beam to check</param>
        /// <param name="interlace">Interlace factor</param>
        public void SetScanInterlacing(BeamType beamType, int interlace)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            switch (beamType)
            {
                case BeamType.Ion:
                    SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = interlace;
                    break;
                case BeamType.Electron:
                    SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = interlace;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }
        }

        /// <summary>
        /// Gets the allowable limits of the specified beamtype's line integration property.
        /// </summary>
        /// <param name="beamType">Target beam.</param>
        /// <returns>Limits of the device's current line integration capability</returns>
        public Limits<int> GetLineIntegrationLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            SAL.Limits<int> limit;
            switch (beamType)
            {
                case BeamType.Ion:
                    limit = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.LineIntegration.LogicalLimits;
                    break;
                case BeamType.Electron:
                    limit = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.LogicalLimits;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return limit;
        }

        private void IonBeam_LineIntegrationLimitsChanged(object sender, EventArgs<Limits<int>> e)
        {
            var handler = this.LineIntegrationLimitsChanged;
            if (handler != null)
            {
                handler(this, new LimitsChangeEventArgs<int>(BeamType.Ion, e.Data));
            }
        }

        private void ElectronBeam_LineIntegrationLimitsChanged(object sender, EventArgs<Limits<int>> e)
        {
            var handler = this.LineIntegrationLimitsChanged;
            if (handler != null)
            {
                handler(this, new LimitsChangeEventArgs<int>(BeamType.Electron, e.Data));
            }
        }

        public event EventHandler<LimitsChangeEventArgs<int>> LineIntegrationLimitsChanged;

        /// <summary>
        /// Gets the allowable limits of the specified beamtype's scan interlacing property.
        /// </summary>
        /// <param name="beamType">Target beam.</param>
        /// <returns>Limits of the device's current scan interlacing capability</returns>
        public Limits<int> GetScanInterlacingLimits(BeamType beamType)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            Limits<int> limit;
            switch (beamType)
            {
                case BeamType.Ion:
                    limit = SalMicroscope.Beams.IonBeam.Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimits;
                    break;
                case BeamType.Electron:
                    limit = SalMicroscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimits;
                    break;
                default:
                    throw new NotImplementedException("Not implemented for beamtype: " + beamType);
            }

            return limit;
        }

        private void IonBeam_ScanInterlacingLimitsChanged(object sender, EventArgs<Limits<int>> e)
        {
            var handler = this.ScanInterlacingLimitsChanged;
            if (handler != null)
            {
                handler(this, new LimitsChangeEventArgs<int>(BeamType.Ion, e.Data));
            }
        }

        private void ElectronBeam_ScanInterlacingLimitsChanged(object sender, EventArgs<Limits<int>> e)
        {
            var handler = this.ScanInterlacingLimitsChanged;
            if (handler != null)
            {
                handler(this, new LimitsChangeEventArgs<int>(BeamType.Electron, e.Data));
            }
        }

        public event EventHandler<LimitsChangeEventArgs<int>> ScanInterlacingLimitsChanged;

        /// <summary>
        /// Sets the beam shift.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="value">The value.</param>
        public void SetBeamShift(object key, BeamType beamType, SizeLength value)
        {
            this.ThrowIfBeamNotAvailable(beamType);

            using (this.systemLockService.Lock(key))
            {
                switch (beamType)
                {
                    case BeamType.Ion:
                        SalMicroscope.Beams.IonBeam.BeamShift.TargetValue = new Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Length>(value.Width.ToQuantity(), value.Height.ToQuantity());
                        break;
                    case BeamType.Electron:
                        SalMicroscope.Beams.ElectronBeam.BeamShift.TargetValue = new Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Length>(value.Width.ToQuantity(), value.Height.ToQuantity());
                        break;
                    default:
                        throw new NotImplementedException("Not implemented for beamtype: " + beamType);
                }
            }
        }

        #endregion

        #region IXtMicroscopeManager members

        /// <summary>
        /// Gets the microscope version of the connected machine if there is one, otherwise new version.
        /// </summary>
        public Version MicroscopeVersion
        {
            get
            {
                if (this.IsConnected)
                {
                    return new Version(SalMicroscope.InstrumentServices.InstrumentInfo.InstrumentServerVersion);
                }

                return new Version();
            }
        }

        /// <summary>
        /// Gets the model of the connecteod microscope or 'Unknown'.
        /// </summary>
        public string MicroscopeModel
        {
            get
            {
                if (this.IsConnected)
                {
                    return SalMicroscope.InstrumentServices.InstrumentInfo.SystemType;
                }

                return "Unknown";
            }
        }

        /// <summary>
        /// Gets a list of the currently supported imaging detector types for this SAL implementation.
        /// </summary>
        public static List<Type> KnownDetectorTypes
        {
            get
            {
                // A new list is built on every read, so callers may change their copy.
                return new List<Type>
                       {
                           typeof(DetectorCBS),
                           typeof(DetectorCDEM),
                           typeof(DetectorDualBSD),
                           typeof(DetectorETD),
                           typeof(DetectorHiResOptical),
                           typeof(DetectorHiResOpticalLowMag),
                           typeof(DetectorICE),
                           typeof(DetectorQuadBSD),
                           typeof(DetectorSTEM),
                           typeof(DetectorSTEM3),
                           typeof(DetectorTLD),
                           typeof(DetectorVCD)
                       };
            }
        }

        /// <summary>
        /// Handles the SAL Stage Moved event by signalling when the stage is moving.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void Positioning_StageMoved(object sender, EventArgs e)
        {
            lock (this.stageMoveEventLock)
            {
                this.OnCurrentStagePositionChanged();
            }
        }

        /// <summary>
        /// Handles the SAL Stage Moved Completed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void Positioning_StageMoveCompleted(object sender, EventArgs e)
        {
            lock (this.stageMoveEventLock)
            {
                this.OnCurrentStagePositionChanged();
            }
        }

        #endregion 

        #region IMicroscopeManager members

        /// <summary>
        /// Should be raised when the current stage position of the microscope has
        /// changed.
        /// </summary>
        private void OnCurrentStagePositionChanged()
        {
            var handler = this.CurrentStagePositionChanged;
            if (handler != null)
            {
                handler(this, new StagePositionChangedEventArgs(this.CurrentStagePosition));
            }
        }

        /// <summary>
        /// Checks if the device correctly responds to a call to SalMicroscope - this will implicity check
        /// for a connection.
        /// </summary>
        /// <returns>True if the device is connected, false otherwise</returns>
        private bool CheckIsConnected()
        {
            var connected = false;

            if (IsMicroscopeAvailable())
            {
                var scope = SalMicroscope;
                try
                {
                    scope.Positioning.RawPosition.ToString();
                    connected = true;
                }
                catch
                {
                    Log.Write("Microscope disconnected.", LogSeverity.Error, "InternalError");
                }
            }

            this.ConnectionState = connected ? MicroscopeConnectionState.Connected : MicroscopeConnectionState.Disconnected;
            this.keepAliveTimer.Enabled = this.IsConnected;
            this.reconnectTimer.Enabled = !this.IsConnected;
            return connected;
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the microscope is connected.
        /// </summary>
        /// <value>True if the microscope is connected, otherwise <c>False</c>.</value>
        public bool IsConnected
        {
            get { return this.isConnected; }
            set
            {
                if (this.isConnected != value)
                {
                    this.isConnected = value;
                    Log.Write("Microscope Connection changed: " + this.isConnected, LogSeverity.Info, "Notification", LogOriginator);
                    if (this.IsConnectedChanged != null)
                    {
                        this.IsConnectedChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// Gets or sets the connection state of the microscope.
        /// </summary>
        /// <value>The connection state of the microscope.</value>
        public MicroscopeConnectionState ConnectionState
        {
            get 
            { 
                return this.connectionState; 
            }
            set
            {
                if (this.connectionState != value)
                {
                    this.connectionState = value;
                    // IsConnected is derived from the state, and both raise their own change
                    // events.
                    this.IsConnected = this.connectionState == MicroscopeConnectionState.Connected;
                    if (this.ConnectionStateChanged != null)
                    {
                        this.ConnectionStateChanged(this, EventArgs.Empty);
                    }

                    // Axes are refreshed on every state change so a disconnected instrument
                    // reports no axes.
                    this.UpdateAxesAvailability();
                }
            }
        }

        public event EventHandler ConnectionStateChanged;

        /// <summary>
        /// Writes the layer's tile HFW and pixel size into its cached parameters, then applies all
        /// of them to the instrument.
        /// </summary>
        public void ApplyTileSetDefinition(object key, ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                throw new ArgumentNullException("tileLayer");
            }

            if (!this.IsXtTileLayer(tileLayer))
            {
                throw new ArgumentException(string.Format("Tile Layer not supported"), "tileLayer");
            }

            var parameters = this.tileLayerDataCache.GetParameters(tileLayer);
            parameters.Hfw = (Length)(Rendario.Common.Quantities.Length)tileLayer.TileHfw.ToQuantity();
            parameters.ScanResolution = new ScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);

            this.ApplyAcquisitionParameters(key, parameters);
        }

        /// <summary>
        /// Copies the live instrument settings into the layer's cached parameters, and syncs the
        /// layer's HFW and pixel size back from the beam.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                throw new ArgumentNullException("tileLayer");
            }

            if (!this.IsXtTileLayer(tileLayer))
            {
                throw new ArgumentException(string.Format("Microscope Platform type not supported"), "tileLayer");
            }

            var parameters = this.tileLayerDataCache.GetParameters(tileLayer);

            // Marks the parameters as beam-based. Only beam acquisitions get their scan resolution
            // applied later.
            parameters.AcquisitionType = AcquisitionType.Beam;

            BeamType beamType = parameters.BeamType ?? this.CurrentBeamType;

            if (beamType == BeamType.Electron &&
                SalMicroscope.Beams.ElectronBeam.LensModeControl.IsAvailable)
            {
                parameters.LensMode = SalMicroscope.Beams.ElectronBeam.LensModeControl.LensMode;
            }

            parameters.BeamHighVoltage = this.GetBeamHighVoltage(beamType);
            parameters.BeamCurrent = new Rendario.Types.Ampere((double)(Quantity)SalMicroscope.Beams[beamType].BeamCurrent.TargetValue, Rendario.Types.AmpereUnit.Ampere);

            foreach (var quad in parameters.Quads)
            {
                if (quad.Enabled)
                {
                    quad.Detector =
                            this.GetDetectorSettings(beamType, quad.QuadIndex);
                }
            }

            parameters.WorkingDistanceOption = WorkingDistanceOption.UseFixedValue;
            parameters.FixedWorkingDistance = this.GetWorkingDistance(beamType);
            parameters.BeamStigmation = this.GetBeamStigmation(beamType);

            parameters.DwellTime = this.GetDwellTime(beamType);
            parameters.NumberOfFrames = (int)this.GetNumberOfFrames(beamType);
            parameters.LineIntegration = (uint)this.GetLineIntegration(beamType);
            parameters.ScanInterlacing = (uint)this.GetScanInterlacing(beamType);
            Perseus.Base.Types.Length hfw = this.GetHfw(beamType).ToBase();
            // TotalHfw is saved before TileHfw is set and restored afterwards, in case the tile
            // setter changes it.
            Perseus.Base.Types.Length totalHfw = tileLayer.TotalHfw;
            tileLayer.TileHfw = hfw;
            tileLayer.TotalHfw = totalHfw;
            ScanResolution scanResolution = this.GetScanResolution(beamType);
            parameters.ScanResolution = scanResolution;
            tileLayer.TilePixelWidth = scanResolution.Width;
            tileLayer.TilePixelHeight = scanResolution.Height;
        }

        /// <summary>
        /// Convenience method for configuring the beam to the specified parameters.
        /// </summary>
        /// <param name="key">The lock key.</param>
        /// <param name="parameterObject">The XT-specific beam parameters.</param>
        public void ApplyAcquisitionParameters(object key, IAcquisitionParameters parameterObject)
        {
            var beamParameters = (XtAcquisitionParameters)parameterObject;

            BeamType beamType = beamParameters.BeamType ?? this.CurrentBeamType;

            this.ThrowIfBeamNotAvailable(beamType);

            using (this.systemLockService.Lock(key))
            {
                if (beamParameters.LensMode != null && beamType == BeamType.Electron && this.xtAppSettings.CanChangeLensMode)
                {
                    // The enum is compared by name, so that DoNotChange leaves the lens mode
                    // unchanged.
                    if (beamParameters.LensMode.Value.ToString() != "DoNotChange" && SalMicroscope.Beams.ElectronBeam.LensModeControl.IsAvailable)
                    {
                        SalMicroscope.Beams.ElectronBeam.LensModeControl.LensMode = beamParameters.LensMode.Value;
                    }
                }

                if (beamParameters.BeamHighVoltage != null)
                {
                    SalMicroscope.Beams[beamType].HighVoltage.TargetValue = new Rendario.Common.Quantities.Voltage(beamParameters.BeamHighVoltage.GetValue(VoltUnit.Volts));
                }

                if (beamParameters.BeamCurrent != null)
                {
                    SalMicroscope.Beams[beamType].BeamCurrent.TargetValue = new Rendario.Common.Quantities.Current(beamParameters.BeamCurrent.GetValue(AmpereUnit.Ampere));
                }

                foreach (var quad in beamParameters.Quads)
                {
                    if (quad.Enabled && quad.Detector != null)
                    {
                        SalMicroscope.Imaging.DetectorManager.SetDetector(beamType, quad.Detector, quad.QuadIndex);
                    }
                }

                // The stage reaches the beam's sight position before the working distance is set.
                this.EnsureSightPosition(beamType);

                if (beamParameters.WorkingDistanceOption != null)
                {
                    Length workingDistance = null;
                    switch (beamParameters.WorkingDistanceOption.Value)
                    {
                        case WorkingDistanceOption.UseFixedValue:
                            workingDistance = beamParameters.FixedWorkingDistance;
                            break;
                    }

                    if (workingDistance != null)
                    {
                        // The electron working distance skips degaussing unless the settings ask
                        // for it.
                        if (beamType == BeamType.Electron && !this.xtAppSettings.WorkingDistanceUseDegauss)
                        {
                            SalMicroscope.Beams[beamType].WorkingDistance.TargetValueNoDegauss = (Rendario.Common.Quantities.Length)workingDistance;
                        }
                        else
                        {
                            SalMicroscope.Beams[beamType].WorkingDistance.TargetValue = (Rendario.Common.Quantities.Length)workingDistance;
                        }

                        // Stigmation is applied only together with a fixed working distance.
                        if (beamParameters.BeamStigmation != null)
                        {
                            var stigmatorX = new Rendario.Common.Quantities.Voltage(beamParameters.BeamStigmation.Value.X);
                            var stigmatorY = new Rendario.Common.Quantities.Voltage(beamParameters.BeamStigmation.Value.Y);
                            var stigmation = new PointVolt((double)(Quantity)stigmatorX, (double)(Quantity)stigmatorY, VoltUnit.Volts);
                            var stigmatorLimits = SalMicroscope.Beams[beamType].Stigmator.LogicalLimits;

                            // Both limits are exclusive, and the negated comparisons also reject
                            // NaN. An out-of-range value throws before anything is written.
                            if (!(stigmation.X.GetValue(VoltUnit.Volts) > ((Quantity)stigmatorLimits.Min.X).Value)
                                || !(stigmation.X.GetValue(VoltUnit.Volts) < ((Quantity)stigmatorLimits.Max.X).Value))
                            {
                                Volt Max = new Volt((double)(Quantity)stigmatorLimits.Max.X, Rendario.Types.VoltUnit.Volts);
                                Volt Min = new Volt((double)(Quantity)stigmatorLimits.Min.X, Rendario.Types.VoltUnit.Volts);
                                throw new Exception(String.Format("X beam stigmation is out side of logical limits Min={0} : Max={1}", Min.ToString("0.##", Rendario.Types.VoltUnit.Volts),
                                    Max.ToString("0.##", Rendario.Types.VoltUnit.Volts)));
                            }

                            if (!(stigmation.Y.GetValue(VoltUnit.Volts) > ((Quantity)stigmatorLimits.Min.Y).Value)
                                || !(stigmation.Y.GetValue(VoltUnit.Volts) < ((Quantity)stigmatorLimits.Max.Y).Value))
                            {
                                Volt Min = new Volt((double)(Quantity)stigmatorLimits.Min.Y, Rendario.Types.VoltUnit.Volts);
                                Volt Max = new Volt((double)(Quantity)stigmatorLimits.Max.Y, Rendario.Types.VoltUnit.Volts);
                                throw new Exception(String.Format("Y beam stigmation is out side of logical limits Min={0} : Max={1}", Min.ToString("0.##", VoltUnit.Volts),
                                    Max.ToString("0.##", Rendario.Types.VoltUnit.Volts)));
                            }

                            SalMicroscope.Beams[beamType].Stigmator.TargetValue = new Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Voltage>(stigmatorX, stigmatorY);
                        }
                    }
                }

                if (beamParameters.DwellTime != null)
                {
                    SalMicroscope.Beams[beamType].Scanning.DwellTime.ActualValue = (Rendario.Common.Quantities.Time)beamParameters.DwellTime;
                }

                if (beamParameters.Hfw != null)
                {
                    SalMicroscope.Beams[beamType].HorizontalFieldWidth.TargetValue = (Rendario.Common.Quantities.Length)beamParameters.Hfw;
                }

                if (beamParameters.ScanResolution != null)
                {
                    if (beamParameters.AcquisitionType == AcquisitionType.Beam)
                    {
                        // Resolutions go through FindNearestResolution, so a square request
                        // becomes the closest non-square one.
                        SalMicroscope.Beams[beamType].Scanning.Resolution = FindNearestResolution(beamParameters.ScanResolution.Value, this.GetAvailableResolutions(beamType));
                    }
                }

                // More than one frame switches to averaging over that many frames; 1 or less turns
                // filtering off.
                if (beamParameters.NumberOfFrames != null)
                {
                    if (beamParameters.NumberOfFrames > 1)
                    {
                        SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).FilterType = FilterType.Average;
                        SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).SetFilterSetting(FilterType.Average, beamParameters.NumberOfFrames.Value);
                    }
                    else
                    {
                        SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).FilterType = FilterType.None;
                    }
                }

                if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                {
                    // When the property is supported, a null line integration or interlacing
                    // resets it to 1.
                    SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.ActualValue = beamParameters.LineIntegration == null ? 1 : (int)beamParameters.LineIntegration;
                }

                if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                {
                    SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = beamParameters.ScanInterlacing == null ? 1 : (int)beamParameters.ScanInterlacing;
                }
            }
        }

        /// <summary>
        /// Square requests are replaced by the non-square resolution with the closest width. For
        /// example, 1024x1024 with 1024x884 and 2048x1768 available gives 1024x884. With none
        /// closer than width 1, the result is 1x1. Non-square requests are returned unchanged.
        /// </summary>
        public static ScanResolution FindNearestResolution(ScanResolution tileResolution, IEnumerable<ScanResolution> availableResolutions)
        {
            if (tileResolution.Height == tileResolution.Width)
            {
                var closestResolution = new ScanResolution(1, 1);
                int closestDistance = Math.Abs(closestResolution.Width - tileResolution.Width);
                foreach (ScanResolution resolution in availableResolutions)
                {
                    if (resolution.Width != resolution.Height)
                    {
                        int newDistance = Math.Abs(resolution.Width - tileResolution.Width);
                        if (newDistance < closestDistance)
                        {
                            closestDistance = newDistance;
                            closestResolution = resolution;
                        }
                    }
                }

                tileResolution = closestResolution;
            }

            return tileResolution;
        }

        #endregion

        #region IStageRotation implementation

        /// <summary>
        /// Gets a value that indicates whether the stage supports an R axis.
        /// </summary>
        public bool IsStageRotationSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether out not the stage can be rotated currently.
        /// </summary>
        public bool CanRotateStage
        {
            get 
            { 
                return this.canRotateStage; 
            }

            private set
            {
                if (this.canRotateStage != value)
                {
                    this.canRotateStage = value;
                    if (this.CanRotateStageChanged != null)
                    {
                        this.CanRotateStageChanged(this, new Perseus.Base.Types.EventArgs<bool>(this.canRotateStage));
                    }
                }
            }
        }

        public event EventHandler<Perseus.Base.Types.EventArgs<bool>> CanRotateStageChanged;

        public StageAxisMask AvailableAxes
        {
            get
            {
                return this.availableAxes;
            }

            private set
            {
                if (this.availableAxes != value)
                {
                    this.availableAxes = value;
                    if (this.AvailableAxesChanged != null)
                    {
                        this.AvailableAxesChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler AvailableAxesChanged;
        #endregion

        #region IDisposable and IVacuum implementation

        /// <summary>
        /// Stops and disposes the connection timers.
        /// </summary>
        public void Dispose()
        {
            if (this.keepAliveTimer != null)
            {
                this.keepAliveTimer.Enabled = false;
                this.keepAliveTimer.Dispose();
            }

            if (this.reconnectTimer != null)
            {
                this.reconnectTimer.Enabled = false;
                this.reconnectTimer.Dispose();
            }
        }

        /// <summary>
        /// Requests that the microscope pump to HiVac.
        /// </summary>
        /// <param name="key">The key to unlock the Microscope</param>
        public void PumpToHiVac(object key)
        {
            using (this.systemLockService.Lock(key))
            {
                if (SalMicroscope.Vacuum.Chamber.VacuumMode.ActualValue == Rendario.Common.Metadata.VacuumMode.LoadLock)
                {
                    Log.Write("Pumping to HiVac.", LogSeverity.Debug);
                    SalMicroscope.Vacuum.Chamber.VacuumMode.TargetValue = Rendario.Common.Metadata.VacuumMode.HighVacuum;
                }
            }
        }

        #endregion

        #region IPreview implementation

        /// <summary>
        /// Gets a value indicating whether new previews that match the active beam will be created at a given HFW or at the current HFW.
        /// </summary>
        public bool PreviewHereWithHfwSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Creates an Acquisition parameters which can be used in laying down a preview image onto the canvas with the given Hfw.
        /// If Hfw is null, the beam's current HFW will be used.
        /// </summary>
        /// <param name="hfw">The desired HFW, if not specified the current beam's HFW will be used.</param>
        /// <returns>
        /// An IAcquisitionParameters which can be used to identity the desired microscope configuration where this preview
        /// will be laid down, which in turn will be used to request a preview.
        /// </returns>
        public IAcquisitionParameters CreatePreviewParameters(Perseus.Base.Types.Length? hfw)
        {
            return new XtAcquisitionParameters
            {
                BeamType = this.CurrentBeamType,
                Hfw = hfw.HasValue ? hfw.Value.ToRendarioType() : this.GetHfw(this.CurrentBeamType)
            };
        }

        #endregion

        #region IScanRotation implementation

        /// <summary>
        /// Updates the device's scanning rotation limits based on the current beam type.
        /// </summary>
        /// <param name="beamType">The desired beam to target for the limit retrieval from SAL.</param>
        private void UpdateScanRotation(BeamType beamType)
        {
            // Limits are refreshed only when supported; otherwise the previous limits stay.
            this.IsScanRotationSupported = this.GetScanRotationAvailable(beamType);
            this.CanSetScanRotation = this.GetScanRotationControllable(beamType);
            if (this.IsScanRotationSupported)
            {
                var salLimits = this.GetScanRotationLimits(beamType);
                this.ScanRotationLimits = new Perseus.Base.Types.Limits<Angle>()
                                          {
                                              Min = salLimits.Min.ToBase(),
                                              Max = salLimits.Max.ToBase()
                                          };
            }

            // Always notifies, because the new beam can have a different angle and FOV.
            this.OnScanRotationAngleChanged();
        }

        /// <summary>
        /// Gets or sets the current scanning rotation of the stage.
        /// </summary>
        public Angle ScanRotationAngle
        {
            get
            {
                return this.GetScanRotation(this.CurrentBeamType).ToBase();
            }

            set
            {
                this.SetScanRotation(this.CurrentBeamType, (Rendario.Types.Angle)(Rendario.Common.Quantities.Angle)value.ToQuantity());
            }
        }

        /// <summary>
        /// Occurs if the scan rotation value changes on this device via a set or SAL notification.
        /// </summary>
        public event EventHandler ScanRotationAngleChanged;

        /// <summary>
        /// Call this method when the scan rotation angle changes, and will notify listeners
        /// of that change.
        /// </summary>
        private void OnScanRotationAngleChanged()
        {
            if (this.ScanRotationAngleChanged != null)
            {
                this.ScanRotationAngleChanged(this, EventArgs.Empty);
            }

            if (this.HfwChanged != null)
            {
                // The FOV depends on the scan rotation, so HfwChanged is raised with the FOV
                // width.
                this.HfwChanged(this, new HfwChangedEventArgs(this.GetCurrentFov(this.CurrentBeamType).Width));
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not this microscope is capable of scan rotation.
        /// </summary>
        public bool IsScanRotationSupported
        {
            get
            {
                return this.isScanRotationSupported;
            }

            private set
            {
                if (this.isScanRotationSupported != value)
                {
                    this.isScanRotationSupported = value;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the scan rotation can currently be set.
        /// </summary>
        public bool CanSetScanRotation
        {
            get
            {
                return this.canSetScanRotation;
            }

            private set
            {
                if (this.canSetScanRotation != value)
                {
                    this.canSetScanRotation = value;
                    if (this.CanSetScanRotationChanged != null)
                    {
                        this.CanSetScanRotationChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the precision to which you should expect to be able to set the
        /// scan rotation.
        /// </summary>
        public Angle ScanRotationAnglePrecision
        {
            get
            {
                return ScanRotationAngleTolerance.ToBase();
            }
        }

        /// <summary>
        /// Gets the limits you should use for setting scan rotation angle.
        /// </summary>
        public Perseus.Base.Types.Limits<Angle> ScanRotationLimits
        {
            get
            {
                return this.scanRotationLimits;
            }

            private set
            {
                // Only a change in Min or Max raises the event.
                if (this.scanRotationLimits.Max != value.Max || this.scanRotationLimits.Min != value.Min)
                {
                    this.scanRotationLimits = value;
                    if (this.ScanRotationLimitsChanged != null)
                    {
                        this.ScanRotationLimitsChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler ScanRotationLimitsChanged;

        public event EventHandler CanSetScanRotationChanged;

        #endregion

        #region IStageGeometry implementation

        /// <summary>
        /// Indicates whether the plugin supports different calibration offsets for different beams
        /// </summary>
        /// <param name="beamType">The beam type to use for the calibration</param>
        public bool GetStageRotationCalibrationAvailable(BeamType beamType)
        {
            return true;
        }

        /// <summary>
        /// Sets the stage rotation calibration offset of a beam
        /// </summary>
        /// <param name="beam">The beam type to use for the calibration</param>
        /// <param name="angle">The calibration offset for the beam</param>
        public void SetStageRotationCalibrationOffset(BeamType beam, Angle angle)
        {
            // Offsets take effect only while StageRotationCalibrated is true.
            this.stageRotationCalibrationOffsets[beam] = angle;
        }

        /// <summary>
        /// Gets the stage rotation calibration offset of a beam
        /// </summary>
        /// <param name="beam">The beam type to use for the calibration</param>
        /// <returns>The calibration offset, or an empty angle if none is set</returns>
        public Angle GetStageRotationCalibrationOffset(BeamType beam)
        {
            if (this.stageRotationCalibrationOffsets.ContainsKey(beam))
            {
                return this.stageRotationCalibrationOffsets[beam];
            }
            else
            {
                return Angle.Empty;
            }
        }

        /// <summary>
        /// Clears the internal map of calibrated Scan Rotation offsets
        /// </summary>
        public void ClearStageRotationCalibrationOffsets()
        {
            this.stageRotationCalibrationOffsets.Clear();
        }

        /// <summary>
        /// True if Stage Rotation Calibration has occurred, false otherwise
        /// </summary>
        public bool StageRotationCalibrated { get; set; }

        /// <summary>
        /// SAL angle in radians minus the offset stored in degrees. For example, 0.1 rad with a 2°
        /// offset gives about 3.73°.
        /// </summary>
        private Rendario.Types.Angle FromSalScanRotation(BeamType beamType, Rendario.Common.Quantities.Angle angle)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            
            if (this.StageRotationCalibrated)
            {
                var offset = this.GetStageRotationCalibrationOffset(beamType);
                return new Rendario.Types.Angle((double)(Quantity)angle, AngleUnit.Radians) -
                    new Rendario.Types.Angle(offset.ToRendarioType().RawValue, AngleUnit.Degrees);
            }
            else
            {
                return new Rendario.Types.Angle((double)(Quantity)angle, AngleUnit.Radians);
            }
        }

        /// <summary>
        /// Inverse of FromSalScanRotation: the offset is added before writing to SAL.
        /// </summary>
        private Rendario.Common.Quantities.Angle ToSalScanRotation(BeamType beamType, Rendario.Types.Angle angle)
        {
            this.ThrowIfBeamNotAvailable(beamType);
            
            if (this.StageRotationCalibrated)
            {
                var offset = this.GetStageRotationCalibrationOffset(beamType);
                return (angle + new Rendario.Types.Angle(offset.ToRendarioType().RawValue, AngleUnit.Degrees)).ToQuantity();
            }
            else
            {
                return angle.ToQuantity();
            }
        }

        #endregion

        #region ITilePreviewCompatibility members

        public bool CanApplyTileSetDefinition(ITileLayer tileLayer)
        {
            return this.IsXtTileLayer(tileLayer);
        }

        #endregion

        #region IStagePrecision implementation

        /// <summary>
        /// Gets a value indicating whether the microscope is currently moving.
        /// </summary>
        public bool IsStageMoving
        {
            get 
            { 
                return this.isStageMoving; 
            }

            private set
            {
                if (this.isStageMoving != value)
                {
                    this.isStageMoving = value;
                    if (this.IsStageMovingChanged != null)
                    {
                        this.IsStageMovingChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler IsStageMovingChanged;

        /// <summary>
        /// Gets the X Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Length? XPrecision
        {
            get
            {
                return XAxisTolerance.ToBase();
            }
        }

        /// <summary>
        /// The Y Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Length? YPrecision
        {
            get
            {
                return YAxisTolerance.ToBase();
            }
        }

        /// <summary>
        /// The Z Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Length? ZPrecision
        {
            get
            {
                return ZAxisTolerance.ToBase();
            }
        }

        /// <summary>
        /// The AT Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Angle? ATPrecision
        {
            get 
            { 
                return ATTolerance.ToBase();
            }
        }

        /// <summary>
        /// The BT Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Angle? BTPrecision
        {
            get 
            { 
                return BTTolerance.ToBase();
            }
        }

        /// <summary>
        /// The Stage Rotation Precision of the microscope, null if not available
        /// </summary>
        public Perseus.Base.Types.Angle? RPrecision
        {
            get 
            { 
                return StageAngleTolerance.ToBase();
            }
        }
        #endregion

        /// <summary>
        /// Carries the target and the held lock to the worker, which releases the lock.
        /// </summary>
        private class MoveToParameters
        {
            /// <summary>
            /// Gets or sets Position.
            /// </summary>
            public Position Position { get; set; }

            /// <summary>
            /// Gets or sets Lock.
            /// </summary>
            public IDisposable Lock { get; set; }
        }
        #endregion
    }
}
