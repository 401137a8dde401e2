// Stand-in for the host's device layer (SAL): the stage of the simulated microscope (raw
// coordinates, limits, axes options, sight positions and move events).
using System;
using System.Runtime.Serialization;
using System.Threading;
using Rendario.Applications.SAL.Configuration;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL.Infrastructure
{
    /// <summary>A stage position; an axis left null is not moved.</summary>
    [DataContract]
    public partial struct Position
    {
        public Position(Length x, Length y, Length z = null, Angle r = null, Angle at = null, Angle bt = null)
            : this()
        {
            X = x; Y = y; Z = z; R = r; AT = at; BT = bt;
        }

        [DataMember] public Length X { get; set; }
        [DataMember] public Length Y { get; set; }
        [DataMember] public Length Z { get; set; }
        [DataMember] public Angle R { get; set; }
        [DataMember] public Angle AT { get; set; }
        [DataMember] public Angle BT { get; set; }

        public override string ToString()
        {
            return string.Format("X={0} Y={1} Z={2} R={3} AT={4} BT={5}", X, Y, Z, R, AT, BT);
        }
    }

    public enum PositioningMoveMode { Absolute, Relative }

    public enum PositioningCoordinateSystem { Raw, Specimen }

    public enum SightPosition { Beam, NavCam }

    public partial class Positioning
    {
        /// <summary>Simulated stage speed: a move takes 20 ms plus 1 ms per 10 µm, at most 0.5 s.</summary>
        private const double MetersPerSecond = 0.01, MoveOverhead = 0.02, MaxMoveTime = 0.5;
        private readonly object sync = new object();
        private readonly double[] axes = new double[6]; // X, Y, Z (m), R, AT, BT (rad)

        internal Positioning(SALConfiguration config)
        {
            axes[2] = Math.Min(config.StageMax[2], Math.Max(config.StageMin[2], 0.01));
            var all = StageAxisMask.XYZ | StageAxisMask.R | StageAxisMask.AT | StageAxisMask.BT;
            PositioningOptions = new PositioningOptions
            {
                UnavailableAxes = new SalProperty<StageAxisMask>(StageAxisMask.None),
                WritableAxes = new SalProperty<StageAxisMask>(all)
            };
            SightPositioning = new SightPositioning(this, config.HasBeam(Rendario.Common.Metadata.BeamType.Infrared));
            RawStagePositionLimits = new Limits<Position>(
                new Position(new Length(config.StageMin[0]), new Length(config.StageMin[1]), new Length(config.StageMin[2]), new Angle(-2 * Math.PI), new Angle(-Math.PI / 18), new Angle(-Math.PI / 18)),
                new Position(new Length(config.StageMax[0]), new Length(config.StageMax[1]), new Length(config.StageMax[2]), new Angle(2 * Math.PI), new Angle(Math.PI / 3), new Angle(Math.PI / 18)));
        }

        public PositioningOptions PositioningOptions { get; private set; }
        public SightPositioning SightPositioning { get; private set; }
        public Limits<Position> RawStagePositionLimits { get; private set; }
        public Position RawPosition { get { return GetPosition(PositioningCoordinateSystem.Raw); } }

        /// <summary>Raised when the stage position changed (at the end of each simulated move).</summary>
        public event EventHandler StageMoved;
        public event EventHandler StageMoveCompleted;

        /// <summary>Raw and specimen coordinates are the same on the simulated stage.</summary>
        public Position GetPosition(PositioningCoordinateSystem coordinateSystem)
        {
            lock (sync)
                return new Position(new Length(axes[0]), new Length(axes[1]), new Length(axes[2]), new Angle(axes[3]), new Angle(axes[4]), new Angle(axes[5]));
        }

        /// <summary>Stage X and Y in meters, for the image simulation.</summary>
        internal void GetXY(out double x, out double y, out double z)
        {
            lock (sync) { x = axes[0]; y = axes[1]; z = axes[2]; }
        }

        /// <summary>
        /// Moves the axes the position sets (the others stay), taking the simulated travel time.
        /// A target outside the raw limits or on an unwritable axis throws and nothing moves.
        /// </summary>
        public void Move(Position position, PositioningMoveMode mode, PositioningCoordinateSystem coordinateSystem)
        {
            var asked = new[] { Sim.V(position.X), Sim.V(position.Y), Sim.V(position.Z), Sim.V(position.R), Sim.V(position.AT), Sim.V(position.BT) };
            var flags = new[] { StageAxisMask.X, StageAxisMask.Y, StageAxisMask.Z, StageAxisMask.R, StageAxisMask.AT, StageAxisMask.BT };
            var min = RawStagePositionLimits.Min;
            var max = RawStagePositionLimits.Max;
            var lo = new[] { Sim.V(min.X), Sim.V(min.Y), Sim.V(min.Z), Sim.V(min.R), Sim.V(min.AT), Sim.V(min.BT) };
            var hi = new[] { Sim.V(max.X), Sim.V(max.Y), Sim.V(max.Z), Sim.V(max.R), Sim.V(max.AT), Sim.V(max.BT) };
            var target = new double[6];
            double distance;
            lock (sync)
            {
                for (int i = 0; i < 6; i++)
                {
                    target[i] = axes[i];
                    if (asked[i] == null) continue;
                    if (!PositioningOptions.WritableAxes.ActualValue.HasFlag(flags[i]) || PositioningOptions.UnavailableAxes.ActualValue.HasFlag(flags[i]))
                        throw new InvalidOperationException("Stage axis " + flags[i] + " cannot be moved.");
                    target[i] = mode == PositioningMoveMode.Relative ? axes[i] + asked[i].Value : asked[i].Value;
                    if (target[i] < lo[i] - 1e-12 || target[i] > hi[i] + 1e-12)
                        throw new ArgumentOutOfRangeException("position", "Stage " + flags[i] + " target " + target[i] + " is outside [" + lo[i] + ", " + hi[i] + "].");
                }

                distance = Math.Sqrt(Math.Pow(target[0] - axes[0], 2) + Math.Pow(target[1] - axes[1], 2) + Math.Pow(target[2] - axes[2], 2));
            }

            Thread.Sleep(TimeSpan.FromSeconds(Math.Min(MaxMoveTime, MoveOverhead + distance / MetersPerSecond)));
            lock (sync) Array.Copy(target, axes, 6);
            StageMoved?.Invoke(this, EventArgs.Empty);
            StageMoveCompleted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseMoved()
        {
            StageMoved?.Invoke(this, EventArgs.Empty);
            StageMoveCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class PositioningOptions
    {
        public SalProperty<StageAxisMask> UnavailableAxes { get; internal set; }
        public SalProperty<StageAxisMask> WritableAxes { get; internal set; }
    }

    /// <summary>Brings the sample under the beams or under the NavCam (only with a NavCam).</summary>
    public partial class SightPositioning
    {
        private readonly Positioning positioning;
        private SightPosition current = SightPosition.Beam;

        internal SightPositioning(Positioning positioning, bool available)
        {
            this.positioning = positioning;
            IsAvailable = available;
        }

        public bool IsAvailable { get; private set; }

        public SightPosition GetCurrentSightPosition() { return current; }

        public void MoveStageToSightPosition(SightPosition sightPosition)
        {
            if (!IsAvailable) throw new NotSupportedException("The simulated microscope has no NavCam sight position.");
            if (current == sightPosition) return;
            Thread.Sleep(TimeSpan.FromSeconds(0.05));
            current = sightPosition;
            positioning.RaiseMoved();
        }
    }
}
