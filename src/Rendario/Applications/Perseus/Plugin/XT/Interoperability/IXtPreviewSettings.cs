using System;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Plugin.XT.Interoperability
{
    /// <summary>
    /// The XT plug-in's preview entries as other plug-ins see them.
    /// </summary>
    public interface IXtPreviewSettings
    {
        Guid PluginGuid { get; }

        ObservableCollection<IXtAcqusitionParameters> PreviewSettings { get; }
    }
}
