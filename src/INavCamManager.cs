using System;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager {
    /// <summary>
    /// Interface to navigation cam
    /// </summary>
    public interface INavCamManager {
        /// <summary>
        /// Takes a navcam grab as an asyncronous call.
        /// </summary>
        void GrabNavCamImageAsync();

        /// <summary>
        /// Occurs when NavCam Import starts
        /// </summary>
        event EventHandler NavCamImportBegin;

        /// <summary>
        /// Occurs when NavCam Import completes.
        /// </summary>
        event EventHandler NavCamImportEnd;
    }
}
