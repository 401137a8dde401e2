using System.ComponentModel;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Interface used by stage mapping and tilesets when calling into acquisition plugin.
    /// </summary>
    public interface IXtTileSetTemplate : ITileSetTemplate, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets a value indicating whether 8 or 16 bit data should be acquired.
        /// </summary>
        /// <value><c>true</c> if this instance use16 bit; otherwise, <c>false</c>.</value>
        bool Use16Bit { get; set; }

        /// <summary>
        /// Gets or sets the acquisition parameters.
        /// </summary>
        /// <value>The acquisition parameters.</value>
        XtAcquisitionParameters AcquisitionParameters { get; set; }
    }

    /// <summary>
    /// Order in which tiles are acquired
    /// </summary>
    public enum AcquisitionOrder
    {
        /// <summary>
        /// Goes in 1 direction
        /// </summary>
        Raster,
        /// <summary>
        /// Snakes left and right
        /// </summary>
        Serpentine,
        /// <summary>
        /// Goes out in a curling motion
        /// </summary>
        Spiral
    }

    /// <summary>
    /// Used to distinguish between Beam and GIS positions.
    /// </summary>
    public enum AcquisitionType
    {
        /// <summary>
        /// Beam positioning with motor correction.
        /// </summary>
        Beam,
        /// <summary>
        /// GIS positioning.
        /// </summary>
        Gdi
    }
}
