using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common;
using Rendario.Common.Metadata;
using Rendario.Logging;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager {
    /// <summary>
    /// The XtHolderDefinition class maintains the properties of a
    /// holder.  They are derived from a .xml file.
    /// </summary>
    [DataContract( IsReference = true )]
    [KnownType( typeof(XtFiducialParameters) )]
    [KnownType( typeof(XtFiducialDefinition) )]
    public class XtHolderDefinition : PluginHolderDefinition<XtFiducialParameters> {
        /// <summary>
        /// Holder-level defaults (electron beam, 1 mm field width, 4096x3536 preset, 300 ns dwell,
        /// one frame) that parameters read from the holder XML start from before the file overrides
        /// them.
        /// </summary>
        [DataMember]
        private XtFiducialParameters defaultAcquisitionParameters = new XtFiducialParameters {
            AcquisitionParameters = new XtAcquisitionParameters {
                BeamType = BeamType.Electron,
                Hfw = new Length( 1, LinearUnit.Millimeters ),
                ScanResolution = ScanResolution.Preset_4096x3536,
                DwellTime = new Dwell( 300, TimeUnit.NanoSeconds ),
                NumberOfFrames = 1
            }
        };

        /// <summary>
        /// Constructor that creates a XtHolderDefinition from a .xml file. 
        /// </summary>
        /// <param name="definitionFilePath">Full file path and filename, indicating where the
        /// .xml holder definition file is located.</param>
        public XtHolderDefinition( string definitionFilePath )
            : base( definitionFilePath ) {
        }

        /// <summary>
        /// Builds the definition from an existing holder description rather than from a definition
        /// file.
        /// </summary>
        public XtHolderDefinition( IHolderDefinition holderDefinition )
            : base( holderDefinition ) {
        }
        /// <summary>
        /// Holder-level parameters are read against the built-in defaults, so the defaults feed
        /// every fiducial through the holder's master parameters.
        /// </summary>
        protected override XtFiducialParameters ReadAcquisitionParameters( XmlNode parametersNode ) {
            return XtHolderProvider.ReadAcquisitionParameters( parametersNode, this.defaultAcquisitionParameters );
        }

        /// <summary>
        /// Creates a PluginFiducialDefinition object based on the given the XML node.
        /// </summary>
        /// <param name="fiducialDefinitionNode">XML node containing XtFiducialDefinition information.</param>
        /// <returns>An object derived from PluginFiducialDefinition.</returns>
        protected override PluginFiducialDefinition<XtFiducialParameters> ReadFiducialDefinition( XmlNode fiducialDefinitionNode, XtFiducialParameters masterParameters, string holderDefinitionFolderPath ) {
            // Each fiducial receives the holder's master parameters and folder path so its own
            // settings and referenced files resolve relative to the holder.
            return new XtFiducialDefinition( fiducialDefinitionNode, masterParameters, holderDefinitionFolderPath );
        }
    }

    /// <summary>
    /// A fiducial position on a holder, whose acquisition parameters start from the holder's
    /// parameters.
    /// </summary>
    [KnownType( typeof(XtFiducialParameters) )]
    [KnownType( typeof(PluginReferenceImageDefinition) )]
    [KnownType( typeof(PluginGuidanceImageDefinition) )]
    [DataContract( IsReference = true )]
    public class XtFiducialDefinition : PluginFiducialDefinition<XtFiducialParameters> {
        /// <summary>
        /// Constructor that creates a XtFiducialDefinition from an XML definition.
        /// </summary>
        /// <param name="definitionNode">This XML node should contain information that will be
        /// parsed for this particular define position on a particular type of holder.</param>
        public XtFiducialDefinition( XmlNode definitionNode, XtFiducialParameters holderAcquisitionParameters, string holderDefinitionFolderPath )
            : base( definitionNode, holderAcquisitionParameters, holderDefinitionFolderPath ) {
        }

        /// <summary>
        /// Initializes a new instance of the XtFiducialDefinition class.
        /// </summary>
        public XtFiducialDefinition( IFiducialInfo fiducial, XtFiducialParameters acquisitionParameters ) : base( fiducial, acquisitionParameters ) {
        }

        /// <summary>
        /// Fiducial parameters start from the holder's master parameters rather than the built-in
        /// defaults, so holder settings flow down to each fiducial.
        /// </summary>
        protected override XtFiducialParameters ReadAcquisitionParameters( XmlNode parametersNode, XtFiducialParameters masterParameters ) {
            return XtHolderProvider.ReadAcquisitionParameters( parametersNode, masterParameters );
        }

    }
}
