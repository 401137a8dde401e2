// Stand-in for the host's device layer (SAL): the imaging detectors of the simulated microscope
// (the classes XtMicroscopeManager.KnownDetectorTypes lists), kept per beam and quad.
using System;
using System.Runtime.Serialization;
using Rendario.Applications.SAL.Imaging;

namespace Rendario.Applications.SAL
{
    /// <summary>A detector and its settings. Gain and brightness (0..1) set the image contrast and level.</summary>
    [DataContract]
    [KnownType(typeof(DetectorCBS)), KnownType(typeof(DetectorCDEM)), KnownType(typeof(DetectorDualBSD)), KnownType(typeof(DetectorETD))]
    [KnownType(typeof(DetectorHiResOptical)), KnownType(typeof(DetectorHiResOpticalLowMag)), KnownType(typeof(DetectorICE)), KnownType(typeof(DetectorQuadBSD))]
    [KnownType(typeof(DetectorSTEM)), KnownType(typeof(DetectorSTEM3)), KnownType(typeof(DetectorTLD)), KnownType(typeof(DetectorVCD))]
    public partial class Detector
    {
        public Detector() : this(DetectorType.Quadrant, "SE") { }

        protected Detector(DetectorType type, string mode)
        {
            DetectorType = type;
            Name = type.ToString();
            Detectormode = mode;
            Gain = 0.5;
            Brightness = 0.5;
        }

        [DataMember] public DetectorType DetectorType { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Detectormode { get; set; }
        [DataMember] public double Gain { get; set; }
        [DataMember] public double Brightness { get; set; }

        public Detector Clone() { return (Detector)MemberwiseClone(); }

        public override string ToString() { return Name + " (" + Detectormode + ")"; }

        internal static Detector Create(DetectorType type)
        {
            switch (type)
            {
                case DetectorType.CBS: return new DetectorCBS();
                case DetectorType.CDEM: return new DetectorCDEM();
                case DetectorType.DualBSD: return new DetectorDualBSD();
                case DetectorType.ETD: return new DetectorETD();
                case DetectorType.HiResOptical: return new DetectorHiResOptical();
                case DetectorType.HiResOpticalLowMag: return new DetectorHiResOpticalLowMag();
                case DetectorType.ICE: return new DetectorICE();
                case DetectorType.QuadBSD: return new DetectorQuadBSD();
                case DetectorType.STEM: return new DetectorSTEM();
                case DetectorType.STEM3: return new DetectorSTEM3();
                case DetectorType.TLD: return new DetectorTLD();
                case DetectorType.VCD: return new DetectorVCD();
                default: return new Detector(type, type == DetectorType.NavCam ? "Optical" : "SE");
            }
        }
    }

    [DataContract] public partial class DetectorCBS : Detector { public DetectorCBS() : base(DetectorType.CBS, "BSE") { } }
    [DataContract] public partial class DetectorCDEM : Detector { public DetectorCDEM() : base(DetectorType.CDEM, "SE") { } }
    [DataContract] public partial class DetectorDualBSD : Detector { public DetectorDualBSD() : base(DetectorType.DualBSD, "BSE") { } }
    [DataContract] public partial class DetectorETD : Detector { public DetectorETD() : base(DetectorType.ETD, "SE") { } }
    [DataContract] public partial class DetectorHiResOptical : Detector { public DetectorHiResOptical() : base(DetectorType.HiResOptical, "Optical") { } }
    [DataContract] public partial class DetectorHiResOpticalLowMag : Detector { public DetectorHiResOpticalLowMag() : base(DetectorType.HiResOpticalLowMag, "Optical") { } }
    [DataContract] public partial class DetectorICE : Detector { public DetectorICE() : base(DetectorType.ICE, "SE") { } }
    [DataContract] public partial class DetectorQuadBSD : Detector { public DetectorQuadBSD() : base(DetectorType.QuadBSD, "BSE") { } }
    [DataContract] public partial class DetectorSTEM : Detector { public DetectorSTEM() : base(DetectorType.STEM, "BF") { } }
    [DataContract] public partial class DetectorSTEM3 : Detector { public DetectorSTEM3() : base(DetectorType.STEM3, "BF") { } }
    [DataContract] public partial class DetectorTLD : Detector { public DetectorTLD() : base(DetectorType.TLD, "SE") { } }
    [DataContract] public partial class DetectorVCD : Detector { public DetectorVCD() : base(DetectorType.VCD, "BSE") { } }
}
