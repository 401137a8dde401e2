using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Metadata;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// An XT version of the scan rotation interface that adds push model stage rotation calibration functionality.
    /// </summary>
    public interface IXtScanRotation : IScanRotation
    {
        /// <summary>
        /// Gets whether the calibration of image rotation versus stage rotation is available on this microscope for the selected beam.
        /// This adds a push-model calibration that uses a single angle for all goniometer positions.
        /// </summary>
        /// <returns>True if the stage rotation calibration is available</returns>
        bool GetStageRotationCalibrationAvailable(BeamType beamType);

        /// <summary>
        /// Sets the angular offset for stage rotation actions. This will add the specified offset to all stage rotations
        /// that can be calibrated (for those rotations with timing corrections).
        /// </summary>
        /// <param name="beam">The beam</param>
        /// <param name="angle">The angular delta to apply</param>
        void SetStageRotationCalibrationOffset(BeamType beam, Angle angle);

        /// <summary>
        /// Gets the angular offset for stage rotation actions
        /// </summary>
        /// <param name="beam">The beam</param>
        /// <returns>The stage rotation offset</returns>
        Angle GetStageRotationCalibrationOffset(BeamType beam);

        /// <summary>
        /// Clears any stage rotation calibration - sets the offset to zero
        /// </summary>
        void ClearStageRotationCalibrationOffsets();

        /// <summary>
        /// Gets and sets whether stage rotation is calibrated on the system
        /// </summary>
        bool StageRotationCalibrated { get; set; }
    }
}
