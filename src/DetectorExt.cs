using System;
using fel = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Static class which contains extension methods for the <c>fel::Detector</c> class.
    /// </summary>
    public static class DetectorExt
    {
        /// <summary>
        /// Returns a string representation of this Detector suitable for display.
        /// </summary>
        /// <param name="det">The Detector to display.</param>
        /// <returns>String representation of this Detector suitable for display.</returns>
        public static string DisplayName(this fel::Detector det)
        {
            // Name and detector mode are joined with "; " so two modes of one detector stay
            // distinguishable, e.g. "ETD; SE".
            return string.Format("{0}; {1}", det.Name, det.Detectormode);
        }
    }
}
