/*
 * Event data that pairs a beam type with Limits<T>; the base class holds the limits, and neither
 * value changes after construction.
 */
using Rendario.Common.Metadata;
using Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class LimitsChangeEventArgs<T> : EventArgs<Limits<T>>
    {
        public LimitsChangeEventArgs(BeamType beamType, Limits<T> data) : base(data)
        {
            this.BeamType = beamType;
        }

        public BeamType BeamType
        {
            get;
            private set;
        }
    }
}
