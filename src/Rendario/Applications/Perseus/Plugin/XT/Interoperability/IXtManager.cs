namespace Rendario.Applications.Perseus.Plugin.XT.Interoperability
{
    /// <summary>
    /// The XT microscope manager as other plug-ins see it.
    /// </summary>
    public interface IXtManager
    {
    }
}
