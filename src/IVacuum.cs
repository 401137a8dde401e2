namespace Rendario.Applications.Perseus.Plugin.XT.Manager {
    /// <summary>
    /// Interface to vacuum control
    /// </summary>
    public interface IVacuum {
        /// <summary>
        /// Pump to high vacuum.
        /// </summary>
        /// <param name="key">Who is calling the method.</param>
        void PumpToHiVac(object key);
    }
}
