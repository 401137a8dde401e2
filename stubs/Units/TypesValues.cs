// Stand-in for the host's typed values (Rendario.Types): Length, Dwell, Angle, Volt, Ampere with real unit
// conversion (SI inside), parsing of "1 mm", "300 ns", "10 kV", "1e-9 A", and the explicit casts to and from
// the quantities of Rendario.Common.Quantities (the SI value is carried over).
using System;
using System.Runtime.Serialization;
using Q = Rendario.Common.Quantities;

namespace Rendario.Types
{
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Length : Measure<Length, LinearUnit>
    {
        public Length() { }

        /// <summary>A length in meters.</summary>
        public Length(double meters) { SI = meters; }

        public Length(double value, LinearUnit unit) { Set(value, unit); }

        /// <summary>Parses "1 mm", "0.2 um"; a bare number is meters.</summary>
        public Length(string text) { Set(text); }

        public static explicit operator Q.Length(Length l) { return ReferenceEquals(l, null) ? null : new Q.Length(l.SI); }

        public static explicit operator Length(Q.Length q) { return ReferenceEquals(q, null) ? null : new Length(q.Value); }
    }

    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Dwell : Measure<Dwell, TimeUnit>
    {
        public Dwell() { }

        /// <summary>A dwell time in seconds.</summary>
        public Dwell(double seconds) { SI = seconds; }

        public Dwell(double value, TimeUnit unit) { Set(value, unit); }

        /// <summary>Parses "300 ns", "1 us"; a bare number is seconds.</summary>
        public Dwell(string text) { Set(text); }

        public static explicit operator Q.Time(Dwell d) { return ReferenceEquals(d, null) ? null : new Q.Time(d.SI); }

        public static explicit operator Dwell(Q.Time q) { return ReferenceEquals(q, null) ? null : new Dwell(q.Value); }
    }

    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Angle : Measure<Angle, AngleUnit>
    {
        public Angle() { }

        /// <summary>An angle in radians.</summary>
        public Angle(double radians) { SI = radians; }

        public Angle(double value, AngleUnit unit) { Set(value, unit); }

        /// <summary>Parses "10 deg", "0.1 rad"; a bare number is radians.</summary>
        public Angle(string text) { Set(text); }

        protected override AngleUnit DisplayUnit { get { return AngleUnit.Degrees; } }

        public static explicit operator Q.Angle(Angle a) { return ReferenceEquals(a, null) ? null : new Q.Angle(a.SI); }

        public static explicit operator Angle(Q.Angle q) { return ReferenceEquals(q, null) ? null : new Angle(q.Value); }
    }

    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Volt : Measure<Volt, VoltUnit>
    {
        public Volt() { }

        /// <summary>A voltage in volts.</summary>
        public Volt(double volts) { SI = volts; }

        public Volt(double value, VoltUnit unit) { Set(value, unit); }

        /// <summary>Parses "10 kV"; a bare number is volts.</summary>
        public Volt(string text) { Set(text); }

        public static explicit operator Q.Voltage(Volt v) { return ReferenceEquals(v, null) ? null : new Q.Voltage(v.SI); }

        public static explicit operator Volt(Q.Voltage q) { return ReferenceEquals(q, null) ? null : new Volt(q.Value); }
    }

    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Ampere : Measure<Ampere, AmpereUnit>
    {
        public Ampere() { }

        /// <summary>A current in amperes.</summary>
        public Ampere(double amperes) { SI = amperes; }

        public Ampere(double value, AmpereUnit unit) { Set(value, unit); }

        /// <summary>Parses "1e-9 A", "0.1 nA"; a bare number is amperes.</summary>
        public Ampere(string text) { Set(text); }

        public static explicit operator Q.Current(Ampere a) { return ReferenceEquals(a, null) ? null : new Q.Current(a.SI); }

        public static explicit operator Ampere(Q.Current q) { return ReferenceEquals(q, null) ? null : new Ampere(q.Value); }
    }
}
