namespace Rendario.Applications.Perseus.Plugin.XT.Manager {
    /// <summary>
    /// Interface to retractable devices
    /// </summary>
    public interface IRetractableDevices
    {
        /// <summary>
        /// Retracts any devices in the chamber designated as retractable.
        /// </summary>
        /// <param name="key"></param>
        void RetractDetectors(object key);
    }
}
