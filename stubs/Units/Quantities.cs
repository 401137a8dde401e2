// Stand-in for the host's physical quantities (Rendario.Common.Quantities) used by the device layer (SAL):
// Quantity (an SI value; `(double)(Quantity)x` gives it) and the typed Length, Angle, Time, Voltage, Current,
// and Point<T>.
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Rendario.Common.Quantities
{
    /// <summary>A value in SI units.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    [KnownType(typeof(Length))]
    [KnownType(typeof(Angle))]
    [KnownType(typeof(Time))]
    [KnownType(typeof(Voltage))]
    [KnownType(typeof(Current))]
    public partial class Quantity : IComparable<Quantity>, IComparable, IEquatable<Quantity>
    {
        [DataMember(Name = "Value")]
        private double value;

        public Quantity() { }

        public Quantity(double value) { this.value = value; }

        /// <summary>The value in SI units.</summary>
        public double Value { get { return value; } }

        /// <summary>The SI unit symbol ToString appends.</summary>
        public virtual string UnitSymbol { get { return string.Empty; } }

        public static explicit operator double(Quantity q) { return q.value; }

        public override string ToString()
        {
            var s = value.ToString("G6", CultureInfo.InvariantCulture);
            return UnitSymbol.Length == 0 ? s : s + " " + UnitSymbol;
        }

        public int CompareTo(Quantity other) { return ReferenceEquals(other, null) ? 1 : value.CompareTo(other.value); }

        public int CompareTo(object obj) { return CompareTo(obj as Quantity); }

        public bool Equals(Quantity other) { return !ReferenceEquals(other, null) && other.GetType() == GetType() && value.Equals(other.value); }

        public override bool Equals(object obj) { return Equals(obj as Quantity); }

        public override int GetHashCode() { return value.GetHashCode(); }

        public static bool operator ==(Quantity a, Quantity b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }

        public static bool operator !=(Quantity a, Quantity b) { return !(a == b); }

        public static bool operator <(Quantity a, Quantity b) { return a.value < b.value; }

        public static bool operator >(Quantity a, Quantity b) { return a.value > b.value; }

        public static bool operator <=(Quantity a, Quantity b) { return a.value <= b.value; }

        public static bool operator >=(Quantity a, Quantity b) { return a.value >= b.value; }
    }

    /// <summary>A length in meters.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Length : Quantity
    {
        public Length() { }

        public Length(double meters) : base(meters) { }

        public override string UnitSymbol { get { return "m"; } }

        public static Length operator +(Length a, Length b) { return new Length(a.Value + b.Value); }

        public static Length operator -(Length a, Length b) { return new Length(a.Value - b.Value); }

        public static Length operator *(Length a, double f) { return new Length(a.Value * f); }

        public static Length operator /(Length a, double d) { return new Length(a.Value / d); }
    }

    /// <summary>An angle in radians.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Angle : Quantity
    {
        public Angle() { }

        public Angle(double radians) : base(radians) { }

        public override string UnitSymbol { get { return "rad"; } }

        public static Angle operator +(Angle a, Angle b) { return new Angle(a.Value + b.Value); }

        public static Angle operator -(Angle a, Angle b) { return new Angle(a.Value - b.Value); }
    }

    /// <summary>A time in seconds.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Time : Quantity
    {
        public Time() { }

        public Time(double seconds) : base(seconds) { }

        public override string UnitSymbol { get { return "s"; } }
    }

    /// <summary>A voltage in volts.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Voltage : Quantity
    {
        public Voltage() { }

        public Voltage(double volts) : base(volts) { }

        public override string UnitSymbol { get { return "V"; } }
    }

    /// <summary>A current in amperes.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Current : Quantity
    {
        public Current() { }

        public Current(double amperes) : base(amperes) { }

        public override string UnitSymbol { get { return "A"; } }
    }

    /// <summary>An X and a Y quantity (beam shift, stigmator).</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/quantities")]
    public partial class Point<T> where T : Quantity
    {
        public Point() { }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        [DataMember]
        public T X { get; set; }

        [DataMember]
        public T Y { get; set; }

        /// <summary>The SI values of X and Y as a plain point (the stigmator as volts).</summary>
        public static explicit operator System.Windows.Point(Point<T> p)
        {
            return new System.Windows.Point(p.X == null ? 0 : p.X.Value, p.Y == null ? 0 : p.Y.Value);
        }

        public override bool Equals(object obj)
        {
            var p = obj as Point<T>;
            return p != null && Equals(X, p.X) && Equals(Y, p.Y);
        }

        public override int GetHashCode() { return (X == null ? 0 : X.GetHashCode()) * 31 + (Y == null ? 0 : Y.GetHashCode()); }

        public override string ToString() { return "(" + X + ", " + Y + ")"; }
    }
}
