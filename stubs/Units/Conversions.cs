// Stand-in for the host's conversions between its value types (Rendario.Applications.Perseus.Base.Types.Conversions):
// ToBase (Rendario.Types / quantities / SAL -> Perseus.Base.Types), ToRendarioType (Base.Types -> Rendario.Types),
// ToQuantity (-> Rendario.Common.Quantities), ToSalPosition and ToRendarioPercentage. The SI value is carried over.
using System;
using B = Rendario.Applications.Perseus.Base.Types;
using Q = Rendario.Common.Quantities;
using T = Rendario.Types;
using SAL = Rendario.Applications.SAL;
using SalPosition = Rendario.Applications.SAL.Infrastructure.Position;

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    public static partial class TypeExtensions
    {
        // ---- to the host's Base.Types ----
        public static B.Length ToBase(this T.Length length) { return B.Length.FromMeters(length.SI); }

        public static B.Angle ToBase(this T.Angle angle) { return B.Angle.FromRadians(angle.SI); }

        public static B.Length ToBase(this Q.Length length) { return B.Length.FromMeters(length.Value); }

        public static B.Angle ToBase(this Q.Angle angle) { return B.Angle.FromRadians(angle.Value); }

        public static B.Limits<B.Length> ToBase(this SAL.Limits<T.Length> limits)
        {
            return new B.Limits<B.Length>(limits.Min.ToBase(), limits.Max.ToBase());
        }

        public static B.Limits<B.Angle> ToBase(this SAL.Limits<T.Angle> limits)
        {
            return new B.Limits<B.Angle>(limits.Min.ToBase(), limits.Max.ToBase());
        }

        public static B.Limits<B.Length> ToBase(this SAL.Limits<Q.Length> limits)
        {
            return new B.Limits<B.Length>(limits.Min.ToBase(), limits.Max.ToBase());
        }

        public static B.Limits<B.Angle> ToBase(this SAL.Limits<Q.Angle> limits)
        {
            return new B.Limits<B.Angle>(limits.Min.ToBase(), limits.Max.ToBase());
        }

        /// <summary>A device-layer position as the host's; axes the device did not give stay null.</summary>
        public static B.Position ToBase(this SalPosition position)
        {
            return new B.Position(
                ToNullable(position.X), ToNullable(position.Y), ToNullable(position.Z),
                ToNullable(position.R), ToNullable(position.AT), ToNullable(position.BT));
        }

        // ---- to Rendario.Types ----
        public static T.Length ToRendarioType(this B.Length length) { return new T.Length(length.Meters); }

        public static T.Angle ToRendarioType(this B.Angle angle) { return new T.Angle(angle.Degrees, T.AngleUnit.Degrees); }

        /// <summary>A fraction (0.1 is 10 %) as a percentage.</summary>
        public static T.Percentage ToRendarioPercentage(this double fraction) { return T.Percentage.FromFraction(fraction); }

        // ---- to Rendario.Common.Quantities ----
        public static Q.Length ToQuantity(this T.Length length) { return length == null ? null : new Q.Length(length.SI); }

        public static Q.Angle ToQuantity(this T.Angle angle) { return angle == null ? null : new Q.Angle(angle.SI); }

        public static Q.Time ToQuantity(this T.Dwell dwell) { return dwell == null ? null : new Q.Time(dwell.SI); }

        public static Q.Voltage ToQuantity(this T.Volt volt) { return volt == null ? null : new Q.Voltage(volt.SI); }

        public static Q.Current ToQuantity(this T.Ampere current) { return current == null ? null : new Q.Current(current.SI); }

        public static Q.Length ToQuantity(this B.Length length) { return new Q.Length(length.Meters); }

        public static Q.Angle ToQuantity(this B.Angle angle) { return new Q.Angle(angle.Radians); }

        /// <summary>The host's position as a device-layer one; null axes stay null (not moved).</summary>
        public static SalPosition ToSalPosition(this B.Position position)
        {
            return new SalPosition(
                position.X.HasValue ? position.X.Value.ToQuantity() : null,
                position.Y.HasValue ? position.Y.Value.ToQuantity() : null,
                position.Z.HasValue ? position.Z.Value.ToQuantity() : null,
                position.R.HasValue ? position.R.Value.ToQuantity() : null,
                position.AT.HasValue ? position.AT.Value.ToQuantity() : null,
                position.BT.HasValue ? position.BT.Value.ToQuantity() : null);
        }

        private static B.Length? ToNullable(Q.Length length) { return length == null ? (B.Length?)null : length.ToBase(); }

        private static B.Angle? ToNullable(Q.Angle angle) { return angle == null ? (B.Angle?)null : angle.ToBase(); }
    }
}
