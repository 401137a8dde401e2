/*
 * Tracks the acquisition limits a tile layer must respect and raises an event whenever a group of
 * limits is refreshed. Overlap, origin, rotation, tilt, Z and frame-count bounds are fixed
 * constants, while the column and row caps are computed from a configured tile budget and the
 * layer's current grid. The limits that depend on the beam (HFW, working distance, dwell time,
 * line integration and scan interlacing) come from the microscope manager for the current beam
 * type, or from built-in defaults when no usable microscope is present. The constructor loads
 * these limits once, then keeps them current through the microscope's per-beam limit events and
 * the acquisition parameters' BeamType changes. Dispose detaches all of these subscriptions.
 */
using System;
using System.ComponentModel;
using System.Configuration;

using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;

using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// This class represents the acquisition limitations ;
    /// It monitors all the microscope capabilities to manage the tile set limits
    /// </summary>
    public class XtTileLayerLimits : ITileLayerLimits, IDisposable
    {
        // parameters that manage the limits
        private readonly IXtMicroscopeManager microscopeManager;

        /// <summary>
        /// Read only by ColumnsMax and RowsMax, so those caps follow the layer's current Rows and
        /// Columns each time they are read.
        /// </summary>
        private readonly ITileLayer layer;
        /// <summary>
        /// Supplies the beam type that selects which limits apply, and is the source of the
        /// PropertyChanged subscription; the constructor dereferences it without a null check.
        /// </summary>
        private readonly XtAcquisitionParameters acquisitionParameters;

        /// <summary>
        /// Set by the first Dispose call so that later calls do not try to unsubscribe a second
        /// time.
        /// </summary>
        private bool disposed;

        #region Published Properties

        // ColumnMax and RowMax are calculated from
        // the max tileset setting and Number of tiles (Columns, Rows)
        public uint TilesMax { get; private set; }

        /// <summary>
        /// Integer division truncates, so with TilesMax 10000 and 3 rows the cap is 3333 columns
        /// (3333 × 3 = 9999 ≤ 10000); a layer with 0 rows makes this getter throw
        /// DivideByZeroException.
        /// </summary>
        public uint ColumnsMax
        {
            get { return TilesMax / layer.Rows; }
        }

        public uint ColumnsMin
        {
            get { return 1; }
        }

        /// <summary>
        /// Mirror of ColumnsMax using the column count: with 10000 tiles and 7 columns the cap is
        /// 1428 rows.
        /// </summary>
        public uint RowsMax
        {
            get { return TilesMax / layer.Columns; }
        }

        public uint RowsMin
        {
            get { return 1; }
        }

        /// <summary>
        /// Fixed bounds of 0 to 0.8 that do not depend on the microscope or the beam.
        /// </summary>
        public double OverlapMax
        {
            get { return 0.8d; }
        }

        public double OverlapMin
        {
            get{ return 0; }
        }

        // updated from limits returned by the microscope
        public Length TileHfwMin { get; private set; } 

        public Length TileHfwMax { get; private set; }

        public double DwellTimeMaxSeconds { get; private set; }

        public double DwellTimeMinSeconds { get; private set; }

        public Length WorkingDistanceMax { get; private set; }

        public Length WorkingDistanceMin { get; private set; }

        public bool LineIntegrationSupported { get; private set; }

        public int LineIntegrationMax { get; private set; }

        public int LineIntegrationMin { get; private set; }

        public bool ScanInterlacingSupported { get; private set; }

        public int ScanInterlacingMax { get; private set; }

        public int ScanInterlacingMin { get; private set; }

        /// <summary>
        /// Symmetric positional bound of ±0.09 m, fixed and independent of the beam.
        /// </summary>
        public Length OriginMax
        {
            get { return Length.FromMeters(0.09); }
        }

        public Length OriginMin
        {
            get { return Length.FromMeters(-0.09); }
        }

        /// <summary>
        /// The rotation bound is ±600 degrees, so it allows more than one full turn in either
        /// direction.
        /// </summary>
        public Angle OriginRMax
        {
            get { return Angle.FromDegrees(600); }
        }

        public Angle OriginRMin
        {
            get { return Angle.FromDegrees(-600); }
        }

        /// <summary>
        /// Unlike the other origin bounds, the tilt range is asymmetric, running from -10 to 60
        /// degrees.
        /// </summary>
        public Angle OriginTiltMax
        {
            get { return Angle.FromDegrees(60); }
        }

        public Angle OriginTiltMin
        {
            get { return Angle.FromDegrees(-10); }
        }

        /// <summary>
        /// Z is bounded from 0 to 0.02 m, so negative Z values fall outside the range.
        /// </summary>
        public Length OriginZMax
        {
            get { return Length.FromMeters(0.02); }
        }

        public Length OriginZMin
        {
            get { return Length.FromMeters(0); }
        }

        public uint NumberOfFramesMin
        {
            get { return 1; }
        }

        /// <summary>
        /// Frame count is bounded from 1 to 256.
        /// </summary>
        public uint NumberOfFramesMax
        {
            get { return 256; }
        }
        #endregion

        #region Ctor, Dtor
        /// <summary>
        /// Constructor
        /// </summary>
        public XtTileLayerLimits(ITileLayer layer, IXtMicroscopeManager microscopeManager, XtAcquisitionParameters acquisitionParameters)
        {
           this.layer = layer;
           this.acquisitionParameters = acquisitionParameters;
           this.microscopeManager = microscopeManager;

            // get the maximum number of tile per set
            // used in the computation of nx, ny
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxTilesInTileSet"]))
            {
                // uint.Parse throws for text that is not a number, is negative or exceeds
                // uint.MaxValue, which makes the constructor fail; a configured 0 makes both
                // ColumnsMax and RowsMax 0.
                TilesMax = uint.Parse(ConfigurationManager.AppSettings["MaxTilesInTileSet"]);
            }
            else
            {
                // Used when the MaxTilesInTileSet key is missing or empty.
                TilesMax = 10000;
            }

            // subscribe to events
            if (microscopeManager != null)
            {
                // With a null manager nothing is subscribed, and UpdateBeamSpecificProperties
                // always takes its default branch, so the defaults stay in place for the life of
                // the object.
                microscopeManager.WorkingDistanceLimitsChanged += Microscope_WorkingDistanceLimitsChanged;
                microscopeManager.HfwLimitsChanged += Microscope_HfwLimitsChanged;
                microscopeManager.DwellTimeLimitsChanged += Microscope_DwellTimeLimitsChanged;
                microscopeManager.LineIntegrationLimitsChanged += Microscope_LineIntegrationLimitsChanged;
                microscopeManager.ScanInterlacingLimitsChanged += Microscope_ScanInterlacingLimitsChanged;
            }

            // Loads the beam-dependent limits before any caller can read them; the change events
            // it raises have no subscribers yet, because the object is still under construction.
            UpdateBeamSpecificProperties();

            // Subscribed after the initial load, so only later BeamType changes trigger a reload.
            acquisitionParameters.PropertyChanged += AcquisitionParameters_PropertyChanged;
        }
        #endregion

        #region Overrides of IDisposable

        public void Dispose()
        {
            Dispose(true);
            // Follows the standard dispose pattern; no finalizer is declared in this class.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Set before the handlers are detached, so a repeated or reentrant Dispose returns at
            // the check above.
            disposed = true;

            // unsubscribe from events 
            if (microscopeManager != null)
            {
                microscopeManager.WorkingDistanceLimitsChanged -= Microscope_WorkingDistanceLimitsChanged;
                microscopeManager.HfwLimitsChanged -= Microscope_HfwLimitsChanged;
                microscopeManager.DwellTimeLimitsChanged -= Microscope_DwellTimeLimitsChanged;
                microscopeManager.LineIntegrationLimitsChanged -= Microscope_LineIntegrationLimitsChanged;
                microscopeManager.ScanInterlacingLimitsChanged -= Microscope_ScanInterlacingLimitsChanged;
            }

            // Unlike the constructor, this path tolerates a null acquisitionParameters.
            if (acquisitionParameters != null)
            {
                acquisitionParameters.PropertyChanged -= AcquisitionParameters_PropertyChanged;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Compares names with case-sensitive ordinal matching; changes to properties other than
        /// BeamType leave the limits untouched.
        /// </summary>
        private void AcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // get the limits of the new beam type
            if (e.PropertyName.Equals("BeamType"))
            {
                UpdateBeamSpecificProperties();
            }
        }

        private void UpdateBeamSpecificProperties()
        {
            // A null BeamType becomes the enum's default value, which then has to appear in
            // AvailableBeams to be queried.
            var beamType = acquisitionParameters.BeamType.GetValueOrDefault();
            // Short-circuit order matters: IsConnected and AvailableBeams are only read on a
            // non-null manager, and limits are only requested for a beam the manager reports as
            // available.
            if (microscopeManager != null 
                && microscopeManager.IsConnected
                && microscopeManager.AvailableBeams.Contains(beamType))
            {
                // ToBase converts the library Length type to the Perseus base Length that the
                // published properties use.
                Limits<Rendario.Types.Length> hfwLimits = microscopeManager.GetHfwLimits(beamType);
                TileHfwMin = hfwLimits.Min.ToBase();
                TileHfwMax = hfwLimits.Max.ToBase();

                Limits<Rendario.Types.Length> wdLimits = microscopeManager.GetWorkingDistanceLimits(beamType);
                WorkingDistanceMin = wdLimits.Min.ToBase();
                WorkingDistanceMax = wdLimits.Max.ToBase();

                Limits<Dwell> dwellLimits = microscopeManager.GetDwellTimeLimits(beamType);
                // Dwell values are stored as plain seconds, so a 100 ns limit is kept as 1e-7.
                DwellTimeMinSeconds = dwellLimits.Min.GetValue(TimeUnit.Seconds);
                DwellTimeMaxSeconds = dwellLimits.Max.GetValue(TimeUnit.Seconds);

                if (microscopeManager.GetLineIntegrationSupported(beamType))
                {
                    LineIntegrationSupported = true;
                    Limits<int> lineIntegrationLimits = microscopeManager.GetLineIntegrationLimits(beamType);
                    LineIntegrationMin = lineIntegrationLimits.Min;
                    LineIntegrationMax = lineIntegrationLimits.Max;
                }
                else
                {
                    // When the beam does not support line integration, LineIntegrationMin and
                    // LineIntegrationMax keep whatever values they held before.
                    LineIntegrationSupported = false;
                }

                if (microscopeManager.GetScanInterlacingSupported(beamType))
                {
                    ScanInterlacingSupported = true;
                    Limits<int> scanInterlacingLimits = microscopeManager.GetScanInterlacingLimits(beamType);
                    ScanInterlacingMin = scanInterlacingLimits.Min;
                    ScanInterlacingMax = scanInterlacingLimits.Max;
                }
                else
                {
                    ScanInterlacingSupported = false;
                }
            }
            else
            {
                // Use some default values
                TileHfwMin = Length.FromMicrometers(0.1);
                // Defaults for a missing, disconnected or beam-less microscope: HFW from 0.1 µm to
                // 1 cm and working distance from 0.5 mm to 10 cm.
                TileHfwMax = Length.FromMeters(0.01);
                WorkingDistanceMin = Length.FromMeters(0.0005);
                WorkingDistanceMax = Length.FromMeters(0.1);
                // 50 / 1e9 gives 5e-8 s (50 ns) and 1000 / 1e6 gives 1e-3 s (1 ms).
                DwellTimeMinSeconds = 50.0 / 1e9;
                DwellTimeMaxSeconds = 1000.0 / 1e6;
                // In the default branch both features are reported as supported, with ranges of
                // 1–255 and 1–8.
                LineIntegrationSupported = true;
                LineIntegrationMin = 1;
                LineIntegrationMax = 255;
                ScanInterlacingSupported = true;
                ScanInterlacingMin = 1;
                ScanInterlacingMax = 8;
            }
            // All five events are raised on every reload, whether or not any value actually
            // changed, and in both the microscope and the default branch.
            OnTileHfwLimitsChanged();
            OnDwellTimeLimitsChanged();
            OnWorkingDistanceLimitsChanged();
            OnLineIntegrationLimitsChanged();
            OnScanInterlacingLimitsChanged();
        }

        private void Microscope_HfwLimitsChanged(object sender, LimitsChangeEventArgs<Rendario.Types.Length> e)
        {
            // A microscope event for any beam other than the current one, with null treated as the
            // default beam, is ignored, so limits never mix across beams.
            if (e.BeamType != acquisitionParameters.BeamType.GetValueOrDefault())
            {
                return;
            }

            // Reads the limits again from the manager instead of taking them from the event
            // arguments; this assumes the manager is connected and has limits for this beam.
            Limits<Rendario.Types.Length> hfwLimits = microscopeManager.GetHfwLimits(e.BeamType);
            TileHfwMin = hfwLimits.Min.ToBase();
            TileHfwMax = hfwLimits.Max.ToBase();
            OnTileHfwLimitsChanged();
        }

        private void Microscope_DwellTimeLimitsChanged(object sender, LimitsChangeEventArgs<Dwell> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType.GetValueOrDefault())
            {
                return;
            }

            // Same conversion to seconds as in UpdateBeamSpecificProperties, which keeps both
            // update paths consistent.
            Limits<Dwell> dwellLimits = microscopeManager.GetDwellTimeLimits(e.BeamType);
            DwellTimeMinSeconds = dwellLimits.Min.GetValue(TimeUnit.Seconds);
            DwellTimeMaxSeconds = dwellLimits.Max.GetValue(TimeUnit.Seconds);
            OnDwellTimeLimitsChanged();
        }

        private void Microscope_WorkingDistanceLimitsChanged(object sender, LimitsChangeEventArgs<Rendario.Types.Length> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType.GetValueOrDefault())
            {
                return;
            }

            // Updates only the working-distance pair, leaving the other beam limits as they are.
            Limits<Rendario.Types.Length> wdLimits = microscopeManager.GetWorkingDistanceLimits(e.BeamType);
            WorkingDistanceMin = wdLimits.Min.ToBase();
            WorkingDistanceMax = wdLimits.Max.ToBase();
            OnWorkingDistanceLimitsChanged();
        }

        private void Microscope_LineIntegrationLimitsChanged(object sender, LimitsChangeEventArgs<int> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType.GetValueOrDefault())
            {
                return;
            }

            // If support has been withdrawn, only the flag is cleared and the previous range is
            // kept.
            if (microscopeManager.GetLineIntegrationSupported(e.BeamType))
            {
                LineIntegrationSupported = true;
                Limits<int> lineIntegrationLimits = microscopeManager.GetLineIntegrationLimits(e.BeamType);
                LineIntegrationMin = lineIntegrationLimits.Min;
                LineIntegrationMax = lineIntegrationLimits.Max;
            }
            else
            {
                LineIntegrationSupported = false;
            }
            // Raised in both branches, so listeners are told when support is toggled as well as
            // when the range changes.
            OnLineIntegrationLimitsChanged();
        }

        private void Microscope_ScanInterlacingLimitsChanged(object sender, LimitsChangeEventArgs<int> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType.GetValueOrDefault())
            {
                return;
            }

            // Same pattern as line integration: the support flag is updated first, and the range
            // is read only while the feature is supported.
            if (microscopeManager.GetScanInterlacingSupported(e.BeamType))
            {
                // update scan interlacing limits
                ScanInterlacingSupported = true;
                Limits<int> scanInterlacingLimits = microscopeManager.GetScanInterlacingLimits(e.BeamType);
                ScanInterlacingMin = scanInterlacingLimits.Min;
                ScanInterlacingMax = scanInterlacingLimits.Max;
            }
            else
            {
                ScanInterlacingSupported = false;
            }
            OnScanInterlacingLimitsChanged();
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Each event is raised with this instance as sender and EventArgs.Empty; listeners must
        /// read the matching properties to get the new values.
        /// </summary>
        public event EventHandler TileHfwLimitsChanged;

        public event EventHandler ColumnsLimitsChanged;

        public event EventHandler RowsLimitsChanged;

        public event EventHandler OriginLimitsChanged;

        public event EventHandler OriginZLimitsChanged;

        public event EventHandler OriginRLimitsChanged;

        public event EventHandler OriginTiltLimitsChanged;

        public event EventHandler DwellTimeLimitsChanged;

        public event EventHandler WorkingDistanceLimitsChanged;

        public event EventHandler LineIntegrationLimitsChanged;

        public event EventHandler ScanInterlacingLimitsChanged;

        private void OnTileHfwLimitsChanged()
        {
            // Copying the delegate to a local first avoids a null invocation if the last handler
            // unsubscribes between the check and the call.
            var handler = TileHfwLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnColumnsLimitsChanged()
        {
            var handler = ColumnsLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnRowsLimitsChanged()
        {
            var handler = RowsLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnOriginLimitsChanged()
        {
            var handler = OriginLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnOriginZLimitsChanged()
        {
            var handler = OriginZLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnOriginRLimitsChanged()
        {
            var handler = OriginRLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        private void OnOriginTiltLimitsChanged()
        {
            var handler = OriginTiltLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnDwellTimeLimitsChanged()
        {
            var handler = DwellTimeLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnWorkingDistanceLimitsChanged()
        {
            var handler = WorkingDistanceLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnLineIntegrationLimitsChanged()
        {
            var handler = LineIntegrationLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnScanInterlacingLimitsChanged()
        {
            var handler = ScanInterlacingLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion
    }
}
