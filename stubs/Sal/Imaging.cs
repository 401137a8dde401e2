// Stand-in for the host's device layer (SAL): imaging of the simulated microscope: image data
// sources per beam and quad (grabs, live frames, filters) and the detector manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.SAL.Beams;
using Rendario.Common.Metadata;
using Q = Rendario.Common.Quantities;

namespace Rendario.Applications.SAL.Imaging
{
    public enum ImageDataSourceState
    {
        ImageDataSourceIdle = 0,
        Idle = 0,
        ImageDataSourceAcquiring = 1,
        Acquiring = 1
    }

    public enum FilterType { None, Average, Integrate }

    public enum DetectorType { ETD, TLD, ICE, CBS, CDEM, DualBSD, QuadBSD, STEM, STEM3, VCD, HiResOptical, HiResOpticalLowMag, Quadrant, NavCam }

    /// <summary>What a grab asks for; a zero resolution or dwell means the beam's current one.</summary>
    public partial class ImageGrabSettings
    {
        public ImageGrabSettings() { NumberOfFrames = 1; ColorDepth = 8; }

        public ImageGrabSettings(ScanResolution scanResolution, Q.Time dwellTime, int numberOfFrames) : this()
        {
            ScanResolution = scanResolution;
            DwellTime = dwellTime;
            NumberOfFrames = numberOfFrames;
        }

        public ScanResolution ScanResolution { get; set; }
        public Q.Time DwellTime { get; set; }
        public int NumberOfFrames { get; set; }
        /// <summary>Bits per pixel of the grabbed image: 8, 16 or 24.</summary>
        public int ColorDepth { get; set; }
    }

    public partial class FullFrameScanSettings
    {
        public ScanResolution ScanResolution { get; set; }
        public Q.Time DwellTime { get; set; }
        public int NumberOfFrames { get; set; }
    }

    public partial class LiveImageUpdateEventArgs : EventArgs
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public int PixelDepth { get; set; }
        public byte[] Buffer { get; set; }
        public bool IsEndOfFrame { get; set; }
    }

    public partial interface IImageDataSource
    {
        BeamType BeamType { get; }
        int Quad { get; }
        FilterType FilterType { get; set; }
        event EventHandler<LiveImageUpdateEventArgs> LiveImageUpdate;
        ImageDataSourceState GetState();
        void StartAcquiring();
        void StopAcquiring();
        AdornedImage GrabImage(ImageGrabSettings settings);
        AdornedImage GetImageCopy();
        FullFrameScanSettings ReadFullFrameScanSettings();
        void SetFilterSetting(FilterType filterType, int value);
        int GetFilterSetting(FilterType filterType);
    }

    public partial class ImagingSystem
    {
        internal ImagingSystem(SimulatedMicroscope microscope)
        {
            DetectorManager = new DetectorManager(microscope);
            ImageDataSourceManager = new ImageDataSourceManager(microscope);
        }

        public ImageDataSourceManager ImageDataSourceManager { get; private set; }
        public DetectorManager DetectorManager { get; private set; }
    }

    /// <summary>
    /// One data source per beam and quad (1 to 4). The default source of a beam is quad 1 for the
    /// electron beam, 2 for the ion beam and 3 for the NavCam; the active one is the last that
    /// started acquiring (at first the default of the first beam).
    /// </summary>
    public partial class ImageDataSourceManager
    {
        public const int QuadCount = 4;
        private readonly SimulatedMicroscope microscope;
        private readonly Dictionary<Tuple<BeamType, int>, ImageDataSource> sources = new Dictionary<Tuple<BeamType, int>, ImageDataSource>();
        private ImageDataSource active;

        internal ImageDataSourceManager(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            foreach (var beam in microscope.BeamSet.All)
                for (int quad = 1; quad <= QuadCount; quad++)
                    sources[Tuple.Create(beam.BeamType, quad)] = new ImageDataSource(microscope, beam, quad, this);
            var first = microscope.BeamSet.ElectronBeam ?? microscope.BeamSet.IonBeam;
            active = (ImageDataSource)GetDefaultImageDataSource(first.BeamType);
        }

        public static int DefaultQuad(BeamType beamType)
        {
            beamType = Sim.Normalize(beamType);
            return beamType == BeamType.Ion ? 2 : beamType == BeamType.Infrared ? 3 : 1;
        }

        public IImageDataSource GetActiveImageDataSource() { return active; }

        public IImageDataSource GetDefaultImageDataSource(BeamType beamType) { return GetImageDataSource(beamType, DefaultQuad(beamType)); }

        public IImageDataSource GetImageDataSource(BeamType beamType, int quad)
        {
            ImageDataSource source;
            if (!sources.TryGetValue(Tuple.Create(Sim.Normalize(beamType), quad), out source))
                throw new ArgumentException(string.Format("No image data source for beam {0}, quad {1}.", beamType, quad));
            return source;
        }

        internal void SetActive(ImageDataSource source) { active = source; }

        internal IEnumerable<ImageDataSource> All { get { return sources.Values; } }
    }

    public partial class ImageDataSource : IImageDataSource
    {
        /// <summary>Live frames come every 200 ms while acquiring, each with two partial updates before it.</summary>
        private const int LivePeriodMs = 200;
        private readonly object sync = new object();
        private readonly SimulatedMicroscope microscope;
        private readonly Beam beam;
        private readonly ImageDataSourceManager manager;
        private readonly Dictionary<FilterType, int> filterSettings = new Dictionary<FilterType, int> { { FilterType.Average, 1 }, { FilterType.Integrate, 1 } };
        private Timer liveTimer;
        private int rendering;
        private int lastWidth, lastHeight, lastDepth;
        private byte[] lastPixels;

        internal ImageDataSource(SimulatedMicroscope microscope, Beam beam, int quad, ImageDataSourceManager manager)
        {
            this.microscope = microscope;
            this.beam = beam;
            this.manager = manager;
            Quad = quad;
            FilterType = FilterType.None;
        }

        public BeamType BeamType { get { return beam.BeamType; } }
        public int Quad { get; private set; }
        public FilterType FilterType { get; set; }
        public event EventHandler<LiveImageUpdateEventArgs> LiveImageUpdate;

        public ImageDataSourceState GetState()
        {
            lock (sync) return liveTimer != null ? ImageDataSourceState.Acquiring : ImageDataSourceState.Idle;
        }

        public void StartAcquiring()
        {
            lock (sync)
            {
                if (liveTimer != null) return;
                liveTimer = new Timer(LiveTick, null, 0, LivePeriodMs);
            }

            manager.SetActive(this);
        }

        public void StopAcquiring()
        {
            lock (sync)
            {
                if (liveTimer == null) return;
                liveTimer.Dispose();
                liveTimer = null;
            }
        }

        /// <summary>Grabs one image of the asked size; its pixels show the sample where the stage is.</summary>
        public AdornedImage GrabImage(ImageGrabSettings settings)
        {
            var resolution = settings.ScanResolution.Width > 0 ? settings.ScanResolution : beam.Scanning.Resolution;
            int depth = settings.ColorDepth == 16 || settings.ColorDepth == 24 ? settings.ColorDepth : 8;
            var pixels = microscope.Render(beam, Quad, resolution.Width, resolution.Height, depth);
            Remember(resolution.Width, resolution.Height, depth, pixels);
            LastGrabSettings = settings;
            return new AdornedImage(resolution.Width, resolution.Height, depth, (byte[])pixels.Clone());
        }

        /// <summary>The settings of the last grab on this quad (null before the first), as a real instrument logs them.</summary>
        public ImageGrabSettings LastGrabSettings { get; private set; }

        /// <summary>A copy of the quad's last image (grabbed or live); throws when it has none.</summary>
        public AdornedImage GetImageCopy()
        {
            lock (sync)
            {
                if (lastPixels == null) throw new InvalidOperationException("Quad " + Quad + " holds no image.");
                return new AdornedImage(lastWidth, lastHeight, lastDepth, (byte[])lastPixels.Clone());
            }
        }

        public FullFrameScanSettings ReadFullFrameScanSettings()
        {
            return new FullFrameScanSettings
            {
                ScanResolution = beam.Scanning.Resolution,
                DwellTime = beam.Scanning.DwellTime.IsAvailable ? beam.Scanning.DwellTime.ActualValue : new Q.Time(0),
                NumberOfFrames = FilterType == FilterType.None ? 1 : GetFilterSetting(FilterType)
            };
        }

        /// <summary>Stores the filter's setting (frames to average or integrate) and makes it the filter in use.</summary>
        public void SetFilterSetting(FilterType filterType, int value)
        {
            if (filterType == FilterType.None) return;
            if (value < 1) throw new ArgumentOutOfRangeException("value", "A filter needs at least one frame.");
            lock (sync) filterSettings[filterType] = value;
            FilterType = filterType;
        }

        public int GetFilterSetting(FilterType filterType)
        {
            lock (sync) return filterType == FilterType.None ? 1 : filterSettings[filterType];
        }

        private void Remember(int width, int height, int depth, byte[] pixels)
        {
            lock (sync) { lastWidth = width; lastHeight = height; lastDepth = depth; lastPixels = pixels; }
        }

        private void LiveTick(object state)
        {
            if (Interlocked.Exchange(ref rendering, 1) == 1) return;
            try
            {
                if (GetState() != ImageDataSourceState.Acquiring) return;
                var resolution = beam.Scanning.Resolution;
                var pixels = microscope.Render(beam, Quad, resolution.Width, resolution.Height, 8);
                Remember(resolution.Width, resolution.Height, 8, pixels);
                // The scan reports its progress: the frame scanned to a third and to two thirds
                // (rows below still black), then the whole frame.
                for (int part = 1; part <= 3; part++)
                {
                    var buffer = pixels;
                    if (part < 3)
                    {
                        buffer = new byte[pixels.Length];
                        Array.Copy(pixels, buffer, resolution.Height * part / 3 * resolution.Width);
                    }

                    LiveImageUpdate?.Invoke(this, new LiveImageUpdateEventArgs
                    {
                        Width = resolution.Width, Height = resolution.Height, Stride = resolution.Width,
                        PixelDepth = 8, Buffer = buffer, IsEndOfFrame = part == 3
                    });
                }
            }
            catch (Exception)
            {
                // A frame that fails (for example while the simulation is reset) is dropped.
            }
            finally
            {
                Interlocked.Exchange(ref rendering, 0);
            }
        }
    }

    /// <summary>The detector attached to each beam and quad.</summary>
    public partial class DetectorManager
    {
        private readonly object sync = new object();
        private readonly SimulatedMicroscope microscope;
        private readonly Dictionary<Tuple<BeamType, int>, Detector> attached = new Dictionary<Tuple<BeamType, int>, Detector>();

        internal DetectorManager(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            var defaults = new[] { DetectorType.ETD, DetectorType.TLD, DetectorType.ICE, DetectorType.CBS };
            foreach (var beam in microscope.BeamSet.All)
            {
                var types = AvailableDetectorTypes(beam.BeamType);
                for (int quad = 1; quad <= ImageDataSourceManager.QuadCount; quad++)
                {
                    var type = types.Contains(defaults[quad - 1]) ? defaults[quad - 1] : types[(quad - 1) % types.Count];
                    attached[Tuple.Create(beam.BeamType, quad)] = Detector.Create(type);
                }
            }
        }

        /// <summary>The detector types the simulated instrument has for a beam.</summary>
        public List<DetectorType> AvailableDetectorTypes(BeamType beamType)
        {
            switch (Sim.Normalize(beamType))
            {
                case BeamType.Electron:
                    return new List<DetectorType> { DetectorType.ETD, DetectorType.TLD, DetectorType.ICE, DetectorType.CBS, DetectorType.DualBSD,
                        DetectorType.QuadBSD, DetectorType.STEM, DetectorType.STEM3, DetectorType.VCD, DetectorType.HiResOptical, DetectorType.HiResOpticalLowMag };
                case BeamType.Ion:
                    return new List<DetectorType> { DetectorType.ETD, DetectorType.ICE, DetectorType.CDEM, DetectorType.TLD };
                case BeamType.Infrared:
                    return microscope.BeamSet.InfraredBeam != null ? new List<DetectorType> { DetectorType.NavCam, DetectorType.Quadrant } : new List<DetectorType>();
                default:
                    return new List<DetectorType>();
            }
        }

        /// <summary>Attaches a fresh detector of the given type to the quad.</summary>
        public void AttachDetector(BeamType beamType, DetectorType detectorType, int quad)
        {
            Check(beamType, detectorType, quad);
            lock (sync) attached[Key(beamType, quad)] = Detector.Create(detectorType);
        }

        /// <summary>A copy of the detector on the beam's default quad.</summary>
        public Detector GetAttachedDetector(BeamType beamType) { return GetAttachedDetector(beamType, ImageDataSourceManager.DefaultQuad(beamType)); }

        public Detector GetAttachedDetector(BeamType beamType, int quad)
        {
            Detector detector;
            lock (sync)
                if (!attached.TryGetValue(Key(beamType, quad), out detector))
                    throw new ArgumentException(string.Format("No quad {0} for beam {1}.", quad, beamType));
            return detector.Clone();
        }

        public void SetDetector(BeamType beamType, Detector detector) { SetDetector(beamType, detector, ImageDataSourceManager.DefaultQuad(beamType)); }

        /// <summary>Attaches the detector (its type and settings) to the quad.</summary>
        public void SetDetector(BeamType beamType, Detector detector, int quad)
        {
            Check(beamType, detector.DetectorType, quad);
            lock (sync) attached[Key(beamType, quad)] = detector.Clone();
        }

        private void Check(BeamType beamType, DetectorType detectorType, int quad)
        {
            if (quad < 1 || quad > ImageDataSourceManager.QuadCount || microscope.BeamSet[beamType] == null)
                throw new ArgumentException(string.Format("No quad {0} for beam {1}.", quad, beamType));
            if (!AvailableDetectorTypes(beamType).Contains(detectorType))
                throw new NotSupportedException(string.Format("Detector {0} is not available for beam {1}.", detectorType, beamType));
        }

        private static Tuple<BeamType, int> Key(BeamType beamType, int quad) { return Tuple.Create(Sim.Normalize(beamType), quad); }
    }
}
