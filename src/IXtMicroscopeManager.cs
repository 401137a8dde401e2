using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using FovRectangle = Rendario.Applications.Perseus.Base.Types.FovRectangle;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Types;
using Angle = Rendario.Types.Angle;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Access to various microscope properties and ability to scan.
    /// </summary>
    public interface IXtMicroscopeManager : IXtManager, IMicroscopeManager, ITurnBeam, ISleep, IVacuum, IRetractableDevices, IStageDiameterGeometry, IPreview, IXtScanRotation, IStagePrecision
    {
        /// <summary>
        /// Can the calibration snapshot functionality be executed?
        /// </summary>
        bool IsBigSnapshotSupported { get; }

        /// <summary>
        /// Gets the available resolution list for the specified beam type.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType);

        /// <summary>
        /// Gets the available resolution list that can be used for live imaging, for the specified beam type.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ReadOnlyCollection<ScanResolution> GetAvailableLiveResolutions(BeamType beamType);

        /// <summary>
        /// Gets the available resolution options for the specified beam type.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ReadOnlyCollection<ScanResolutionOption> GetAvailableResolutionOptions(BeamType beamType);

        /// <summary>
        /// Gets the type of the default beam to use.
        /// </summary>
        BeamType DefaultBeamType { get; }

        /// <summary>
        /// Gets the current type of the beam.
        /// </summary>
        BeamType CurrentBeamType { get; set; }

        /// <summary>
        /// Occurs when [current beam type changed].
        /// </summary>
        event EventHandler CurrentBeamTypeChanged;

        /// <summary>
        /// List of beams available for use in microscope manager. Note that not all microscopes have both beams installed.
        /// You can select from FIB or E-Beam.
        /// </summary>
        /// <exanple>
        /// var defaultBeam = DefaultBeamType;
        /// var activeBeam = CurrentBeamType;
        /// var source = (activeBeam == BeamType.FIB ? "FIB" : "E-Beam");
        /// </exanple>
        ReadOnlyCollection<BeamType> AvailableBeams { get; }

        /// <summary>
        /// Gets the horizontal field width.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Length GetHfw(BeamType beamType);

        /// <summary>
        /// Occurs when beam horizontal field width changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<Length>> BeamHfwChanged;

        /// <summary>
        /// Gets the beam shift as measured from the centre of the field of view.
        /// This also returns the HFW to which this shift applies, which may be different to the current applied HFW via SetHfw.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        FovRectangle GetCurrentFov(BeamType beamType);
        
        /// <summary>
        /// Makes sure the microscope is in the proper state for using the NavCam.
        /// </summary>
        void EnsureSightPosition(BeamType beamType);

        #region Navigation cam

        /// <summary>
        /// Does this microscope support the NavCam?
        /// </summary>
        bool NavCamAvailable { get; }

        /// <summary>
        /// Checks whether the microscope is in the proper state for using the NavCam and returns the result.
        /// </summary>
        /// <returns>Whether the microscope is in the proper state for using the NavCam</returns>
        bool ProperStateForNavCam();

        #endregion

        #region Scan rotation

        /// <summary>
        /// Gets whether the scan rotation property is available on this microscope for the selected beam.
        /// </summary>
        /// <returns>True if the scan rotation property is available</returns>
        bool GetScanRotationAvailable(BeamType beamType);

        /// <summary>
        /// Gets whether setting the scan rotation is permitted. Some microscopes may have enough hardware present to allow for scan rotation,
        /// but may be configured to disallow changing it. This would allow for an option to disable the UI whose only purpose is
        /// to set scan rotation.
        /// </summary>
        /// <returns>What the microscope is set to allow.</returns>
        bool GetScanRotationControllable(BeamType beamType);

        /// <summary>
        /// Gets the scan rotation angle.
        /// </summary>
        /// <returns>The scan rotation angle</returns>
        Angle GetScanRotation(BeamType beamType);

        /// <summary>
        /// Sets the scan rotation angle.
        /// </summary>
        /// <param name="angle">The scan roation angle to set</param>
        void SetScanRotation(BeamType beamType, Angle angle);

        /// <summary>
        /// Occurs when scan rotation angle changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<Angle>> ScanRotationChanged;

        #endregion

        #region Beam Parameters

        /// <summary>
        /// Gets the working distance.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Length GetWorkingDistance(BeamType beamType);

        /// <summary>
        /// Sets the working distance.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="workingDistance">The working distance.</param>
        void SetWorkingDistance(object key, BeamType beamType, Length workingDistance);

        /// <summary>
        /// Gets the working distance limits.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Limits<Length> GetWorkingDistanceLimits(BeamType beamType);

        /// <summary>
        /// Occurs when [working distance limits changed].
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<Length>> WorkingDistanceLimitsChanged;

        /// <summary>
        /// Occurs when beam working distance changes range.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<Length>> WorkingDistanceChanged;

        /// <summary>
        /// Gets the dwell time.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Dwell GetDwellTime(BeamType beamType);

        /// <summary>
        /// Sets the dwell time.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="dwellTime">The dwell time.</param>
        void SetDwellTime(BeamType beamType, Dwell dwellTime);

        /// <summary>
        /// Gets the dwell time limits.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Limits<Dwell> GetDwellTimeLimits(BeamType beamType);

        /// <summary>
        /// Occurs when [dwell time limits changed].
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<Dwell>> DwellTimeLimitsChanged;

        /// <summary>
        /// Gets the dwell time list.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ReadOnlyCollection<Dwell> GetDwellTimeList(BeamType beamType);

        /// <summary>
        /// Sets the hfw of one of the beams.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="beamType">The type of beam.</param>
        /// <param name="hfw">The horizontal field width.</param>
        void SetHfw(object key, BeamType beamType, Length hfw);

        /// <summary>
        /// Gets the hfw limits for one of the beams.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        Limits<Length> GetHfwLimits(BeamType beamType);

        /// <summary>
        /// Occurs when [HFW limits changed].
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<Length>> HfwLimitsChanged;

        /// <summary>
        /// Gets whether line integration is supported.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        bool GetLineIntegrationSupported(BeamType beamType);

        /// <summary>
        /// Gets the line integration.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        int GetLineIntegration(BeamType beamType);

        /// <summary>
        /// Sets the line integration value.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <param name="integration">The integration value.</param>
        void SetLineIntegration(BeamType beamType, int integration);

        /// <summary>
        /// Gets the line integration limits.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        Limits<int> GetLineIntegrationLimits(BeamType beamType);

        /// <summary>
        /// Occurs when [line integration limits changed].
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<int>> LineIntegrationLimitsChanged;

        /// <summary>
        /// Gets whether scan interlacing is supported.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        bool GetScanInterlacingSupported(BeamType beamType);

        /// <summary>
        /// Gets the scan interlacing.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        int GetScanInterlacing(BeamType beamType);

        /// <summary>
        /// Sets the scan interlacing.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <param name="interlace">The interlace.</param>
        void SetScanInterlacing(BeamType beamType, int interlace);

        /// <summary>
        /// Gets the scan interlacing limits.
        /// </summary>
        /// <param name="beamType">The type of beam.</param>
        /// <returns></returns>
        Limits<int> GetScanInterlacingLimits(BeamType beamType);

        /// <summary>
        /// Occurs when [scan interlacing limits changed].
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<int>> ScanInterlacingLimitsChanged;

        /// <summary>
        /// Sets the beam shift offset.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="value">The set of XY values.</param>
        void SetBeamShift(object key, BeamType beamType, SizeLength value);

        /// <summary>
        /// Gets the current beam current value.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Ampere GetBeamCurrent(BeamType beamType);

        /// <summary>
        /// Gets the beam high voltage.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        Volt GetBeamHighVoltage(BeamType beamType);

        /// <summary>
        /// Gets the stigmation value.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns>Stigmation value</returns>
        System.Windows.Point GetBeamStigmation(BeamType beamType);

        /// <summary>
        /// Gets the beam tilt correction settings.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        TiltCorrectionData GetBeamTiltCorrection(BeamType beamType);

        /// <summary>
        /// Gets the lens mode.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ElectronBeamLensMode? GetLensMode(BeamType beamType);

        /// <summary>
        /// Gets the detector settings.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns>Detector</returns>
        Detector GetDetectorSettings(BeamType beamType);

        /// <summary>
        /// Gets the detector for a a single quad.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="quad">The quad</param>
        /// <returns></returns>
        Detector GetDetectorSettings(BeamType beamType, int quad);

        /// <summary>
        /// Gets the scan resolution enum.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        ScanResolution GetScanResolution(BeamType beamType);

        /// <summary>
        /// Sets the scan resolution enum.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="scanResolution">The scan resolution.</param>
        void SetScanResolution(BeamType beamType, ScanResolution scanResolution);

        /// <summary>
        /// Gets the number of images per frame.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        uint GetNumberOfFrames(BeamType beamType);

        /// <summary>
        /// Sets the number of images per frame.
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="frames">The frames.</param>
        void SetNumberOfFrames(BeamType beamType, uint frames);

        /// <summary>
        /// Sets the scanning mode.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="mode">The mode.</param>
        void SetScanningMode(object key, BeamType beamType, ScanMode mode);

        /// <summary>
        /// Gets the number of frames supported by the current beam as a list
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <returns></returns>
        IList<uint> GetNumberOfFramesList(BeamType beamType);
        #endregion

        /// <summary>
        /// Grabs the latest image in the scaninfo cache.
        /// </summary>
        /// <param name="key">usage tracking key</param>
        /// <returns></returns>
        AdornedImage GrabImage(object key);

        /// <summary>
        /// Takes a scan, using the settings provided. You must look into how it is recommended to turn on x-ray shutdown during scanning.
        /// This scan grabs and returns the data for the scan before returning. Scanning is not done if acquisition is in progress.
        /// </summary>
        /// <param name="key">key to identify who is calling the function.</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="resolution">The resolution.</param>
        /// <param name="dwell">The dwell.</param>
        /// <param name="frames">The frames.</param>
        AdornedImage GrabImage(object key, BeamType beamType, ScanResolution resolution, Dwell dwell, uint frames);

        /// <summary>
        /// Runs the auto contrast/brightness function on the scan engine.
        /// </summary>
        /// <param name="key">usage tracking key</param>
        /// <param name="beamType">Type of the beam.</param>
        void RunAutoContrastBrightness(object key, BeamType beamType);

        /// <summary>
        /// Adjusts gain offset. Positive results in brighter images. This does nothing for 6 bit images.
        /// </summary>
        /// <param name="offset">The gain value.</param>
        /// <param name="beamType">Type of the beam.</param>
        void AdjustGain(double offset, BeamType beamType);

        /// <summary>
        /// Mask detailing which axes are available.
        /// </summary>
        StageAxisMask AvailableAxes { get; }

        /// <summary>
        /// Event that is firing when the mask indicating available axes has changed.
        /// </summary>
        event EventHandler AvailableAxesChanged;

        /// <summary>
        /// Occurs when scan resolution changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<ScanResolution>> ScanResolutionChanged;

        /// <summary>
        /// Occurs when scan interlacing changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<int>> ScanInterlacingChanged;

        /// <summary>
        /// Occurs when line integration changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<int>> LineIntegrationChanged;

        /// <summary>
        /// Occurs when dwell time changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<Dwell>> DwellTimeChanged;

        /// <summary>
        /// Occurs when number of frames changes.
        /// </summary>
        event EventHandler<BeamPropertyChangedEventArgs<int>> NumberOfFramesChanged;
    }
}
