using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Metadata;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Warning message for ScanRotation difference between LDS and Col
    /// </summary>
    public class XtScanRotationWarningMicroscopeMessage : MicroscopeMessage
    {
        /// <summary>
        /// Which beam generates the warning message
        /// </summary>
        public Rendario.Common.Metadata.BeamType BeamType { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="message">The message.</param>
        public XtScanRotationWarningMicroscopeMessage(BeamType beamType, string message) :
            base(MicroscopeMessageSeverity.Warning, message)
        {
            // The message severity is fixed to Warning by the base call; only the beam varies, so
            // listeners can tell which beam's scan rotation differs.
            this.BeamType = beamType;
        }
    }
}
