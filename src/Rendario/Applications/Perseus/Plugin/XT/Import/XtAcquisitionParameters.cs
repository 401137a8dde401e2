using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using System.Windows;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.XT.Import
{
   /// <summary>
   /// This class is used to serialize and deserialize XT acquisition parameters in the .tap import\export process. This is set as a member of class SXtAcquisitionParameters for serialization
    /// It must match the XT Clu version of the class else deserialization will fail.
   /// </summary>
   [DataContract(IsReference = true, Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager")]
   public class XtAcquisitionParameters
   {
        /// <summary>
        /// The data contract namespace and member names form the wire format; renaming a field or
        /// changing the namespace breaks reading of previously exported files.
        /// </summary>
        [DataMember]
       private Dwell dwellTime;

        /// <summary>
        /// Nullable members let an export leave a setting unset; a null here means the value was
        /// not captured, not zero.
        /// </summary>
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

        /// <summary>
        /// Only meaningful together with workingDistanceOption; the field is serialized whatever
        /// the option says.
        /// </summary>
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

        /// <summary>
        /// IsReference on the contract preserves shared object identity, so references inside these
        /// complex members survive a round trip.
        /// </summary>
        [DataMember]
       private WdInterpolationData wdInterpolationData;

        /// <summary>
        /// Adding a new member is tolerated by the data contract serializer when reading older
        /// files, which simply leave it at its default.
        /// </summary>
        [DataMember]
       private Length hfw;

		/// <summary>
       /// Gets or sets the dwellTime
		/// </summary>
       public Dwell DwellTime 
	   {
		   get { return this.dwellTime; }
           set { this.dwellTime = value; }
	   }

		/// <summary>
       /// Gets or sets the scanResolution
		/// </summary>
       public ScanResolution? ScanResolution
	   {
		   get { return this.scanResolution; }
           set { this.scanResolution = value; }
	   }

		/// <summary>
       /// Gets or sets the numberOfFrames
		/// </summary>
       public int? NumberOfFrames 
	   {
		   get { return this.numberOfFrames; }
           set { this.numberOfFrames = value; }
	   }

		/// <summary>
       /// Gets or sets the beamType
		/// </summary>
       public BeamType? BeamType
	   {
		   get { return this.beamType; }
           set { this.beamType = value; }
	   }

		/// <summary>
       /// Gets or sets the autoContrastBrightnessEnabled
		/// </summary>
       public bool? AutoContrastBrightnessEnabled
	   {
		   get { return this.autoContrastBrightnessEnabled; }
           set { this.autoContrastBrightnessEnabled = value; }
	   }

		/// <summary>
       /// Gets or sets the workingDistanceOption
		/// </summary>
       public WorkingDistanceOption? WorkingDistanceOption
	   {
		   get { return this.workingDistanceOption; }
           set { this.workingDistanceOption = value; }
	   }

		/// <summary>
       /// Gets or sets the fixedWorkingDistance
		/// </summary>
       public Length FixedWorkingDistance 
	   {
		   get { return this.fixedWorkingDistance; }
           set { this.fixedWorkingDistance = value; }
	   }

		/// <summary>
       /// Gets or sets the lineIntegration
		/// </summary>
       public uint? LineIntegration
	   {
		   get { return this.lineIntegration; }
           set { this.lineIntegration = value; }
	   }
	   
		/// <summary>
       /// Gets or sets the scanInterlacing
		/// </summary>
       public uint? ScanInterlacing 
	   {
		   get { return this.scanInterlacing; }
           set { this.scanInterlacing = value; }
	   }
	   
		/// <summary>
       /// Gets or sets the detectorSettings
		/// </summary>
       public Detector DetectorSettings 
	   {
		   get { return this.detectorSettings; }
           set { this.detectorSettings = value; }
	   }

		/// <summary>
       /// Gets or sets the beamCurrent
		/// </summary>
       public Ampere BeamCurrent 
	   {
		   get { return this.beamCurrent; }
           set { this.beamCurrent = value; }
	   }

		/// <summary>
       /// Gets or sets the beamHighVoltage
		/// </summary>
       public Volt BeamHighVoltage 
	   {
		   get { return this.beamHighVoltage; }
           set { this.beamHighVoltage = value; }
	   }

		/// <summary>
       /// Gets or sets the beamStigmation
		/// </summary>
       public Point? BeamStigmation
	   {
		   get { return this.beamStigmation; }
           set { this.beamStigmation = value; }
	   }

		/// <summary>
       /// Gets or sets the beamTiltCorrection
		/// </summary>
       public TiltCorrectionData BeamTiltCorrection
	   {
		   get { return this.beamTiltCorrection; }
           set { this.beamTiltCorrection = value; }
	   }

		/// <summary>
       /// Gets or sets the lensMode
		/// </summary>
       public ElectronBeamLensMode? LensMode
	   {
		   get { return this.lensMode; }
           set { this.lensMode = value; }
	   }

		/// <summary>
       /// Gets or sets the wdInterpolationData
		/// </summary>
       public WdInterpolationData WdInterpolationData
	   {
		   get { return this.wdInterpolationData; }
           set { this.wdInterpolationData = value; }
	   }

       /// <summary>
       /// Gets or sets the HFW
       /// </summary>
       public Length Hfw
       {
           get { return this.hfw; }
           set { this.hfw = value; }
       }
    }
}
