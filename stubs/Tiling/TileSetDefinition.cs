// Replaces the tile acquisition library's framework part (RENDARIO.Applications.Tiling.Framework):
// the tile set definition handed to an acquisition engine, and the factory of engines.
using System;
using System.Collections.Generic;
using System.Drawing;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using SalPosition = Rendario.Applications.SAL.Infrastructure.Position;

namespace RENDARIO.Applications.Tiling.Framework
{
    /// <summary>
    /// Everything an engine needs to acquire one tile set: the grid and the tiles to take, the
    /// beam settings, the automatic functions and how images are named. Unset (null) beam values
    /// leave the microscope's value alone.
    /// </summary>
    public partial class TileSetDefinition
    {
        public TileSetDefinition(Type engineType)
        {
            EngineType = engineType;
            TileMap = new List<Point>();
            Quads = new List<Tuple<int, Detector>>();
            NumberOfFrames = 1;
            LineIntegration = 1;
            ScanInterlacing = 1;
            ColorDepth = 8;
            ImageFilenameFormat = "Tile_{0:D3}-{1:D3}-{2:D2}_{3:D1}-{4:D3}";
        }

        /// <summary>The engine type this definition was made for.</summary>
        public Type EngineType { get; private set; }

        // The grid and the tiles to take.
        public uint Columns { get; set; }
        public uint Rows { get; set; }
        /// <summary>Stage position of tile (0, 0), raw coordinates.</summary>
        public SalPosition TileOrigin { get; set; }
        /// <summary>Tiles to take, as (column, row), in this order (unless AcquireAllTiles).</summary>
        public List<Point> TileMap { get; set; }
        /// <summary>Take every tile row by row instead of the TileMap.</summary>
        public bool AcquireAllTiles { get; set; }
        public Percentage OverlapHorizontal { get; set; }
        public Percentage OverlapVertical { get; set; }
        /// <summary>Rotation of the tile grid (and of the scan) relative to the stage axes.</summary>
        public Angle ScanRotation { get; set; }
        /// <summary>Stage rotation calibration offset of the beam, added to the scan rotation.</summary>
        public Angle ScanRotationOffsets { get; set; }
        public TimeSpan StageSettleDelay { get; set; }
        public bool IsPreview { get; set; }

        // Beam settings.
        public BeamType BeamType { get; set; }
        public ScanResolution BeamResolution { get; set; }
        public Dwell DwellTime { get; set; }
        public int NumberOfFrames { get; set; }
        public uint LineIntegration { get; set; }
        public uint ScanInterlacing { get; set; }
        /// <summary>Field width of one tile.</summary>
        public Length HorizontalFieldWidth { get; set; }
        public Length WorkingDistance { get; set; }
        public bool WorkingDistanceUseDegauss { get; set; }
        public Ampere BeamCurrent { get; set; }
        public Volt BeamHighVoltage { get; set; }
        public PointVolt BeamStigmation { get; set; }
        public bool UseExplicitStigmationValue { get; set; }
        public bool BeamTiltCorrectionOn { get; set; }
        public Angle BeamTiltCorrectionAngle { get; set; }
        public Angle BeamPreTiltCorrectionAngle { get; set; }
        /// <summary>Lens mode name; null leaves it alone.</summary>
        public string LensMode { get; set; }
        /// <summary>Bits per pixel of the images.</summary>
        public int ColorDepth { get; set; }
        /// <summary>The channels: (quad index, detector) each; empty means one channel from the beam's default source.</summary>
        public List<Tuple<int, Detector>> Quads { get; set; }

        // Automatic functions.
        public bool AutoContrastBrightness { get; set; }
        public bool AutoFocus { get; set; }
        public bool InitialAutoFocus { get; set; }
        public bool AutoStigmation { get; set; }
        public bool InitialAutoStigmation { get; set; }

        // Working-distance interpolation (kept; this replacement does not interpolate).
        public bool InterpolateWorkingDistance { get; set; }
        public SalPosition InterpolationReferencePositon1 { get; set; }
        public SalPosition InterpolationReferencePositon2 { get; set; }
        public SalPosition InterpolationReferencePositon3 { get; set; }
        public Length InterpolationReferenceWD1 { get; set; }
        public Length InterpolationReferenceWD2 { get; set; }
        public Length InterpolationReferenceWD3 { get; set; }

        // GDI acquisition (kept; this replacement grabs plain images).
        public bool IsGdiAcquisition { get; set; }
        public string GdiAssemblyPath { get; set; }
        public Guid GdiProjectGuid { get; set; }
        public string GdiProjectName { get; set; }
        public string GdiCustomParameters { get; set; }

        /// <summary>
        /// Composite format of image names with five numbers: row, column, channel index, quad
        /// index and the tile's place in the acquisition order.
        /// </summary>
        public string ImageFilenameFormat { get; set; }
    }

    /// <summary>Builds tile acquisition engines by type.</summary>
    public static partial class TileAcquisitionEngineFactory
    {
        public static ITileAcquisition CreateTileAcquisitionEngine(Type engineType)
        {
            if (!typeof(ITileAcquisition).IsAssignableFrom(engineType) || engineType.IsAbstract)
                throw new ArgumentException("Not a tile acquisition engine type: " + engineType.FullName, "engineType");
            return (ITileAcquisition)Activator.CreateInstance(engineType);
        }
    }
}
