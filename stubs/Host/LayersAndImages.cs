// Stand-in for the host application (Perseus): the layers manager (holds the project's layers and
// the plug-ins' tile layer managers) and the image data service (copies tile, preview and
// navigation images into the project folder and records them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Host
{
    public partial class LayersManagerService : ILayersManagerService
    {
        private readonly List<ILayer> layers = new List<ILayer>();
        private readonly List<ITileLayerManager> managers = new List<ITileLayerManager>();

        public IList<ITileLayerManager> TileLayerManagers { get { lock (layers) return managers.ToList(); } }

        public void AddTileLayerManager(ITileLayerManager tileLayerManager)
        {
            lock (layers) if (!managers.Contains(tileLayerManager)) managers.Add(tileLayerManager);
        }

        public void AddLayer(ILayer layer)
        {
            lock (layers) if (!layers.Contains(layer)) layers.Add(layer);
        }

        /// <summary>Makes a new tile layer of the plug-in, lets its tile layer manager fill it, and adds it.</summary>
        public TileLayer CreateTileLayer(Guid pluginGuid, string displayName, int columns, int rows)
        {
            var layer = new TileLayer(displayName, columns, rows) { PluginGuid = pluginGuid };
            // The host's new tile layer comes with one channel over the full range of its pixel format.
            layer.AddChannel(layer.CreateChannel(0, (1 << layer.PixelFormat.BitsPerPixel) - 1));
            var manager = FindManager(layer);
            if (manager != null) manager.OnCreateNewTileLayer(layer, null);
            AddLayer(layer);
            return layer;
        }

        public ITileLayerManager FindManager(ITileLayer layer)
        {
            return TileLayerManagers.FirstOrDefault(m => m.CanServe(layer));
        }

        public IEnumerable<ILayer> GetAllLayers()
        {
            lock (layers) return layers.ToList();
        }

        public ILayer FindLayer(Guid layerGuid)
        {
            lock (layers) return layers.FirstOrDefault(l => l.Guid == layerGuid);
        }

        /// <summary>Asks the tile layer manager serving the layer; without one the value stays unset.</summary>
        public void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size)
        {
            var manager = FindManager(layer);
            if (manager == null) return;
            long acquired, whole;
            manager.EstimateDataSize(layer, out acquired, out whole);
            size.SetValue(new LayerDataSize { Acquired = acquired, Total = whole });
        }
    }

    /// <summary>An image that the image data service put into the project.</summary>
    public partial class ProjectImage
    {
        public string FilePath { get; set; }
        public string DisplayName { get; set; }
        public PreviewGroupDescriptor PreviewGroup { get; set; }
        public BasePosition StagePosition { get; set; }
        public BaseLength Hfw { get; set; }
    }

    public partial class ImageDataService : IImageDataService
    {
        private readonly IConfigurationProvider configuration;
        private readonly ILayersManagerService layersManager;
        private readonly Dictionary<string, string> tileImages = new Dictionary<string, string>();
        private readonly List<ProjectImage> previewImages = new List<ProjectImage>();
        private readonly List<ProjectImage> navigationImages = new List<ProjectImage>();

        public ImageDataService(IConfigurationProvider configuration, ILayersManagerService layersManager)
        {
            this.configuration = configuration;
            this.layersManager = layersManager;
        }

        private static string Key(Guid layer, int row, int column, int plane, int channel, int timeFrame)
        {
            return string.Format("{0}/r{1}/c{2}/p{3}/ch{4}/t{5}", layer, row, column, plane, channel, timeFrame);
        }

        private Tile FindTile(Guid layerGuid, int row, int column)
        {
            var layer = layersManager.FindLayer(layerGuid) as ITileLayer;
            if (layer == null || column >= layer.Columns || row >= layer.Rows) return null;
            return layer.Tiles[column, row];
        }

        public void TileStarted(Guid layerGuid, int row, int column)
        {
            var tile = FindTile(layerGuid, row, column);
            if (tile != null) tile.InProgress = true;
        }

        public void TileAcquired(string fileName, Guid layerGuid, int row, int column, int plane, int channel, int timeFrame,
                                 bool keepSourceFile, IDictionary<string, string> metadata)
        {
            string folder = Directory.CreateDirectory(Path.Combine(configuration.ProjectFolder, "Tiles", layerGuid.ToString())).FullName;
            string target = Path.Combine(folder, string.Format("Tile_r{0:D3}_c{1:D3}_p{2}_ch{3}_t{4}.tif", row, column, plane, channel, timeFrame));
            File.Copy(fileName, target, true);
            if (!keepSourceFile) File.Delete(fileName);
            lock (tileImages) tileImages[Key(layerGuid, row, column, plane, channel, timeFrame)] = target;
            var tile = FindTile(layerGuid, row, column);
            if (tile != null) tile.Acquired = true;
        }

        public void TileFinished(Guid layerGuid, int row, int column)
        {
            var tile = FindTile(layerGuid, row, column);
            if (tile == null) return;
            tile.InProgress = false;
            if (tile.Acquired) tile.Queued = false;
        }

        public bool HasTileImage(Guid layerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            return GetTileImage(layerGuid, row, column, plane, channel, timeFrame) != null;
        }

        /// <summary>The project file of a tile image, or null.</summary>
        public string GetTileImage(Guid layerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            string path;
            lock (tileImages) tileImages.TryGetValue(Key(layerGuid, row, column, plane, channel, timeFrame), out path);
            return path;
        }

        public IList<string> TileImageFiles { get { lock (tileImages) return tileImages.Values.ToList(); } }
        public IList<ProjectImage> PreviewImages { get { lock (previewImages) return previewImages.ToList(); } }
        public IList<ProjectImage> NavigationImages { get { lock (navigationImages) return navigationImages.ToList(); } }

        public void AddPreviewImageToProject(string fileName, PreviewGroupDescriptor group, BasePosition position, BaseLength hfw)
        {
            string target = CopyIntoProject(fileName, Path.Combine("Previews", group.Guid.ToString()));
            lock (previewImages)
                previewImages.Add(new ProjectImage { FilePath = target, DisplayName = group.DisplayName, PreviewGroup = group, StagePosition = position, Hfw = hfw });
        }

        public void AddNavigationImageToProject(string fileName, string displayName)
        {
            string target = CopyIntoProject(fileName, "Navigation");
            lock (navigationImages) navigationImages.Add(new ProjectImage { FilePath = target, DisplayName = displayName });
        }

        private string CopyIntoProject(string fileName, string subFolder)
        {
            string folder = Directory.CreateDirectory(Path.Combine(configuration.ProjectFolder, subFolder)).FullName;
            string target = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tif");
            File.Copy(fileName, target, true);
            return target;
        }
    }
}
