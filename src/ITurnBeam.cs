using Rendario.Common.Metadata;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Interface to beam
    /// </summary>
    public interface ITurnBeam
    {
        /// <summary>
        /// Turns the beam on or off.
        /// </summary>
        /// <param name="key">Who called TurnBeam</param>
        /// <param name="beamType">Type of the beam.</param>
        /// <param name="on">if set to <c>true</c> [on].</param>
        void TurnBeam(object key, BeamType beamType, bool on);
    }
}
