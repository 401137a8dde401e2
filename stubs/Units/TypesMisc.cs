// Stand-in for the host's value types in Rendario.Types that are built from the unit types: SizeLength,
// PointVolt, Percentage and the beam tilt correction data, DataContract-serializable like the acquisition
// parameters holding them. (WorkingDistanceOption and WdInterpolationData are the host's: stubs/Host.)
using System;
using System.Runtime.Serialization;

namespace Rendario.Types
{
    /// <summary>A width and a height as lengths (beam shift, pixel size).</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class SizeLength
    {
        public SizeLength() : this(new Length(), new Length()) { }

        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public SizeLength(double width, double height, LinearUnit unit) : this(new Length(width, unit), new Length(height, unit)) { }

        [DataMember]
        public Length Width { get; set; }

        [DataMember]
        public Length Height { get; set; }

        public override string ToString() { return Width + " x " + Height; }
    }

    /// <summary>An X and a Y voltage (stigmator).</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class PointVolt
    {
        public PointVolt() : this(new Volt(), new Volt()) { }

        public PointVolt(Volt x, Volt y)
        {
            X = x;
            Y = y;
        }

        public PointVolt(double x, double y, VoltUnit unit) : this(new Volt(x, unit), new Volt(y, unit)) { }

        [DataMember]
        public Volt X { get; set; }

        [DataMember]
        public Volt Y { get; set; }

        public override string ToString() { return "(" + X + ", " + Y + ")"; }
    }

    /// <summary>A percentage (overlap of tiles). Value is in percent; Fraction is Value / 100.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class Percentage
    {
        public Percentage() { }

        public Percentage(double percent) { Value = percent; }

        public static Percentage FromFraction(double fraction) { return new Percentage(fraction * 100.0); }

        [DataMember]
        public double Value { get; set; }

        public double Fraction { get { return Value / 100.0; } }

        public override string ToString() { return Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %"; }
    }

    /// <summary>Beam tilt correction settings.</summary>
    [Serializable]
    [DataContract(Namespace = "http://rendario/types")]
    public partial class TiltCorrectionData : ICloneable
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public Angle TiltCorrectionAngle { get; set; }

        [DataMember]
        public Angle PreTiltCorrectionAngle { get; set; }

        public object Clone() { return MemberwiseClone(); }
    }
}
