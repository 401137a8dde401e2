// Stand-in for the host's device layer (SAL): the simulated microscope. One static in-process
// device whose fixed facts come from the SAL configuration file; tests reset it and switch it
// offline through Microscope.ResetSimulation() and Microscope.SimulateOffline.
using System;
using System.Linq;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Configuration;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Applications.SAL.RetractableDevices;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    /// <summary>Entry point of SAL: the configuration, the microscope and its connection.</summary>
    public static partial class Microscope
    {
        private static readonly object sync = new object();
        private static SALConfiguration config;
        private static SimulatedMicroscope instance;

        /// <summary>The loaded SAL configuration; setting another one starts a fresh simulated microscope.</summary>
        public static SALConfiguration Config
        {
            get { return config; }
            set
            {
                lock (sync)
                {
                    if (instance != null) instance.Shutdown();
                    config = value;
                    instance = null;
                }
            }
        }

        /// <summary>Test hook: when true the microscope reports itself offline (as if it went away).</summary>
        public static bool SimulateOffline { get; set; }

        /// <summary>The simulated microscope of the current configuration (it answers even while offline).</summary>
        public static IMicroscope GetMicroscopeInterface()
        {
            lock (sync)
            {
                if (config == null) throw new InvalidOperationException("The SAL configuration is not loaded (Microscope.Config is null).");
                return instance ?? (instance = new SimulatedMicroscope(config));
            }
        }

        public static IMicroscopeConnection GetConnectionInterface() { return Connection.Instance; }

        /// <summary>
        /// Test hook: puts every setting, the stage, detectors, vacuum and sleep state back to the
        /// configuration's defaults (a fresh simulated microscope; subscribers of the old one hear
        /// nothing more) and switches SimulateOffline off. Call it before starting the plug-in.
        /// </summary>
        public static void ResetSimulation()
        {
            lock (sync)
            {
                if (instance != null) instance.Shutdown();
                instance = null;
                SimulateOffline = false;
            }
        }

        private sealed class Connection : IMicroscopeConnection
        {
            internal static readonly Connection Instance = new Connection();

            public bool IsOffline()
            {
                var c = config;
                return c == null || c.Offline || SimulateOffline;
            }
        }
    }

    public partial interface IMicroscopeConnection
    {
        bool IsOffline();
    }

    /// <summary>The microscope as the plug-in sees it.</summary>
    public partial interface IMicroscope
    {
        BeamSet Beams { get; }
        Positioning Positioning { get; }
        ImagingSystem Imaging { get; }
        AutoFunctionSet AutoFunctions { get; }
        VacuumSystem Vacuum { get; }
        InstrumentControl Instrument { get; }
        InstrumentServices InstrumentServices { get; }
        RetractableDeviceSystem RetractableDevices { get; }
    }

    public partial class SimulatedMicroscope : IMicroscope
    {
        internal SimulatedMicroscope(SALConfiguration config)
        {
            Config = config;
            BeamSet = new BeamSet(config);
            Positioning = new Positioning(config);
            Imaging = new ImagingSystem(this);
            AutoFunctions = new AutoFunctionSet(this);
            Vacuum = new VacuumSystem();
            Instrument = new InstrumentControl(this);
            InstrumentServices = new InstrumentServices(config);
            RetractableDevices = new RetractableDeviceSystem();
        }

        internal SALConfiguration Config { get; private set; }
        internal BeamSet BeamSet { get; private set; }
        public BeamSet Beams { get { return BeamSet; } }
        public Positioning Positioning { get; private set; }
        public ImagingSystem Imaging { get; private set; }
        public AutoFunctionSet AutoFunctions { get; private set; }
        public VacuumSystem Vacuum { get; private set; }
        public InstrumentControl Instrument { get; private set; }
        public InstrumentServices InstrumentServices { get; private set; }
        public RetractableDeviceSystem RetractableDevices { get; private set; }

        internal void Shutdown()
        {
            foreach (var source in Imaging.ImageDataSourceManager.All) source.StopAcquiring();
        }

        /// <summary>
        /// Renders what the beam sees through the quad's detector: a fixed pattern of the sample
        /// at the stage position, over the beam's field width, turned by its scan rotation and
        /// moved by its beam shift. A beam that is off gives a black image.
        /// </summary>
        internal byte[] Render(Beam beam, int quad, int width, int height, int bitsPerPixel)
        {
            int bytes = bitsPerPixel / 8;
            var pixels = new byte[width * height * bytes];
            if (!beam.BeamIsOn.TargetValue) return pixels;
            double x0, y0, z;
            Positioning.GetXY(out x0, out y0, out z);
            double hfw = Sim.V(beam.HorizontalFieldWidth.TargetValue) ?? 1e-4;
            double rot = beam.ScanRotation.IsAvailable ? Sim.V(beam.ScanRotation.TargetValue) ?? 0 : 0;
            if (beam.BeamShift.IsAvailable)
            {
                var shift = beam.BeamShift.TargetValue;
                x0 += Sim.V(shift.X) ?? 0;
                y0 += Sim.V(shift.Y) ?? 0;
            }

            var detector = Imaging.DetectorManager.GetAttachedDetector(beam.BeamType, quad);
            bool inverted = detector.Detectormode == "BSE" || detector.Detectormode == "BF";
            double gain = 2 * detector.Gain, level = (detector.Brightness - 0.5) * 255;
            double pixel = hfw / width, cos = Math.Cos(rot), sin = Math.Sin(rot);
            for (int j = 0; j < height; j++)
            {
                double v = (height / 2.0 - j - 0.5) * pixel;
                for (int i = 0; i < width; i++)
                {
                    double u = (i + 0.5 - width / 2.0) * pixel;
                    double s = Sample(x0 + u * cos - v * sin, y0 + u * sin + v * cos);
                    if (inverted) s = -s;
                    double value = Math.Max(0, Math.Min(255, 128 + s * gain + level));
                    int at = (j * width + i) * bytes;
                    if (bytes == 2)
                    {
                        ushort w = (ushort)(value * 257);
                        pixels[at] = (byte)w;
                        pixels[at + 1] = (byte)(w >> 8);
                    }
                    else
                    {
                        for (int b = 0; b < bytes; b++) pixels[at + b] = (byte)value;
                    }
                }
            }

            return pixels;
        }

        /// <summary>The simulated sample: features at several scales, from a few µm to a few mm (about -115..115).</summary>
        internal static double Sample(double x, double y)
        {
            const double um = 1e-6, tau = 2 * Math.PI;
            return 40 * Math.Sin(tau * x / (7.3 * um)) * Math.Cos(tau * y / (5.1 * um))
                 + 30 * Math.Sin(tau * (x + 2 * y) / (61 * um))
                 + 25 * Math.Cos(tau * (x - y) / (530 * um))
                 + 20 * Math.Sin(tau * x / (4100 * um)) * Math.Cos(tau * y / (3300 * um));
        }
    }

    public partial class InstrumentServices
    {
        internal InstrumentServices(SALConfiguration config) { InstrumentInfo = new InstrumentInfo(config); }
        public InstrumentInfo InstrumentInfo { get; private set; }
    }

    public partial class InstrumentInfo
    {
        internal InstrumentInfo(SALConfiguration config)
        {
            InstrumentServerVersion = config.ServerVersion;
            SystemType = config.SystemType;
        }

        public string InstrumentServerVersion { get; private set; }
        /// <summary>The microscope model.</summary>
        public string SystemType { get; private set; }
    }

    /// <summary>Instrument sleep: turns every beam off; a beam switched on again wakes it.</summary>
    public partial class InstrumentControl
    {
        private readonly SimulatedMicroscope microscope;

        internal InstrumentControl(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            SleepAction = new InstrumentAction { IsStartable = true };
            foreach (var beam in microscope.BeamSet.All)
                beam.BeamIsOn.TargetValueChanged += (o, e) => { if (e.Data) SleepAction.IsStartable = true; };
        }

        public InstrumentAction SleepAction { get; private set; }

        public bool IsSleeping { get { return !SleepAction.IsStartable; } }

        public void Sleep()
        {
            if (!SleepAction.IsStartable) throw new InvalidOperationException("The microscope is already asleep.");
            foreach (var beam in microscope.BeamSet.All.Where(b => b.BeamType != BeamType.Infrared))
                beam.BeamIsOn.TargetValue = false;
            SleepAction.IsStartable = false;
        }
    }

    public partial class InstrumentAction
    {
        public bool IsStartable { get; internal set; }
    }

    public partial class AutoFunctionSet
    {
        internal AutoFunctionSet(SimulatedMicroscope microscope)
        {
            AutoContrastBrightness = new AutoFunction(microscope, AutoFunction.Kind.ContrastBrightness);
            Autofocus = new AutoFunction(microscope, AutoFunction.Kind.Focus);
            AutoStigmator = new AutoFunction(microscope, AutoFunction.Kind.Stigmator);
        }

        public AutoFunction AutoContrastBrightness { get; private set; }
        public AutoFunction Autofocus { get; private set; }
        public AutoFunction AutoStigmator { get; private set; }
    }

    /// <summary>
    /// Runs at once. Contrast/brightness sets the gain and brightness of the beam's default-quad
    /// detector so the sample's range seen there fills the 8-bit range; focus sets the working distance to
    /// where the sample surface is (the beam's configured working distance plus the stage height
    /// over 10 mm); the stigmator is set to zero.
    /// </summary>
    public partial class AutoFunction
    {
        internal enum Kind { ContrastBrightness, Focus, Stigmator }
        private readonly SimulatedMicroscope microscope;
        private readonly Kind kind;

        internal AutoFunction(SimulatedMicroscope microscope, Kind kind)
        {
            this.microscope = microscope;
            this.kind = kind;
        }

        public bool IsAvailable { get { return true; } }

        public void Start(BeamType beamType)
        {
            var beam = microscope.BeamSet[beamType];
            if (beam == null) throw new NotSupportedException("No " + beamType + " beam on the simulated microscope.");
            switch (kind)
            {
                case Kind.ContrastBrightness:
                    // Scans a small frame at neutral settings, then spreads its range over 10..245.
                    var manager = microscope.Imaging.DetectorManager;
                    int quad = ImageDataSourceManager.DefaultQuad(beamType);
                    var detector = manager.GetAttachedDetector(beamType, quad);
                    detector.Gain = 0.5;
                    detector.Brightness = 0.5;
                    manager.SetDetector(beamType, detector, quad);
                    var pixels = microscope.Render(beam, quad, 128, 128, 8);
                    double min = pixels.Min(p => (double)p), max = pixels.Max(p => (double)p);
                    if (max > min)
                    {
                        detector.Gain = 0.5 * 235 / (max - min);
                        detector.Brightness = 0.5 - ((max + min) / 2 - 128) * 2 * detector.Gain / 255;
                        manager.SetDetector(beamType, detector, quad);
                    }

                    break;
                case Kind.Focus:
                    double x, y, z;
                    microscope.Positioning.GetXY(out x, out y, out z);
                    beam.WorkingDistance.TargetValue = new Length(beam.Configuration.Wd + (z - 0.01));
                    break;
                case Kind.Stigmator:
                    beam.Stigmator.TargetValue = new Point<Voltage>(new Voltage(0), new Voltage(0));
                    break;
            }
        }
    }

    public enum VacuumState { Unknown, Pumped, Pumping, Vented, Venting }

    public partial class VacuumSystem
    {
        internal VacuumSystem() { Chamber = new VacuumChamber(); }
        public VacuumChamber Chamber { get; private set; }
    }

    /// <summary>The chamber: pumped in high or low vacuum, vented in load-lock mode.</summary>
    public partial class VacuumChamber
    {
        internal VacuumChamber()
        {
            VacuumMode = new SalProperty<VacuumMode>(Rendario.Common.Metadata.VacuumMode.HighVacuum);
        }

        public SalProperty<VacuumMode> VacuumMode { get; private set; }

        public VacuumState ChamberState
        {
            get { return VacuumMode.ActualValue == Rendario.Common.Metadata.VacuumMode.LoadLock ? VacuumState.Vented : VacuumState.Pumped; }
        }
    }

    /// <summary>Small helpers of the simulation.</summary>
    internal static class Sim
    {
        /// <summary>The value in SI units, or null for an unset quantity.</summary>
        internal static double? V(Quantity q) { return q == null ? (double?)null : q.Value; }

        /// <summary>Folds the beam type's other names onto Electron, Ion and Infrared.</summary>
        internal static BeamType Normalize(BeamType type)
        {
            if (type == BeamType.ElectronBeam || type == BeamType.Sem) return BeamType.Electron;
            if (type == BeamType.IonBeam) return BeamType.Ion;
            if (type == BeamType.IR) return BeamType.Infrared;
            return type;
        }
    }
}
