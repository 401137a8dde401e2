/*
 * Carries a beam type together with a payload of any type as event data; both values are set once
 * in the constructor and are read-only outside the class.
 */
using Rendario.Common.Metadata;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class BeamPropertyChangedEventArgs<T> : System.EventArgs
    {
        public BeamPropertyChangedEventArgs(BeamType beamType, T data)
        {
            this.BeamType = beamType;
            this.Data = data;
        }

        public BeamType BeamType
        {
            get;
            private set;
        }

        public T Data
        {
            get;
            private set;
        }
    }
}
