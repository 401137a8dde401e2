// Replaces the tile acquisition library's SAL engine (Rendario.TileAcquisition.SalEngine): acquires a
// tile set on a worker thread through the (simulated) microscope of the device layer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using RENDARIO.Applications.Tiling.Framework;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Common.Metadata;
using Rendario.Imaging.IO;
using Rendario.Logging;
using Rendario.Types;
using Q = Rendario.Common.Quantities;
using SalPosition = Rendario.Applications.SAL.Infrastructure.Position;

namespace Rendario.TileAcquisition.SalEngine
{
    /// <summary>
    /// Run applies the definition's beam settings, then for each tile (column, row) of the
    /// TileMap, in its order: moves the stage to the origin plus column x horizontal step and row
    /// x vertical step (the step is the tile's field width, or height, times one minus the
    /// overlap; the grid is turned by the definition's scan rotation; rows go towards -Y), waits
    /// the settle delay, runs the asked auto functions (the initial ones before the first tile
    /// only), grabs one image per channel (each quad of Quads; the beam's default source when
    /// Quads is empty) and saves it in the temp folder. Stop ends after the current tile.
    /// </summary>
    public partial class TileAcquisitionSalEngine : ITileAcquisition
    {
        private const string LogOriginator = "TileAcquisitionSalEngine";
        private readonly object sync = new object();
        private TileAcquisitionState state = TileAcquisitionState.Idle;
        private volatile bool stopRequested;
        private volatile bool inTileAcquired;
        private Thread worker;

        public event EventHandler Started;
        public event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;
        public event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        public event EventHandler<TileStartEventArgs> TileStart;
        public event EventHandler<TileAcquiredEventArgs> TileAcquired;
        public event EventHandler<TileFinishEventArgs> TileFinish;
        public event EventHandler<TileErrorEventArgs> TileError;
        public event EventHandler Stopped;
        public event EventHandler Completed;
        public event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;

        public TileAcquisitionState State { get { lock (sync) return state; } }

        public bool IsRunning
        {
            get
            {
                var s = State;
                return s == TileAcquisitionState.Running || s == TileAcquisitionState.Stopping;
            }
        }

        public void Run(TileSetDefinition definition, string tempFolder, string projectFolder)
        {
            // A TileAcquired subscriber that throws ends the run: a Run it leads to waits for that worker to finish.
            var previous = worker;
            if (inTileAcquired && previous != null && previous != Thread.CurrentThread) previous.Join();
            lock (sync)
            {
                if (state == TileAcquisitionState.Running || state == TileAcquisitionState.Stopping)
                    throw new InvalidOperationException("A tile acquisition is already running.");
                stopRequested = false;
            }

            SetState(TileAcquisitionState.Running);
            worker = new Thread(() => Acquire(definition, tempFolder)) { IsBackground = true, Name = "Tile acquisition" };
            worker.Start();
        }

        /// <summary>Ends the running acquisition after the current tile; with nothing running it does nothing.</summary>
        public void Stop()
        {
            lock (sync)
            {
                if (state != TileAcquisitionState.Running) return;
                stopRequested = true;
                state = TileAcquisitionState.Stopping;
            }

            Raise(TileAcquisitionStateChanged, new StateChangedEventArgs(TileAcquisitionState.Running, TileAcquisitionState.Stopping));
        }

        private void Acquire(TileSetDefinition definition, string tempFolder)
        {
            Point tile = new Point(0, 0);
            TileAcquisitionState end;
            try
            {
                Raise(Started, EventArgs.Empty);
                Describe("Applying the beam settings...");
                var microscope = Microscope.GetMicroscopeInterface();
                var beamType = definition.BeamType;
                var beam = microscope.Beams[beamType];
                if (beam == null) throw new NotSupportedException("The microscope has no " + beamType + " beam.");
                ApplyBeamSettings(beam, definition);

                var resolution = definition.BeamResolution.Width > 0 ? definition.BeamResolution : beam.Scanning.Resolution;
                double hfw = definition.HorizontalFieldWidth != null
                    ? definition.HorizontalFieldWidth.GetValue(LinearUnit.Meters)
                    : beam.HorizontalFieldWidth.TargetValue.Value;
                double stepX = hfw * (1 - Fraction(definition.OverlapHorizontal));
                double stepY = hfw * resolution.Height / resolution.Width * (1 - Fraction(definition.OverlapVertical));
                double rotation = definition.ScanRotation != null ? definition.ScanRotation.GetValue(AngleUnit.Radians) : 0;
                var origin = definition.TileOrigin;
                var here = microscope.Positioning.GetPosition(PositioningCoordinateSystem.Raw);
                double originX = (origin.X ?? here.X).Value, originY = (origin.Y ?? here.Y).Value;
                var grabSettings = new ImageGrabSettings(
                    resolution,
                    definition.DwellTime != null ? (Q.Time)definition.DwellTime : beam.Scanning.DwellTime.ActualValue,
                    Math.Max(1, definition.NumberOfFrames)) { ColorDepth = definition.ColorDepth };
                var channels = definition.Quads != null && definition.Quads.Count > 0
                    ? definition.Quads
                    : new List<Tuple<int, Detector>> { Tuple.Create(ImageDataSourceManager.DefaultQuad(beamType), (Detector)null) };
                Directory.CreateDirectory(tempFolder);

                int order = 0;
                end = TileAcquisitionState.Completed;
                foreach (var p in TilesInOrder(definition))
                {
                    if (stopRequested)
                    {
                        end = TileAcquisitionState.Stopped;
                        break;
                    }

                    tile = p;
                    uint column = (uint)p.X, row = (uint)p.Y;
                    Raise(TileStart, new TileStartEventArgs(row, column));
                    Describe("Acquiring tile {0}");

                    // Grid offset in the image frame (rows go down, i.e. towards -Y), turned by the rotation.
                    double dx = p.X * stepX, dy = -p.Y * stepY;
                    double x = originX + dx * Math.Cos(rotation) - dy * Math.Sin(rotation);
                    double y = originY + dx * Math.Sin(rotation) + dy * Math.Cos(rotation);
                    microscope.Positioning.Move(
                        new SalPosition(new Q.Length(x), new Q.Length(y), origin.Z, origin.R, origin.AT, origin.BT),
                        PositioningMoveMode.Absolute, PositioningCoordinateSystem.Raw);
                    if (definition.StageSettleDelay > TimeSpan.Zero) Thread.Sleep(definition.StageSettleDelay);

                    bool first = order == 0;
                    if (definition.AutoFocus || (first && definition.InitialAutoFocus))
                        microscope.AutoFunctions.Autofocus.Start(beamType);
                    if (definition.AutoStigmation || (first && definition.InitialAutoStigmation))
                        microscope.AutoFunctions.AutoStigmator.Start(beamType);
                    if (definition.AutoContrastBrightness)
                        microscope.AutoFunctions.AutoContrastBrightness.Start(beamType);

                    for (int channel = 0; channel < channels.Count; channel++)
                    {
                        int quad = channels[channel].Item1;
                        if (channels[channel].Item2 != null)
                            microscope.Imaging.DetectorManager.SetDetector(beamType, channels[channel].Item2, quad);
                        var image = microscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad).GrabImage(grabSettings);
                        string file = Path.Combine(tempFolder, FileName(definition.ImageFilenameFormat, row, column, channel, quad, order));
                        AdornedImageIO.Save(file, image);
                        inTileAcquired = true;
                        Raise(TileAcquired, new TileAcquiredEventArgs(row, column, channel, file));
                        inTileAcquired = false;
                    }

                    Raise(TileFinish, new TileFinishEventArgs(row, column));
                    order++;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Tile acquisition failed.", "InternalError", LogOriginator, ex);
                SetState(TileAcquisitionState.Error);
                // A TileAcquired subscriber that throws has reported its failure itself: no second report.
                if (!inTileAcquired) RaiseSafely(TileError, new TileErrorEventArgs((uint)tile.Y, (uint)tile.X, ex));
                inTileAcquired = false;
                return;
            }

            SetState(end);
            RaiseSafely(end == TileAcquisitionState.Stopped ? Stopped : Completed, EventArgs.Empty);
        }

        /// <summary>Writes the definition's beam settings to the microscope; unset values stay as they are.</summary>
        private static void ApplyBeamSettings(Beam beam, TileSetDefinition d)
        {
            if (!beam.BeamIsOn.TargetValue) beam.BeamIsOn.TargetValue = true;
            if (d.BeamHighVoltage != null && beam.HighVoltage.IsAvailable) beam.HighVoltage.TargetValue = (Q.Voltage)d.BeamHighVoltage;
            if (d.BeamCurrent != null && beam.BeamCurrent.IsAvailable) beam.BeamCurrent.TargetValue = (Q.Current)d.BeamCurrent;
            if (d.BeamResolution.Width > 0) beam.Scanning.Resolution = d.BeamResolution;
            if (d.DwellTime != null && beam.Scanning.DwellTime.IsAvailable) beam.Scanning.DwellTime.ActualValue = (Q.Time)d.DwellTime;
            if (d.HorizontalFieldWidth != null) beam.HorizontalFieldWidth.TargetValue = (Q.Length)d.HorizontalFieldWidth;
            var strategy = beam.Scanning.BeamScanStrategy;
            if (strategy.LineIntegration.IsAvailable) strategy.LineIntegration.ActualValue = (int)Math.Max(1u, d.LineIntegration);
            if (strategy.ScanInterlacing.IsAvailable) strategy.ScanInterlacing.ActualValue = (int)Math.Max(1u, d.ScanInterlacing);

            if (d.WorkingDistance != null && beam.WorkingDistance.IsAvailable)
            {
                if (beam.BeamType == BeamType.Electron && !d.WorkingDistanceUseDegauss)
                    beam.WorkingDistance.TargetValueNoDegauss = (Q.Length)d.WorkingDistance;
                else
                    beam.WorkingDistance.TargetValue = (Q.Length)d.WorkingDistance;
            }

            if (d.UseExplicitStigmationValue && d.BeamStigmation != null && beam.Stigmator.IsAvailable)
                beam.Stigmator.TargetValue = new Q.Point<Q.Voltage>((Q.Voltage)d.BeamStigmation.X, (Q.Voltage)d.BeamStigmation.Y);

            if (beam.ScanRotation.IsAvailable && beam.ScanRotation.IsControllable && d.ScanRotation != null)
            {
                var rotation = d.ScanRotation + (d.ScanRotationOffsets ?? new Angle(0, AngleUnit.Radians));
                beam.ScanRotation.TargetValue = (Q.Angle)rotation;
            }

            if (beam.TiltCorrection.TiltCorrectionIsOn.IsAvailable && d.BeamTiltCorrectionAngle != null)
            {
                beam.TiltCorrection.TiltCorrectionAngle.TargetValue = (Q.Angle)d.BeamTiltCorrectionAngle;
                if (d.BeamPreTiltCorrectionAngle != null)
                    beam.TiltCorrection.TiltCorrectionPreTilt.TargetValue = (Q.Angle)d.BeamPreTiltCorrectionAngle;
                beam.TiltCorrection.TiltCorrectionIsOn.TargetValue = d.BeamTiltCorrectionOn;
            }

            ElectronBeamLensMode lensMode;
            if (!string.IsNullOrEmpty(d.LensMode) && beam.LensModeControl.IsAvailable && Enum.TryParse(d.LensMode, true, out lensMode))
                beam.LensModeControl.LensMode = lensMode;
        }

        /// <summary>The TileMap in its order, or every tile row by row when AcquireAllTiles is set.</summary>
        private static IEnumerable<Point> TilesInOrder(TileSetDefinition d)
        {
            if (!d.AcquireAllTiles) return d.TileMap ?? new List<Point>();
            var all = new List<Point>();
            for (int row = 0; row < d.Rows; row++)
                for (int column = 0; column < d.Columns; column++)
                    all.Add(new Point(column, row));
            return all;
        }

        /// <summary>The image name: the format filled with row, column, channel, quad and order, as a .tif file.</summary>
        private static string FileName(string format, uint row, uint column, int channel, int quad, int order)
        {
            if (string.IsNullOrEmpty(format)) format = "Tile_{0:D3}-{1:D3}-{2:D2}_{3:D1}-{4:D3}";
            string name = string.Format(CultureInfo.InvariantCulture, format, (int)row, (int)column, channel, quad, order);
            return name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase)
                ? name : name + ".tif";
        }

        private static double Fraction(Percentage overlap)
        {
            return overlap == null ? 0 : overlap.Fraction;
        }

        private void Describe(string text)
        {
            Raise(CurrentActivityDescriptionChanged, new ActivityDescriptionChangedEventArgs(text));
        }

        private void SetState(TileAcquisitionState newState)
        {
            TileAcquisitionState old;
            lock (sync)
            {
                old = state;
                state = newState;
            }

            if (old != newState) RaiseSafely(TileAcquisitionStateChanged, new StateChangedEventArgs(old, newState));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null) handler(this, args);
        }

        private void Raise(EventHandler handler, EventArgs args)
        {
            if (handler != null) handler(this, args);
        }

        /// <summary>For the end events: a failing listener is logged, not thrown on the worker thread.</summary>
        private void RaiseSafely<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            try { Raise(handler, args); }
            catch (Exception ex) { Log.WriteException("A tile acquisition listener failed.", "InternalError", LogOriginator, ex); }
        }

        private void RaiseSafely(EventHandler handler, EventArgs args)
        {
            try { Raise(handler, args); }
            catch (Exception ex) { Log.WriteException("A tile acquisition listener failed.", "InternalError", LogOriginator, ex); }
        }
    }
}
