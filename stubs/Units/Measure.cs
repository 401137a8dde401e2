// Stand-in for the host's typed values (Rendario.Types): the common base of Length, Dwell, Angle, Volt and Ampere.
// The value is kept in SI units (meters, seconds, radians, volts, amperes) together with the unit it was given
// in: RawValue is the value in that unit, GetValue converts to any unit.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Rendario.Types
{
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public abstract partial class Measure<T, TUnit> : IComparable, IComparable<T>, IEquatable<T>
        where T : Measure<T, TUnit>, new()
        where TUnit : Unit
    {
        private static readonly Regex ValueAndUnit =
            new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(.*?)\s*$", RegexOptions.Compiled);

        [DataMember(Name = "Value")]
        private double value;

        /// <summary>The symbol of the unit the value was given in; null for the SI unit.</summary>
        [DataMember(Name = "Unit", EmitDefaultValue = false)]
        private string rawUnit;

        /// <summary>The value in the unit it was given in (SI when it was given without one).</summary>
        public double RawValue
        {
            get { return rawUnit == null ? value : Unit.Find<TUnit>(rawUnit).FromSI(value); }
        }

        /// <summary>The value in SI units.</summary>
        internal double SI
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>A zero value.</summary>
        public static T Empty
        {
            get { return new T(); }
        }

        protected static T FromSI(double si)
        {
            var t = new T();
            t.value = si;
            return t;
        }

        protected void Set(double v, TUnit unit)
        {
            value = unit.ToSI(v);
            rawUnit = unit.Symbol;
        }

        protected void Set(string text)
        {
            double v;
            TUnit unit;
            ParseForValueAndUnit(text, out v, out unit);
            if (double.IsNaN(v)) throw new FormatException("Not a value with a unit: '" + text + "'");
            if (unit == null) value = v; else Set(v, unit);
        }

        public double GetValue(TUnit unit)
        {
            return unit.FromSI(value);
        }

        /// <summary>
        /// Splits "1 mm", "0.2um", "1e-9 A" into value and unit. The unit is null when the text has none;
        /// the value is NaN when the text is not a number (optionally followed by a known unit).
        /// </summary>
        public static void ParseForValueAndUnit(string text, out double value, out TUnit unit)
        {
            value = double.NaN;
            unit = null;
            if (text == null) return;
            var m = ValueAndUnit.Match(text);
            if (!m.Success) return;
            double v;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
            string symbol = m.Groups[2].Value;
            if (symbol.Length > 0)
            {
                unit = Unit.Find<TUnit>(symbol);
                if (unit == null) return;
            }
            value = v;
        }

        /// <summary>Parses a value and unit; a value without unit is taken in SI units.</summary>
        public static T Parse(string text)
        {
            var t = new T();
            t.Set(text);
            return t;
        }

        /// <summary>The unit ToString uses: the SI-prefixed unit giving a value of at least 1, else the smallest.</summary>
        protected virtual TUnit DisplayUnit
        {
            get
            {
                var units = Unit.GetAll<TUnit>().Where(u => u.IsPrefixed).OrderByDescending(u => u.Factor).ToList();
                if (units.Count == 0) return Unit.GetAll<TUnit>().First(u => u.Factor == 1);
                double abs = Math.Abs(value);
                if (abs == 0) return units.First(u => u.Factor == 1);
                return units.FirstOrDefault(u => abs >= u.Factor * 0.9999999) ?? units.Last();
            }
        }

        public override string ToString()
        {
            return ToString("0.###", DisplayUnit);
        }

        public string ToString(TUnit unit)
        {
            return ToString("0.###", unit);
        }

        public string ToString(string format, TUnit unit)
        {
            return GetValue(unit).ToString(format, CultureInfo.InvariantCulture) + " " + unit.Symbol;
        }

        public int CompareTo(T other)
        {
            return ReferenceEquals(other, null) ? 1 : value.CompareTo(other.value);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as T);
        }

        public bool Equals(T other)
        {
            return !ReferenceEquals(other, null) && other.GetType() == GetType() && value.Equals(other.value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as T);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static bool operator ==(Measure<T, TUnit> a, Measure<T, TUnit> b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b as T);
        }

        public static bool operator !=(Measure<T, TUnit> a, Measure<T, TUnit> b) { return !(a == b); }

        public static bool operator <(Measure<T, TUnit> a, Measure<T, TUnit> b) { return a.value < b.value; }

        public static bool operator >(Measure<T, TUnit> a, Measure<T, TUnit> b) { return a.value > b.value; }

        public static bool operator <=(Measure<T, TUnit> a, Measure<T, TUnit> b) { return a.value <= b.value; }

        public static bool operator >=(Measure<T, TUnit> a, Measure<T, TUnit> b) { return a.value >= b.value; }

        public static T operator +(Measure<T, TUnit> a, Measure<T, TUnit> b) { return FromSI(a.value + b.value); }

        public static T operator -(Measure<T, TUnit> a, Measure<T, TUnit> b) { return FromSI(a.value - b.value); }

        public static T operator -(Measure<T, TUnit> a) { return FromSI(-a.value); }

        public static T operator *(Measure<T, TUnit> a, double f) { return FromSI(a.value * f); }

        public static T operator *(double f, Measure<T, TUnit> a) { return FromSI(a.value * f); }

        public static T operator /(Measure<T, TUnit> a, double d) { return FromSI(a.value / d); }

        /// <summary>Ratio of two values of the same kind.</summary>
        public static double operator /(Measure<T, TUnit> a, Measure<T, TUnit> b) { return a.value / b.value; }
    }
}
