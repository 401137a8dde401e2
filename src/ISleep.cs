namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Interface putting the microscope into sleep mode
    /// </summary>
    public interface ISleep
    {
        /// <summary>
        /// This functions puts the microscope into sleep mode.
        /// </summary>
        /// <param name="key">Who called the function</param>
        void Sleep(object key);
    }
}
