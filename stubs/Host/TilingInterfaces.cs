// Stand-in for the host application (Perseus): what the host knows of tile layers, templates,
// limits and the plug-in's tile layer manager.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>Any layer of the project.</summary>
    public partial interface ILayer
    {
        Guid Guid { get; }
        string DisplayName { get; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A project tile layer: a grid of tiles indexed [column, row].</summary>
    public partial interface ITileLayer : ILayer
    {
        Guid PluginGuid { get; }
        uint Columns { get; }
        uint Rows { get; }
        TileCollection Tiles { get; }
        bool AllTilesAreAcquired { get; }
        bool HasAcquiredTiles { get; }
        bool IsSelected { get; }
        bool IsMIPLayer { get; }
        int TimeFrames { get; }
        int Planes { get; }

        IList<ChannelDefinition> ChannelDefinitions { get; }
        ChannelDefinition CreateChannel(double minEntry, double maxEntry);
        void AddChannel(ChannelDefinition channel);
        void ClearChannels();
        int ReferenceChannelIndex { get; set; }

        BasePosition Origin { get; }
        BaseAngle ScanRotation { get; }
        double HorizontalOverlap { get; }
        double VerticalOverlap { get; }
        BaseLength TileHfw { get; set; }
        BaseLength TotalHfw { get; set; }
        int TilePixelWidth { get; set; }
        int TilePixelHeight { get; set; }
        System.Windows.Media.PixelFormat PixelFormat { get; set; }
    }

    public partial interface ITileSetTemplate
    {
        ITileLayer TileLayer { get; }
        object PluginParametersObject { get; set; }
        string SerializedPluginParameters { get; set; }
    }

    public partial interface ITileLayerLimits
    {
        uint TilesMax { get; }
        uint ColumnsMax { get; }
        uint ColumnsMin { get; }
        uint RowsMax { get; }
        uint RowsMin { get; }
        double OverlapMax { get; }
        double OverlapMin { get; }
        BaseLength TileHfwMin { get; }
        BaseLength TileHfwMax { get; }
        double DwellTimeMaxSeconds { get; }
        double DwellTimeMinSeconds { get; }
        BaseLength WorkingDistanceMax { get; }
        BaseLength WorkingDistanceMin { get; }
        bool LineIntegrationSupported { get; }
        int LineIntegrationMax { get; }
        int LineIntegrationMin { get; }
        bool ScanInterlacingSupported { get; }
        int ScanInterlacingMax { get; }
        int ScanInterlacingMin { get; }
        BaseLength OriginMax { get; }
        BaseLength OriginMin { get; }
        BaseAngle OriginRMax { get; }
        BaseAngle OriginRMin { get; }
        BaseAngle OriginTiltMax { get; }
        BaseAngle OriginTiltMin { get; }
        BaseLength OriginZMax { get; }
        BaseLength OriginZMin { get; }
        uint NumberOfFramesMin { get; }
        uint NumberOfFramesMax { get; }
        event EventHandler TileHfwLimitsChanged;
        event EventHandler ColumnsLimitsChanged;
        event EventHandler RowsLimitsChanged;
        event EventHandler DwellTimeLimitsChanged;
        event EventHandler WorkingDistanceLimitsChanged;
        event EventHandler LineIntegrationLimitsChanged;
        event EventHandler ScanInterlacingLimitsChanged;
    }

    public partial class OutlineEventArgs : EventArgs
    {
        public OutlineEventArgs(ITileLayer layer, Color color)
        {
            Layer = layer;
            Color = color;
        }

        public ITileLayer Layer { get; private set; }
        public Color Color { get; private set; }
    }

    /// <summary>The plug-in's side of tile layers: checks, estimates, limits, grid operations.</summary>
    public partial interface ITileLayerManager
    {
        string DisplayName { get; }
        string TileLayerDefaultName { get; }
        bool CanServe(ITileLayer layer);
        bool CanBeQueued(ITileLayer layer, out string reasonWhyNot);
        bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot);
        void EstimateDataSize(ITileLayer layer, out long acquiredSize, out long wholeSize);
        TimeSpan EstimateAcquisitionTime(ITileLayer layer);
        bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template);
        ITileLayerLimits GetLimits(ITileLayer layer);
        bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer);
        void OnSplitChannels(ITileLayer source, ITileLayer[] targets);
        Color GetOutlineColor(ITileLayer layer);
        event EventHandler<OutlineEventArgs> OutlineColorChanged;
    }

    /// <summary>Settings exchange between a tile layer and the microscope.</summary>
    public partial interface IPluginInteroperability
    {
        void ApplyMicroscopeSettings(ITileLayer tileLayer);
        bool CanApplyMicroscopeSettings(ITileLayer tileLayer);
    }

    public partial interface ITileSetTemplateManager
    {
        bool CanServe(ITileSetTemplate template);
        bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template);
        bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template);
        bool OnLoadTemplate(ITileSetTemplate template);
        bool OnSaveTemplate(ITileSetTemplate template);
        bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template);
        bool OnApplyTemplate(ITileLayer tileLayer, ITileSetTemplate template);
        bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template);
    }
}
