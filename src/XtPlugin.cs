/*
 * Builds the plug-in's whole object graph in one Initialize call, starting by reading the settings
 * file that sits beside the assembly. It then creates the microscope manager, which the tile layer
 * manager, the job engines and most remaining helpers take in their constructors. One
 * LayerDataCache of XtAcquisitionParameters, keyed by the plug-in guid, is shared by the
 * microscope manager, the tile layer manager and the tile acquisition engine. The parts are
 * registered with the host's layers manager and job director, and the properties expose them
 * afterwards. Every part property stays null until Initialize has run.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Import;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// The plug-in's start: the host creates it and calls Initialize once, which creates the
    /// plug-in's parts, hands the job engines to the job director and the tile layer manager to
    /// the layers manager.
    /// </summary>
    public class XtPlugin : IPlugin, IPluginDescriptor
    {
        /// <summary>
        /// The plug-in's settings, shipped next to its dll.
        /// </summary>
        public const string SettingsFileName = "XtAppSettings.xml";

        private JobRequestHandler jobRequestHandler;
        private SleepModeWatcher sleepModeWatcher;

        public Guid PluginGuid
        {
            get { return PluginGuidHolder.Guid; }
        }

        public XtAppSettings AppSettings { get; private set; }

        public XtMicroscopeManager MicroscopeManager { get; private set; }

        public XtTileLayerManager TileLayerManager { get; private set; }

        public XtTileAcquisitionJobEngine TileAcquisitionJobEngine { get; private set; }

        public XtPreviewJobEngine PreviewJobEngine { get; private set; }

        public XtNavCamAcquisitionJobEngine NavCamJobEngine { get; private set; }

        public XtNavCamManager NavCamManager { get; private set; }

        public XtHolderProvider HolderProvider { get; private set; }

        public XtHolderAlignService HolderAcquisition { get; private set; }

        public XtProjectImporter ProjectImporter { get; private set; }

        public XtLiveImagingSource LiveImagingSource { get; private set; }

        public XtPreviewSettings PreviewSettings { get; private set; }

        public void Initialize(IServiceFactory serviceFactory)
        {
            // Settings are loaded first because most parts take AppSettings. A missing or
            // unreadable file throws here, before any part is created or registered.
            AppSettings = LoadSettings();
            var configurationProvider = serviceFactory.GetService<IConfigurationProvider>();
            var jobDirector = serviceFactory.GetService<IJobDirector>();
            // The cache is created before the managers so that the one instance can be handed to
            // all three constructors that take it.
            var tileLayerDataCache = new LayerDataCache<XtAcquisitionParameters>(configurationProvider, PluginGuid);

            MicroscopeManager = new XtMicroscopeManager(serviceFactory, AppSettings, this, tileLayerDataCache);
            TileLayerManager = new XtTileLayerManager(MicroscopeManager, serviceFactory, AppSettings, this, tileLayerDataCache);
            // The tile layer manager is registered with the layers manager before any job engine
            // is added to the director.
            serviceFactory.GetService<ILayersManagerService>().AddTileLayerManager(TileLayerManager);

            TileAcquisitionJobEngine = new XtTileAcquisitionJobEngine(serviceFactory, MicroscopeManager, TileLayerManager, AppSettings, this, tileLayerDataCache);
            PreviewJobEngine = new XtPreviewJobEngine(MicroscopeManager, AppSettings, serviceFactory);
            NavCamJobEngine = new XtNavCamAcquisitionJobEngine(MicroscopeManager, AppSettings, serviceFactory);
            // The engines are added only after all three are built. NavCamManager below receives
            // the same nav cam engine instance that is registered here.
            jobDirector.AddJobEngine(TileAcquisitionJobEngine);
            jobDirector.AddJobEngine(PreviewJobEngine);
            jobDirector.AddJobEngine(NavCamJobEngine);

            // This needs the NavCamJobEngine created above, so it must stay after that
            // constructor.
            NavCamManager = new XtNavCamManager(serviceFactory.GetService<IImageDataService>(), jobDirector, MicroscopeManager, NavCamJobEngine, AppSettings);
            jobRequestHandler = new JobRequestHandler(serviceFactory.GetService<IAcquisitionRequestService>(), jobDirector,
                serviceFactory.GetService<ILayersManagerService>(), serviceFactory.GetService<IMessageService>(), serviceFactory.GetService<IApplicationService>());
            sleepModeWatcher = new SleepModeWatcher(jobDirector, MicroscopeManager, AppSettings);
            HolderProvider = new XtHolderProvider(this);
            HolderAcquisition = new XtHolderAlignService(MicroscopeManager, serviceFactory, this);
            ProjectImporter = new XtProjectImporter(configurationProvider, this);
            LiveImagingSource = new XtLiveImagingSource(MicroscopeManager, serviceFactory);
            PreviewSettings = new XtPreviewSettings(AppSettings.PreviewSettings);
        }

        private static XtAppSettings LoadSettings()
        {
            // The file is looked up in the folder of the plug-in's assembly rather than the
            // working directory, so a host started from another folder still finds it.
            string settingsPath = Path.Combine(Path.GetDirectoryName(typeof(XtPlugin).Assembly.Location), SettingsFileName);
            using (var stream = File.OpenRead(settingsPath))
            {
                // The root must be an XtAppSettings data contract, and anything else makes
                // ReadObject throw. The using block closes the file either way.
                return (XtAppSettings)new DataContractSerializer(typeof(XtAppSettings)).ReadObject(stream);
            }
        }
    }
}
