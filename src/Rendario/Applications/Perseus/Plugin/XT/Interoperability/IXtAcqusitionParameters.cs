namespace Rendario.Applications.Perseus.Plugin.XT.Interoperability
{
    /// <summary>
    /// XT acquisition parameters (such as a preview entry) as other plug-ins see them.
    /// </summary>
    public interface IXtAcqusitionParameters
    {
    }
}
