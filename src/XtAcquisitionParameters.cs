/*
 * Holds one set of microscope acquisition settings, with every property setter routed through Set
 * so that only a real change is stored and announced through PropertyChanged. Only the DataMember
 * fields are persisted. The quad list is rebuilt by the constructor, and rebuilt after
 * deserialization when it comes back null. CopyFrom lays a source's set values over this object,
 * and Clear empties it. Running Clear and then CopyFrom therefore leaves exactly the source's
 * values, with the interpolation data and quads as copies and GdiParameters as the same instance.
 * QuadDefinition, StigOptions and GdiParameters are the nested settings the class carries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// The acquisition parameters of a tile layer, template, preview entry or fiducial. A null
    /// value means "not set": the microscope's current value is used for it.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    [KnownType(typeof(QuadDefinition))]
    [KnownType(typeof(GdiParameters))]
    public class XtAcquisitionParameters : IAcquisitionParameters, IXtAcqusitionParameters, INotifyPropertyChanged
    {
        /// <summary>
        /// Serialization reads and writes these fields directly and bypasses the property setters,
        /// so loading parameters raises no PropertyChanged.
        /// </summary>
        [DataMember]
        private Dwell dwellTime;

        [DataMember]
        private ScanResolution? scanResolution;

        [DataMember]
        private int? numberOfFrames;

        [DataMember]
        private BeamType? beamType;

        [DataMember]
        private bool? autoContrastBrightnessEnabled;

        [DataMember]
        private WorkingDistanceOption? workingDistanceOption;

        [DataMember]
        private Length fixedWorkingDistance;

        [DataMember]
        private uint? lineIntegration;

        [DataMember]
        private uint? scanInterlacing;

        [DataMember]
        private Detector detectorSettings;

        [DataMember]
        private Ampere beamCurrent;

        [DataMember]
        private Volt beamHighVoltage;

        [DataMember]
        private Point? beamStigmation;

        [DataMember]
        private TiltCorrectionData beamTiltCorrection;

        [DataMember]
        private ElectronBeamLensMode? lensMode;

        [DataMember]
        private WdInterpolationData wdInterpolationData;

        [DataMember]
        private Length hfw;

        /// <summary>
        /// It starts as StigOptions.Default, the enum's first member, which CopyFrom treats as not
        /// set.
        /// </summary>
        [DataMember]
        private StigOptions stigOption;

        [DataMember]
        private AcquisitionType acquisitionType;

        [DataMember]
        private AcquisitionOrder acquisitionOrder;

        [DataMember]
        private GdiParameters gdiParameters;

        /// <summary>
        /// This field is never null after construction or deserialization, but it is empty after
        /// Clear.
        /// </summary>
        [DataMember]
        private List<QuadDefinition> quads;

        /// <summary>
        /// The event's backing field is left out of [Serializable] serialization, so subscribers
        /// are not written with the parameters. Because it has no DataMember, the contract
        /// serializer skips it as well.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public XtAcquisitionParameters()
        {
            // A new object starts with quads 1 to 4, all disabled because Enabled defaults to
            // false.
            quads = CreateDefaultQuads();
        }

        /// <summary>
        /// Settings written without quads get the four disabled quads.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // DataContractSerializer does not run the constructor. Data written without a quads
            // member therefore leaves this field null until it is filled here.
            if (quads == null)
            {
                quads = CreateDefaultQuads();
            }
        }

        private static List<QuadDefinition> CreateDefaultQuads()
        {
            var defaultQuads = new List<QuadDefinition>();
            for (int quadIndex = 1; quadIndex <= 4; quadIndex++)
            {
                defaultQuads.Add(new QuadDefinition { QuadIndex = quadIndex });
            }

            return defaultQuads;
        }

        public Dwell DwellTime
        {
            get { return dwellTime; }
            // The setter goes through Set, so assigning the current value again raises nothing. A
            // change is announced under the XtParameterKeys key given here.
            set { Set(ref dwellTime, value, XtParameterKeys.DwellTime); }
        }

        public ScanResolution? ScanResolution
        {
            get { return scanResolution; }
            set { Set(ref scanResolution, value, XtParameterKeys.ScanResolution); }
        }

        public int? NumberOfFrames
        {
            get { return numberOfFrames; }
            set { Set(ref numberOfFrames, value, XtParameterKeys.NumberOfFrames); }
        }

        public BeamType? BeamType
        {
            get { return beamType; }
            set { Set(ref beamType, value, XtParameterKeys.BeamType); }
        }

        public bool? AutoContrastBrightnessEnabled
        {
            get { return autoContrastBrightnessEnabled; }
            set { Set(ref autoContrastBrightnessEnabled, value, XtParameterKeys.AutoContrastBrightnessEnabled); }
        }

        public WorkingDistanceOption? WorkingDistanceOption
        {
            get { return workingDistanceOption; }
            set { Set(ref workingDistanceOption, value, XtParameterKeys.WorkingDistanceOption); }
        }

        public Length FixedWorkingDistance
        {
            get { return fixedWorkingDistance; }
            set { Set(ref fixedWorkingDistance, value, XtParameterKeys.FixedWorkingDistance); }
        }

        public uint? LineIntegration
        {
            get { return lineIntegration; }
            set { Set(ref lineIntegration, value, XtParameterKeys.LineIntegration); }
        }

        public uint? ScanInterlacing
        {
            get { return scanInterlacing; }
            set { Set(ref scanInterlacing, value, XtParameterKeys.ScanInterlacing); }
        }

        public Detector DetectorSettings
        {
            get { return detectorSettings; }
            set { Set(ref detectorSettings, value, XtParameterKeys.DetectorSettings); }
        }

        public Ampere BeamCurrent
        {
            get { return beamCurrent; }
            set { Set(ref beamCurrent, value, XtParameterKeys.BeamCurrent); }
        }

        public Volt BeamHighVoltage
        {
            get { return beamHighVoltage; }
            set { Set(ref beamHighVoltage, value, XtParameterKeys.BeamHighVoltage); }
        }

        public Point? BeamStigmation
        {
            get { return beamStigmation; }
            set { Set(ref beamStigmation, value, XtParameterKeys.BeamStigmation); }
        }

        public TiltCorrectionData BeamTiltCorrection
        {
            get { return beamTiltCorrection; }
            set { Set(ref beamTiltCorrection, value, XtParameterKeys.BeamTiltCorrection); }
        }

        public ElectronBeamLensMode? LensMode
        {
            get { return lensMode; }
            set { Set(ref lensMode, value, XtParameterKeys.LensMode); }
        }

        public WdInterpolationData WdInterpolationData
        {
            get { return wdInterpolationData; }
            set { Set(ref wdInterpolationData, value, XtParameterKeys.WdInterpolationData); }
        }

        public Length Hfw
        {
            get { return hfw; }
            set { Set(ref hfw, value, XtParameterKeys.Hfw); }
        }

        public StigOptions StigOption
        {
            get { return stigOption; }
            // This property and the three after it are announced under literal strings equal to
            // their property names.
            set { Set(ref stigOption, value, "StigOption"); }
        }

        public AcquisitionType AcquisitionType
        {
            get { return acquisitionType; }
            set { Set(ref acquisitionType, value, "AcquisitionType"); }
        }

        public AcquisitionOrder AcquisitionOrder
        {
            get { return acquisitionOrder; }
            set { Set(ref acquisitionOrder, value, "AcquisitionOrder"); }
        }

        public GdiParameters GdiParameters
        {
            get { return gdiParameters; }
            set { Set(ref gdiParameters, value, "GdiParameters"); }
        }

        /// <summary>
        /// The four detector quads; a tile set grabs one channel per enabled quad.
        /// </summary>
        public List<QuadDefinition> Quads
        {
            // Only the list is exposed, and editing a QuadDefinition inside it raises no
            // PropertyChanged. Only CopyFrom and Clear announce Quads.
            get { return quads; }
        }

        /// <summary>
        /// Copies every value the other parameters carry; values it leaves unset keep their
        /// current value here. Quads and interpolation data are copied, not shared.
        /// </summary>
        public void CopyFrom(XtAcquisitionParameters other)
        {
            // A null source changes nothing and raises no event.
            if (other == null)
            {
                return;
            }

            // Each ?? keeps the current value when the source's value is null. For example, if the
            // source's DwellTime is null, the setter receives the current value, Set sees no
            // change and no event fires.
            DwellTime = other.DwellTime ?? DwellTime;
            ScanResolution = other.ScanResolution ?? ScanResolution;
            NumberOfFrames = other.NumberOfFrames ?? NumberOfFrames;
            BeamType = other.BeamType ?? BeamType;
            AutoContrastBrightnessEnabled = other.AutoContrastBrightnessEnabled ?? AutoContrastBrightnessEnabled;
            WorkingDistanceOption = other.WorkingDistanceOption ?? WorkingDistanceOption;
            FixedWorkingDistance = other.FixedWorkingDistance ?? FixedWorkingDistance;
            LineIntegration = other.LineIntegration ?? LineIntegration;
            ScanInterlacing = other.ScanInterlacing ?? ScanInterlacing;
            DetectorSettings = other.DetectorSettings ?? DetectorSettings;
            BeamCurrent = other.BeamCurrent ?? BeamCurrent;
            BeamHighVoltage = other.BeamHighVoltage ?? BeamHighVoltage;
            BeamStigmation = other.BeamStigmation ?? BeamStigmation;
            BeamTiltCorrection = other.BeamTiltCorrection ?? BeamTiltCorrection;
            LensMode = other.LensMode ?? LensMode;
            // A set source value is cloned, so later edits to the source's interpolation data do
            // not reach these parameters. A null source value keeps the current one.
            if (other.WdInterpolationData != null)
            {
                WdInterpolationData = (WdInterpolationData)other.WdInterpolationData.Clone();
            }
            Hfw = other.Hfw ?? Hfw;
            // The default stigmation option means "leave stigmation alone", so it counts as unset.
            if (other.StigOption != StigOptions.Default)
            {
                StigOption = other.StigOption;
            }
            // These two are not nullable, so they are always copied. A source that went through
            // Clear overwrites them here with Beam and Raster.
            AcquisitionType = other.AcquisitionType;
            AcquisitionOrder = other.AcquisitionOrder;
            // Unlike the interpolation data, a set GdiParameters is taken as the same instance, so
            // edits to its properties show in both parameter sets.
            GdiParameters = other.GdiParameters ?? GdiParameters;
            // An empty source list, as after Clear, keeps the current quads. Otherwise every quad
            // is rebuilt as a new QuadDefinition, so enabling one here leaves the source
            // untouched.
            if (other.Quads.Count > 0)
            {
                quads = other.Quads.ConvertAll(q => new QuadDefinition { QuadIndex = q.QuadIndex, Enabled = q.Enabled, Detector = q.Detector });
                // The field is assigned directly and not through Set, so the change is announced
                // here, even when the new quads match the old ones.
                OnPropertyChanged("Quads");
            }
        }

        /// <summary>
        /// Unsets every value, so a copy into these parameters carries exactly the source's values.
        /// </summary>
        public void Clear()
        {
            // Each assignment raises PropertyChanged only for a value that was set before.
            DwellTime = null;
            ScanResolution = null;
            NumberOfFrames = null;
            BeamType = null;
            AutoContrastBrightnessEnabled = null;
            WorkingDistanceOption = null;
            FixedWorkingDistance = null;
            LineIntegration = null;
            ScanInterlacing = null;
            DetectorSettings = null;
            BeamCurrent = null;
            BeamHighVoltage = null;
            BeamStigmation = null;
            BeamTiltCorrection = null;
            LensMode = null;
            WdInterpolationData = null;
            Hfw = null;
            // These three return to values that CopyFrom overwrites or ignores: Default counts as
            // unset, and type and order are always copied.
            StigOption = StigOptions.Default;
            AcquisitionType = AcquisitionType.Beam;
            AcquisitionOrder = AcquisitionOrder.Raster;
            GdiParameters = null;
            // Unlike the constructor, this leaves no quads at all, so a cleared object grabs no
            // channel until a CopyFrom brings quads. Quads is announced even when the list was
            // already empty.
            quads.Clear();
            OnPropertyChanged("Quads");
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // EqualityComparer<T>.Default handles nullable values, so null replaced by null counts
            // as no change. For reference types it uses the type's Equals, which is reference
            // equality unless the type overrides it.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local means a subscriber removed on another thread between
            // the check and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One detector quad of the microscope's imaging: whether it is grabbed, and with which
    /// detector (null: the detector the microscope has on that quad).
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class QuadDefinition
    {
        /// <summary>
        /// The index runs from 1 to 4 in the quads the constructor makes, and CopyFrom carries it
        /// over unchanged.
        /// </summary>
        [DataMember]
        public int QuadIndex { get; set; }

        /// <summary>
        /// Enabled is false by default, so a new quad is not grabbed until it is enabled.
        /// </summary>
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public Detector Detector { get; set; }
    }

    /// <summary>
    /// How stigmation is handled while acquiring a tile set.
    /// </summary>
    public enum StigOptions
    {
        /// <summary>
        /// Leave the stigmation as it is.
        /// </summary>
        Default,
        /// <summary>
        /// Auto stigmation at every tile.
        /// </summary>
        Auto,
        /// <summary>
        /// Auto stigmation once, before the first tile.
        /// </summary>
        InitialAuto,
        /// <summary>
        /// The BeamStigmation value of the parameters.
        /// </summary>
        Explicit
    }

    /// <summary>
    /// The GDI acquisition of a tile set: the GDI entry's name and assembly and the project run
    /// in it.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class GdiParameters
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string AssemblyPath { get; set; }

        [DataMember]
        public Guid ProjectGuid { get; set; }

        [DataMember]
        public string ProjectName { get; set; }

        [DataMember]
        public string CustomParameters { get; set; }
    }
}
