using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.ViewModels.Parameters;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Parameters;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Types;
using Dwell = Rendario.Types.Dwell;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// These keys name the acquisition settings dialog entries, so changing a value breaks any
    /// lookup that stores or reads settings under the old string.
    /// </summary>
    internal static class XtParameterKeys
    {
        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string DwellTime = "DwellTime";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string NumberOfFrames = "NumberOfFrames";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string BeamType = "BeamType";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string AutoContrastBrightnessEnabled = "AutoContrastBrightnessEnabled";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string WorkingDistanceOption = "WorkingDistanceOption";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string FixedWorkingDistance = "FixedWorkingDistance";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string LineIntegration = "LineIntegration";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string ScanInterlacing = "ScanInterlacing";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string DetectorSettings = "DetectorSettings";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string BeamCurrent = "BeamCurrent";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string BeamHighVoltage = "BeamHighVoltage";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string BeamStigmation = "BeamStigmation";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string BeamTiltCorrection = "BeamTiltCorrection";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string LensMode = "LensMode";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string WdInterpolationData = "WdInterpolationData";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string ScanResolution = "ScanResolution";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string Hfw = "Hfw";

        /// <summary>
        /// Used for the acquisition settings dialog
        /// </summary>
        public const string GainOffsetKey = "GainOffset";

    }
}
