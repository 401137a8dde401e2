using System;
using System.IO;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.SAL;
using Xunit;

// The simulated microscope is one static device: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    /// <summary>
    /// A plug-in started the way the host starts it, on a fresh host stand-in, a fresh project
    /// folder and a freshly reset simulated microscope.
    /// </summary>
    public class StartedPlugin : IDisposable
    {
        public StartedPlugin(bool offline = false)
        {
            Microscope.ResetSimulation();
            Microscope.SimulateOffline = offline;
            ProjectFolder = Path.Combine(Path.GetTempPath(), "XtPluginTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ProjectFolder);
            Services = ServiceFactory.CreateStandIn(ProjectFolder);
            Plugin = new XtPlugin();
            Plugin.Initialize(Services);
        }

        public string ProjectFolder { get; private set; }

        public ServiceFactory Services { get; private set; }

        public XtPlugin Plugin { get; private set; }

        public XtMicroscopeManager Manager { get { return Plugin.MicroscopeManager; } }

        public T Service<T>() where T : class
        {
            return Services.GetService<T>();
        }

        public void Dispose()
        {
            Plugin.LiveImagingSource.Dispose();
            Plugin.MicroscopeManager.Dispose();
            Microscope.ResetSimulation();
            Directory.Delete(ProjectFolder, true);
        }
    }
}
