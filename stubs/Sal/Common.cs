// Stand-in for the host's device layer (SAL): the value types and the observable property every
// simulated microscope setting is made of.
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.SAL
{
    /// <summary>A fixed range of the simulated instrument.</summary>
    [DataContract]
    public partial class Limits<T>
    {
        public Limits() { }
        public Limits(T min, T max) { Min = min; Max = max; }
        [DataMember] public T Min { get; set; }
        [DataMember] public T Max { get; set; }
        public override string ToString() { return "[" + Min + " .. " + Max + "]"; }
    }

    /// <summary>Event data carrying one value.</summary>
    public partial class EventArgs<T> : EventArgs
    {
        public EventArgs(T data) { Data = data; }
        public T Data { get; private set; }
    }

    /// <summary>Scan size in pixels.</summary>
    [DataContract]
    public partial struct ScanResolution : IEquatable<ScanResolution>
    {
        public static readonly ScanResolution Preset_768x512 = new ScanResolution(768, 512);
        public static readonly ScanResolution Preset_1024x884 = new ScanResolution(1024, 884);
        public static readonly ScanResolution Preset_1536x1024 = new ScanResolution(1536, 1024);
        public static readonly ScanResolution Preset_2048x1768 = new ScanResolution(2048, 1768);
        public static readonly ScanResolution Preset_3072x2048 = new ScanResolution(3072, 2048);
        public static readonly ScanResolution Preset_4096x3536 = new ScanResolution(4096, 3536);
        public static readonly ScanResolution Preset_6144x4096 = new ScanResolution(6144, 4096);

        [DataMember] private int width;
        [DataMember] private int height;

        public ScanResolution(int width, int height) { this.width = width; this.height = height; }
        public int Width { get { return width; } }
        public int Height { get { return height; } }

        /// <summary>Parses "1536x1024".</summary>
        public static ScanResolution Parse(string text)
        {
            var parts = text.Trim().ToLowerInvariant().Split('x');
            return new ScanResolution(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public bool Equals(ScanResolution other) { return width == other.width && height == other.height; }
        public override bool Equals(object obj) { return obj is ScanResolution && Equals((ScanResolution)obj); }
        public override int GetHashCode() { return width * 65537 ^ height; }
        public static bool operator ==(ScanResolution a, ScanResolution b) { return a.Equals(b); }
        public static bool operator !=(ScanResolution a, ScanResolution b) { return !a.Equals(b); }
        public override string ToString() { return width + "x" + height; }
    }

    public partial class ScanResolutionChangedEventArgs : EventArgs
    {
        public ScanResolutionChangedEventArgs(ScanResolution oldValue, ScanResolution newValue) { OldValue = oldValue; NewValue = newValue; }
        public ScanResolution OldValue { get; private set; }
        public ScanResolution NewValue { get; private set; }
    }

    public enum ScanMode { Continuous, Tv, Snapshot, Line, Spot, Stopped }

    public enum ElectronBeamLensMode { FieldFree, Immersion, Edx }
}

namespace Rendario.Applications.SAL.Infrastructure
{
    /// <summary>
    /// One setting of the simulated instrument: a value (target and actual are the same: the
    /// simulation reaches a target at once), its fixed limits, and the change events.
    /// </summary>
    public partial class SalProperty<T>
    {
        private readonly object sync = new object();
        private T value;
        private Limits<T> limits;
        private bool controllable = true;

        public SalProperty(T value, Limits<T> limits = null, bool isAvailable = true)
        {
            this.value = value;
            this.limits = limits;
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; set; }

        public bool IsControllable
        {
            get { return controllable; }
            set
            {
                if (controllable == value) return;
                controllable = value;
                ControllableChanged?.Invoke(this, new EventArgs<bool>(value));
            }
        }

        public T ActualValue { get { return Value; } set { Value = value; } }
        /// <summary>Sets the value; for a lens setting (the working distance) this runs a degauss cycle, counted in Degausses.</summary>
        public T TargetValue { get { return Value; } set { Value = value; Degausses++; } }

        /// <summary>Same as TargetValue without the degauss cycle.</summary>
        public T TargetValueNoDegauss { get { return Value; } set { Value = value; } }

        /// <summary>How many times the value was set through TargetValue (with degauss).</summary>
        public int Degausses { get; private set; }

        public Limits<T> LogicalLimits
        {
            get { return limits; }
            set
            {
                limits = value;
                LogicalLimitsChanged?.Invoke(this, new EventArgs<Limits<T>>(value));
            }
        }

        public event EventHandler<EventArgs<T>> ActualValueChanged;
        public event EventHandler<EventArgs<T>> TargetValueChanged;
        public event EventHandler<EventArgs<Limits<T>>> LogicalLimitsChanged;
        public event EventHandler<EventArgs<bool>> ControllableChanged;

        private T Value
        {
            get
            {
                if (!IsAvailable) throw new NotSupportedException("This setting is not available on the simulated microscope.");
                lock (sync) return value;
            }
            set
            {
                if (!IsAvailable) throw new NotSupportedException("This setting is not available on the simulated microscope.");
                if (!IsControllable) throw new InvalidOperationException("This setting is not controllable now.");
                lock (sync) this.value = value;
                TargetValueChanged?.Invoke(this, new EventArgs<T>(value));
                ActualValueChanged?.Invoke(this, new EventArgs<T>(value));
            }
        }
    }
}
