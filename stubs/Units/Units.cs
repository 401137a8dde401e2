// Stand-in for the host's unit classes (Rendario.Types): LinearUnit, TimeUnit, AngleUnit, VoltUnit, AmpereUnit.
// Each unit knows its symbols and its factor to the SI unit (the value of one unit in SI).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rendario.Types
{
    /// <summary>A unit of measure: its symbol(s) and how many SI units one of it is.</summary>
    public abstract partial class Unit
    {
        private static readonly List<Unit> all = new List<Unit>();

        protected Unit(string name, double factor, bool prefixed, params string[] symbols)
        {
            Name = name;
            Factor = factor;
            IsPrefixed = prefixed;
            Symbols = symbols;
            // Sub-units with a power-of-ten factor convert by dividing by an exact whole number (300 ns is
            // 300 / 1e9 s), so values such as 1000 ns and 1 us come out as the same double.
            double inverse = Math.Round(1 / factor);
            divisor = factor < 1 && Math.Abs(inverse - 1 / factor) < 1e-6 ? inverse : 0;
            lock (all) { all.Add(this); }
        }

        public string Name { get; private set; }

        /// <summary>Value of one of this unit in the SI unit (1 mm: 0.001).</summary>
        public double Factor { get; private set; }

        /// <summary>Main symbol first, then accepted spellings.</summary>
        public string[] Symbols { get; private set; }

        public string Symbol { get { return Symbols[0]; } }

        /// <summary>True for SI-prefixed units, which ToString may choose automatically.</summary>
        internal bool IsPrefixed { get; private set; }

        private readonly double divisor;

        public double ToSI(double value) { return divisor != 0 ? value / divisor : value * Factor; }

        public double FromSI(double si) { return divisor != 0 ? si * divisor : si / Factor; }

        public override string ToString() { return Symbol; }

        /// <summary>All defined units of one kind.</summary>
        public static IList<TUnit> GetAll<TUnit>() where TUnit : Unit
        {
            RuntimeHelpers.RunClassConstructor(typeof(TUnit).TypeHandle);
            lock (all) { return all.OfType<TUnit>().ToList(); }
        }

        /// <summary>Finds the unit of one kind with the given symbol (exact case first, then any case); null when none.</summary>
        public static TUnit Find<TUnit>(string symbol) where TUnit : Unit
        {
            var units = GetAll<TUnit>();
            return units.FirstOrDefault(u => u.Symbols.Contains(symbol))
                ?? units.FirstOrDefault(u => u.Symbols.Any(s => string.Equals(s, symbol, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public sealed partial class LinearUnit : Unit
    {
        private LinearUnit(string name, double factor, bool prefixed, params string[] symbols) : base(name, factor, prefixed, symbols) { }

        public static readonly LinearUnit Meters = new LinearUnit("Meters", 1, true, "m", "meter", "meters");
        public static readonly LinearUnit Millimeters = new LinearUnit("Millimeters", 1e-3, true, "mm");
        public static readonly LinearUnit Micrometers = new LinearUnit("Micrometers", 1e-6, true, "µm", "um", "μm", "micron", "microns");
        public static readonly LinearUnit Nanometers = new LinearUnit("Nanometers", 1e-9, true, "nm");
        public static readonly LinearUnit Picometers = new LinearUnit("Picometers", 1e-12, true, "pm");
    }

    public sealed partial class TimeUnit : Unit
    {
        private TimeUnit(string name, double factor, bool prefixed, params string[] symbols) : base(name, factor, prefixed, symbols) { }

        public static readonly TimeUnit Seconds = new TimeUnit("Seconds", 1, true, "s", "sec");
        public static readonly TimeUnit MilliSeconds = new TimeUnit("MilliSeconds", 1e-3, true, "ms");
        public static readonly TimeUnit MicroSeconds = new TimeUnit("MicroSeconds", 1e-6, true, "µs", "us", "μs");
        public static readonly TimeUnit NanoSeconds = new TimeUnit("NanoSeconds", 1e-9, true, "ns");
    }

    public sealed partial class AngleUnit : Unit
    {
        private AngleUnit(string name, double factor, bool prefixed, params string[] symbols) : base(name, factor, prefixed, symbols) { }

        public static readonly AngleUnit Radians = new AngleUnit("Radians", 1, false, "rad");
        public static readonly AngleUnit MilliRadians = new AngleUnit("MilliRadians", 1e-3, false, "mrad");
        public static readonly AngleUnit Degrees = new AngleUnit("Degrees", Math.PI / 180, false, "°", "deg", "degrees");
    }

    public sealed partial class VoltUnit : Unit
    {
        private VoltUnit(string name, double factor, bool prefixed, params string[] symbols) : base(name, factor, prefixed, symbols) { }

        public static readonly VoltUnit Volts = new VoltUnit("Volts", 1, true, "V");
        public static readonly VoltUnit KiloVolts = new VoltUnit("KiloVolts", 1e3, true, "kV");
        public static readonly VoltUnit MilliVolts = new VoltUnit("MilliVolts", 1e-3, true, "mV");
    }

    public sealed partial class AmpereUnit : Unit
    {
        private AmpereUnit(string name, double factor, bool prefixed, params string[] symbols) : base(name, factor, prefixed, symbols) { }

        public static readonly AmpereUnit Ampere = new AmpereUnit("Ampere", 1, true, "A");
        public static readonly AmpereUnit MilliAmpere = new AmpereUnit("MilliAmpere", 1e-3, true, "mA");
        public static readonly AmpereUnit MicroAmpere = new AmpereUnit("MicroAmpere", 1e-6, true, "µA", "uA", "μA");
        public static readonly AmpereUnit NanoAmpere = new AmpereUnit("NanoAmpere", 1e-9, true, "nA");
        public static readonly AmpereUnit PicoAmpere = new AmpereUnit("PicoAmpere", 1e-12, true, "pA");
    }
}
