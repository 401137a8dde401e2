// Stand-in for the host application's own value types (Rendario.Applications.Perseus.Base.Types): Length and Angle
// (structs holding meters / radians; default is Empty, zero), Position (a struct with nullable axes), Limits<T>
// with settable Min/Max, FovRectangle and EventArgs<T>.
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length, kept in meters.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/perseus")]
    public partial struct Length : IComparable<Length>, IComparable, IEquatable<Length>
    {
        [DataMember(Name = "Meters")]
        private double meters;

        private Length(double meters) { this.meters = meters; }

        /// <summary>Zero length (also the default value).</summary>
        public static readonly Length Empty = new Length(0);

        public static Length FromMeters(double meters) { return new Length(meters); }

        public static Length FromMillimeters(double mm) { return new Length(mm * 1e-3); }

        public static Length FromMicrometers(double um) { return new Length(um * 1e-6); }


        public double Meters { get { return meters; } }

        public double Millimeters { get { return meters * 1e3; } }

        public double Micrometers { get { return meters * 1e6; } }

        public double Nanometers { get { return meters * 1e9; } }

        public bool IsEmpty { get { return meters == 0; } }

        public override string ToString()
        {
            double abs = Math.Abs(meters);
            if (abs == 0 || abs >= 1) return Format(meters, "m");
            if (abs >= 1e-3) return Format(Millimeters, "mm");
            if (abs >= 1e-6) return Format(Micrometers, "µm");
            return Format(Nanometers, "nm");
        }

        private static string Format(double v, string unit) { return v.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit; }

        public int CompareTo(Length other) { return meters.CompareTo(other.meters); }

        public int CompareTo(object obj) { return obj is Length ? CompareTo((Length)obj) : 1; }

        public bool Equals(Length other) { return meters.Equals(other.meters); }

        public override bool Equals(object obj) { return obj is Length && Equals((Length)obj); }

        public override int GetHashCode() { return meters.GetHashCode(); }

        public static bool operator ==(Length a, Length b) { return a.meters == b.meters; }

        public static bool operator !=(Length a, Length b) { return a.meters != b.meters; }

        public static bool operator <(Length a, Length b) { return a.meters < b.meters; }

        public static bool operator >(Length a, Length b) { return a.meters > b.meters; }

        public static bool operator <=(Length a, Length b) { return a.meters <= b.meters; }

        public static bool operator >=(Length a, Length b) { return a.meters >= b.meters; }

        public static Length operator +(Length a, Length b) { return new Length(a.meters + b.meters); }

        public static Length operator -(Length a, Length b) { return new Length(a.meters - b.meters); }

        public static Length operator -(Length a) { return new Length(-a.meters); }

        public static Length operator *(Length a, double f) { return new Length(a.meters * f); }

        public static Length operator *(double f, Length a) { return new Length(a.meters * f); }

        public static Length operator /(Length a, double d) { return new Length(a.meters / d); }

        public static double operator /(Length a, Length b) { return a.meters / b.meters; }
    }

    /// <summary>An angle, kept in radians.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/perseus")]
    public partial struct Angle : IComparable<Angle>, IComparable, IEquatable<Angle>
    {
        [DataMember(Name = "Radians")]
        private double radians;

        private Angle(double radians) { this.radians = radians; }

        /// <summary>Zero angle (also the default value).</summary>
        public static readonly Angle Empty = new Angle(0);

        public static Angle FromRadians(double radians) { return new Angle(radians); }

        public static Angle FromDegrees(double degrees) { return new Angle(degrees * Math.PI / 180.0); }

        public double Radians { get { return radians; } }

        public double Degrees { get { return radians * 180.0 / Math.PI; } }

        public bool IsEmpty { get { return radians == 0; } }

        public override string ToString() { return Degrees.ToString("0.###", CultureInfo.InvariantCulture) + " °"; }

        public int CompareTo(Angle other) { return radians.CompareTo(other.radians); }

        public int CompareTo(object obj) { return obj is Angle ? CompareTo((Angle)obj) : 1; }

        public bool Equals(Angle other) { return radians.Equals(other.radians); }

        public override bool Equals(object obj) { return obj is Angle && Equals((Angle)obj); }

        public override int GetHashCode() { return radians.GetHashCode(); }

        public static bool operator ==(Angle a, Angle b) { return a.radians == b.radians; }

        public static bool operator !=(Angle a, Angle b) { return a.radians != b.radians; }

        public static bool operator <(Angle a, Angle b) { return a.radians < b.radians; }

        public static bool operator >(Angle a, Angle b) { return a.radians > b.radians; }

        public static bool operator <=(Angle a, Angle b) { return a.radians <= b.radians; }

        public static bool operator >=(Angle a, Angle b) { return a.radians >= b.radians; }

        public static Angle operator +(Angle a, Angle b) { return new Angle(a.radians + b.radians); }

        public static Angle operator -(Angle a, Angle b) { return new Angle(a.radians - b.radians); }

        public static Angle operator -(Angle a) { return new Angle(-a.radians); }

        public static Angle operator *(Angle a, double f) { return new Angle(a.radians * f); }

        public static Angle operator /(Angle a, double d) { return new Angle(a.radians / d); }
    }

    /// <summary>A stage position; an axis that is null is not known or not to be moved.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/perseus")]
    public partial struct Position : IEquatable<Position>
    {
        public Position(Length? x, Length? y, Length? z = null, Angle? r = null, Angle? at = null, Angle? bt = null)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        [DataMember] public Length? X { get; set; }

        [DataMember] public Length? Y { get; set; }

        [DataMember] public Length? Z { get; set; }

        [DataMember] public Angle? R { get; set; }

        [DataMember] public Angle? AT { get; set; }

        [DataMember] public Angle? BT { get; set; }

        public bool Equals(Position o) { return X == o.X && Y == o.Y && Z == o.Z && R == o.R && AT == o.AT && BT == o.BT; }

        public override bool Equals(object obj) { return obj is Position && Equals((Position)obj); }

        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397); }

        public static bool operator ==(Position a, Position b) { return a.Equals(b); }

        public static bool operator !=(Position a, Position b) { return !a.Equals(b); }

        public override string ToString()
        {
            return string.Format("X={0} Y={1} Z={2} R={3} AT={4} BT={5}", X, Y, Z, R, AT, BT);
        }
    }

    /// <summary>A range with settable bounds.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/perseus")]
    public partial struct Limits<T>
    {
        public Limits(T min, T max)
            : this()
        {
            Min = min;
            Max = max;
        }

        [DataMember] public T Min { get; set; }

        [DataMember] public T Max { get; set; }

        public override string ToString() { return "[" + Min + " .. " + Max + "]"; }
    }

    /// <summary>The area an image covers on the stage: its centre, size, the stage rotation and the scan rotation.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/perseus")]
    public partial class FovRectangle
    {
        public FovRectangle() { }

        public FovRectangle(Length x, Length y, Length width, Length height, Angle stageRotation, Angle scanRotation)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            StageRotation = stageRotation;
            ScanRotation = scanRotation;
        }

        [DataMember] public Length X { get; set; }

        [DataMember] public Length Y { get; set; }

        [DataMember] public Length Width { get; set; }

        [DataMember] public Length Height { get; set; }

        [DataMember] public Angle StageRotation { get; set; }

        [DataMember] public Angle ScanRotation { get; set; }

        public override string ToString() { return string.Format("{0} x {1} at ({2}, {3})", Width, Height, X, Y); }
    }

    /// <summary>Event data carrying one value.</summary>
    public partial class EventArgs<T> : EventArgs
    {
        public EventArgs(T data) { Data = data; }

        public T Data { get; private set; }
    }
}
