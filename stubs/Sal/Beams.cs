// Stand-in for the host's device layer (SAL): the beams of the simulated microscope and their
// settings (field width, working distance, scanning, rotation, shift, current, voltage, ...).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.SAL.Configuration;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Common.Metadata;
using Q = Rendario.Common.Quantities;

namespace Rendario.Applications.SAL.Beams
{
    /// <summary>The beams the configuration names; a missing beam reads as null.</summary>
    public partial class BeamSet
    {
        private readonly Dictionary<BeamType, Beam> beams = new Dictionary<BeamType, Beam>();

        internal BeamSet(SALConfiguration config)
        {
            foreach (var c in config.Beams) beams[c.Type] = new Beam(c);
        }

        public Beam ElectronBeam { get { return this[BeamType.Electron]; } }
        public Beam IonBeam { get { return this[BeamType.Ion]; } }
        public Beam InfraredBeam { get { return this[BeamType.Infrared]; } }

        public Beam this[BeamType type]
        {
            get
            {
                Beam beam;
                return beams.TryGetValue(Sim.Normalize(type), out beam) ? beam : null;
            }
        }

        internal IEnumerable<Beam> All { get { return beams.Values; } }
    }

    public partial class Beam
    {
        internal Beam(BeamConfiguration c)
        {
            Configuration = c;
            BeamType = c.Type;
            bool charged = c.Type != BeamType.Infrared;
            bool electron = c.Type == BeamType.Electron;
            HorizontalFieldWidth = new SalProperty<Q.Length>(new Q.Length(c.Hfw), new Limits<Q.Length>(new Q.Length(c.HfwMin), new Q.Length(c.HfwMax)));
            WorkingDistance = new SalProperty<Q.Length>(new Q.Length(c.Wd), new Limits<Q.Length>(new Q.Length(c.WdMin), new Q.Length(c.WdMax)), charged);
            BeamIsOn = new SalProperty<bool>(true);
            BeamCurrent = new SalProperty<Q.Current>(new Q.Current(electron ? 1e-10 : 1e-11),
                new Limits<Q.Current>(new Q.Current(1e-12), new Q.Current(electron ? 1e-7 : 6.5e-8)), charged);
            HighVoltage = new SalProperty<Q.Voltage>(new Q.Voltage(electron ? 5000 : 30000),
                new Limits<Q.Voltage>(new Q.Voltage(electron ? 200 : 500), new Q.Voltage(electron ? 30000 : 30000)), charged);
            Stigmator = new SalProperty<Q.Point<Q.Voltage>>(new Q.Point<Q.Voltage>(new Q.Voltage(0), new Q.Voltage(0)),
                new Limits<Q.Point<Q.Voltage>>(new Q.Point<Q.Voltage>(new Q.Voltage(-1), new Q.Voltage(-1)), new Q.Point<Q.Voltage>(new Q.Voltage(1), new Q.Voltage(1))), charged);
            BeamShift = new SalProperty<Q.Point<Q.Length>>(new Q.Point<Q.Length>(new Q.Length(0), new Q.Length(0)),
                new Limits<Q.Point<Q.Length>>(new Q.Point<Q.Length>(new Q.Length(-5e-5), new Q.Length(-5e-5)), new Q.Point<Q.Length>(new Q.Length(5e-5), new Q.Length(5e-5))), charged);
            ScanRotation = new SalProperty<Q.Angle>(new Q.Angle(0), new Limits<Q.Angle>(new Q.Angle(-Math.PI), new Q.Angle(Math.PI)), charged);
            Scanning = new ScanningControl(c, charged);
            TiltCorrection = new TiltCorrectionControl(electron);
            LensModeControl = new LensModeControl { IsAvailable = electron };
        }

        internal BeamConfiguration Configuration { get; private set; }
        public BeamType BeamType { get; private set; }
        public SalProperty<Q.Length> HorizontalFieldWidth { get; private set; }
        public SalProperty<Q.Length> WorkingDistance { get; private set; }
        public SalProperty<bool> BeamIsOn { get; private set; }
        public SalProperty<Q.Current> BeamCurrent { get; private set; }
        public SalProperty<Q.Voltage> HighVoltage { get; private set; }
        public SalProperty<Q.Point<Q.Voltage>> Stigmator { get; private set; }
        public SalProperty<Q.Point<Q.Length>> BeamShift { get; private set; }
        public SalProperty<Q.Angle> ScanRotation { get; private set; }
        public ScanningControl Scanning { get; private set; }
        public TiltCorrectionControl TiltCorrection { get; private set; }
        public LensModeControl LensModeControl { get; private set; }
    }

    public partial class ScanningControl
    {
        private readonly object sync = new object();
        private ScanResolution resolution;

        internal ScanningControl(BeamConfiguration c, bool charged)
        {
            IsAvailable = true;
            resolution = c.Resolution;
            Resolutions = new ReadOnlyCollection<ScanResolution>(c.Resolutions);
            ScanMode = new ScanModeControl();
            DwellTime = new SalProperty<Q.Time>(new Q.Time(c.Dwell), new Limits<Q.Time>(new Q.Time(c.DwellMin), new Q.Time(c.DwellMax)), charged);
            BeamScanStrategy = new BeamScanStrategy(charged);
        }

        public bool IsAvailable { get; private set; }
        public IList<ScanResolution> Resolutions { get; private set; }
        public ScanModeControl ScanMode { get; private set; }
        public SalProperty<Q.Time> DwellTime { get; private set; }
        public BeamScanStrategy BeamScanStrategy { get; private set; }

        /// <summary>Any positive size is accepted (the big snapshot sizes are not in the list).</summary>
        public ScanResolution Resolution
        {
            get { lock (sync) return resolution; }
            set
            {
                if (value.Width <= 0 || value.Height <= 0) throw new ArgumentOutOfRangeException("value", "Invalid scan resolution " + value);
                ScanResolution old;
                lock (sync) { old = resolution; resolution = value; }
                ScanResolutionChanged?.Invoke(this, new ScanResolutionChangedEventArgs(old, value));
            }
        }

        public event EventHandler<ScanResolutionChangedEventArgs> ScanResolutionChanged;
    }

    public partial class ScanModeControl
    {
        public ScanModeControl() { Mode = SAL.ScanMode.Continuous; }
        public ScanMode Mode { get; set; }
    }

    public partial class BeamScanStrategy
    {
        internal BeamScanStrategy(bool available)
        {
            LineIntegration = new SalProperty<int>(1, new Limits<int>(1, 255), available);
            ScanInterlacing = new SalProperty<int>(1, new Limits<int>(1, 8), available);
        }

        public SalProperty<int> LineIntegration { get; private set; }
        public SalProperty<int> ScanInterlacing { get; private set; }
    }

    public partial class TiltCorrectionControl
    {
        internal TiltCorrectionControl(bool available)
        {
            TiltCorrectionAngle = new SalProperty<Q.Angle>(new Q.Angle(0), new Limits<Q.Angle>(new Q.Angle(-Math.PI / 2), new Q.Angle(Math.PI / 2)), available);
            TiltCorrectionPreTilt = new SalProperty<Q.Angle>(new Q.Angle(0), new Limits<Q.Angle>(new Q.Angle(-Math.PI / 2), new Q.Angle(Math.PI / 2)), available);
            TiltCorrectionIsOn = new SalProperty<bool>(false, null, available);
        }

        public SalProperty<Q.Angle> TiltCorrectionAngle { get; private set; }
        public SalProperty<Q.Angle> TiltCorrectionPreTilt { get; private set; }
        public SalProperty<bool> TiltCorrectionIsOn { get; private set; }
    }

    public partial class LensModeControl
    {
        private ElectronBeamLensMode lensMode = ElectronBeamLensMode.FieldFree;
        public bool IsAvailable { get; set; }

        public ElectronBeamLensMode LensMode
        {
            get { return lensMode; }
            set
            {
                if (!IsAvailable) throw new NotSupportedException("Lens mode is not available on this beam.");
                lensMode = value;
            }
        }
    }
}
