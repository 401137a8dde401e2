// Stand-in for the host application (Perseus): the project model (tile layers, channels,
// templates, preview groups, holder and fiducial info) and the adapters to the plug-in interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Project
{
    public enum MicroscopePlatform { Unknown, Xt }

    public enum WorkingDistanceOption
    {
        Default, UseFixedValue, Auto, InitialAuto, WdInterpolated,
        // The plug-in names two of the options twice: one value each.
        AutoFocus = Auto, WdInterpolation = WdInterpolated
    }

    /// <summary>Three stage locations with their focused working distances, for WD interpolation.</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project")]
    public partial class WdInterpolationData : ICloneable
    {
        [DataMember] public Rendario.Applications.SAL.Infrastructure.Position StageLocation1 { get; set; }
        [DataMember] public Rendario.Applications.SAL.Infrastructure.Position StageLocation2 { get; set; }
        [DataMember] public Rendario.Applications.SAL.Infrastructure.Position StageLocation3 { get; set; }
        [DataMember] public Rendario.Types.Length WorkingDistance1 { get; set; }
        [DataMember] public Rendario.Types.Length WorkingDistance2 { get; set; }
        [DataMember] public Rendario.Types.Length WorkingDistance3 { get; set; }

        public object Clone() { return MemberwiseClone(); }
    }

    public partial class PreviewGroupDescriptor
    {
        public PreviewGroupDescriptor(Guid guid, string displayName)
        {
            Guid = guid;
            DisplayName = displayName;
        }

        public Guid Guid { get; private set; }
        public string DisplayName { get; private set; }
    }

    public partial class ChannelDefinition
    {
        public string DisplayName { get; set; }
        public bool ZeroIsTransparent { get; set; }
        public double MinEntry { get; set; }
        public double MaxEntry { get; set; }
        public double UserMinPixelIntensity { get; set; }
        public double UserMaxPixelIntensity { get; set; }
    }

    public partial class Tile
    {
        public Tile(int column, int row)
        {
            Column = column;
            Row = row;
        }

        public int Column { get; private set; }
        public int Row { get; private set; }
        /// <summary>Asked for acquisition.</summary>
        public bool Queued { get; set; }
        /// <summary>At least one image of the tile is in the project.</summary>
        public bool Acquired { get; set; }
        /// <summary>Between TileStarted and TileFinished.</summary>
        public bool InProgress { get; set; }
    }

    /// <summary>The tiles of a layer, indexed [column, row], enumerated row by row.</summary>
    public partial class TileCollection : IEnumerable<Tile>
    {
        private readonly Tile[,] tiles;

        public TileCollection(int columns, int rows)
        {
            tiles = new Tile[columns, rows];
            for (int c = 0; c < columns; c++)
                for (int r = 0; r < rows; r++)
                    tiles[c, r] = new Tile(c, r) { Queued = true };
        }

        public Tile this[int column, int row] { get { return tiles[column, row]; } }
        public int Columns { get { return tiles.GetLength(0); } }
        public int Rows { get { return tiles.GetLength(1); } }

        public IEnumerator<Tile> GetEnumerator()
        {
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++)
                    yield return tiles[c, r];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The project's tile layer. New tiles are queued; SetSize rebuilds the grid.</summary>
    public partial class TileLayer : ITileLayer
    {
        private readonly List<ChannelDefinition> channels = new List<ChannelDefinition>();

        public TileLayer(string displayName, int columns, int rows)
        {
            Guid = Guid.NewGuid();
            DisplayName = displayName;
            SetSize(columns, rows);
            TileHfw = BaseLength.Empty;
            TotalHfw = BaseLength.Empty;
            PixelFormat = System.Windows.Media.PixelFormats.Gray8;
            TimeFrames = 1;
            Planes = 1;
        }

        public Guid Guid { get; set; }
        public string DisplayName { get; set; }
        public Guid PluginGuid { get; set; }
        /// <summary>Parameters of a layer written by an older version, before plug-ins owned layers.</summary>
        public object CompatibilityAcquisitionParameters { get; set; }

        public TileCollection Tiles { get; private set; }
        public uint Columns { get { return (uint)Tiles.Columns; } }
        public uint Rows { get { return (uint)Tiles.Rows; } }

        public void SetSize(int columns, int rows)
        {
            if (columns < 1 || rows < 1)
                throw new ArgumentOutOfRangeException("columns", "A tile layer has at least one column and one row.");
            Tiles = new TileCollection(columns, rows);
        }

        public bool AllTilesAreAcquired { get { return Tiles.All(t => t.Acquired || !t.Queued); } }
        public bool HasAcquiredTiles { get { return Tiles.Any(t => t.Acquired); } }
        public bool IsSelected { get; set; }
        public bool IsMIPLayer { get; set; }
        public int TimeFrames { get; set; }
        public int Planes { get; set; }

        public IList<ChannelDefinition> ChannelDefinitions { get { return channels; } }

        public ChannelDefinition CreateChannel(double minEntry, double maxEntry)
        {
            return new ChannelDefinition
            {
                DisplayName = "Channel " + (channels.Count + 1),
                MinEntry = minEntry, MaxEntry = maxEntry,
                UserMinPixelIntensity = minEntry, UserMaxPixelIntensity = maxEntry
            };
        }

        public void AddChannel(ChannelDefinition channel) { channels.Add(channel); }
        public void ClearChannels() { channels.Clear(); }
        public int ReferenceChannelIndex { get; set; }

        public BasePosition Origin { get; set; }
        public BaseAngle ScanRotation { get; set; }
        /// <summary>Overlap of neighbouring tiles as a fraction (0.1 = 10 %).</summary>
        public double HorizontalOverlap { get; set; }
        public double VerticalOverlap { get; set; }
        public BaseLength TileHfw { get; set; }
        public BaseLength TotalHfw { get; set; }
        public int TilePixelWidth { get; set; }
        public int TilePixelHeight { get; set; }
        public System.Windows.Media.PixelFormat PixelFormat { get; set; }

        public override string ToString() { return DisplayName; }
    }

    /// <summary>A tile set template: a layer shape plus the plug-in's parameters (object and serialized).</summary>
    public partial class TileSetTemplate : ITileSetTemplate
    {
        public TileSetTemplate(ITileLayer tileLayer) { TileLayer = tileLayer; }

        public string Name { get; set; }
        public ITileLayer TileLayer { get; private set; }
        public object PluginParametersObject { get; set; }
        public string SerializedPluginParameters { get; set; }
    }

    public partial class HolderInfo : IHolderInfo
    {
        public HolderInfo(Guid holderGuid, string name)
        {
            HolderGuid = holderGuid;
            Name = name;
        }

        public Guid HolderGuid { get; private set; }
        public string Name { get; private set; }
    }

    public partial class FiducialInfo : IFiducialInfo
    {
        public FiducialInfo(Guid fiducialGuid, string name)
        {
            FiducialGuid = fiducialGuid;
            Name = name;
        }

        public Guid FiducialGuid { get; private set; }
        public string Name { get; private set; }
    }
}

// The importer names "Adapters.CreateAdapter" from inside Plugin.XT.Import, where the namespace
// Plugin.Adapters (imported elsewhere for MicroscopeAdapters) would hide a class of that name in
// any namespace outside Plugin.XT; so this stand-in sits in Plugin.XT.
namespace Rendario.Applications.Perseus.Plugin.XT
{
    using Rendario.Applications.Perseus.Project;

    /// <summary>Presents project model objects through the plug-in interfaces.</summary>
    public static partial class Adapters
    {
        public static ITileLayer CreateAdapter(TileLayer layer)
        {
            return layer;
        }
    }
}
