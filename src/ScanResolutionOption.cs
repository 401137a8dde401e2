using Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Wraps a scan resolution with a flag that can grey it out in a selection list without
    /// removing it.
    /// </summary>
    public class ScanResolutionOption
    {
        /// <summary>
        /// Options created this way start enabled.
        /// </summary>
        public ScanResolutionOption(ScanResolution resolution)
            : this(resolution, true)
        {
        }

        public ScanResolutionOption(ScanResolution resolution, bool enabled)
        {
            Enabled = enabled;
            ScanResolution = resolution;
        }

        public ScanResolution ScanResolution
        {
            get;
            private set;
        }

        public bool Enabled
        {
            get;
            set;
        }

#region Equality members

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals( object obj )
        {
            // Equality compares width, height and the enabled flag, so the same resolution enabled
            // and disabled are not equal.
            if( obj == null )
            {
                return false;
            }

            ScanResolutionOption other = obj as ScanResolutionOption;

            if( (object) other == null )
            {
                return false;
            }

            return ((this.ScanResolution.Width == other.ScanResolution.Width) && (this.ScanResolution.Height == other.ScanResolution.Height) && (this.Enabled == other.Enabled));
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ScanResolutionOption other)
        {
            if( (object) other == null )
            {
                return false;
            }

            return ((this.ScanResolution.Width == other.ScanResolution.Width) && (this.ScanResolution.Height == other.ScanResolution.Height) && (this.Enabled == other.Enabled));
        }

#endregion

        /// <summary>
        /// Hash uses only width and height, which stays consistent with Equals because equal
        /// objects always share both. Example: 1024x768 and 768x1024 hash alike but are unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return (int) (this.ScanResolution.Width ^ this.ScanResolution.Height);
        }

        /// <summary>
        /// The object casts and ReferenceEquals avoid calling this operator recursively.
        /// </summary>
        public static bool operator ==(ScanResolutionOption first, ScanResolutionOption second)
        {
            // If both are null, or both are same instance, return true.
            if( System.Object.ReferenceEquals(first, second) )
            {
                return true;
            }

            // If one is null, but not both, return false.
            if( ((object) first == null) || ((object) second == null) )
            {
                return false;
            }

            return first.Equals(second);
        }

        public static bool operator !=(ScanResolutionOption first, ScanResolutionOption second)
        {
            return !(first == second);
        }
    }
}
