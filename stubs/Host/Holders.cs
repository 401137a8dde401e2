// Stand-in for the host application (Perseus): the holder base classes the plug-in derives from.
// Holder files (XtHolders/*.xml) look like this (X, Y, Z of a stage position in meters, R in degrees;
// parameter names and values are the plug-in's):
//   <Holder Name="..." Guid="...">
//     <Parameters> <Parameter Name="Hfw" Value="2 mm"/> ... </Parameters>        (optional)
//     <Fiducial Name="..." Guid="...">
//       <StagePosition X="0.01" Y="-0.005" Z="0.004" R="0"/>                       (optional; any axis may be left out)
//       <Parameters> ... </Parameters>                                            (optional)
//       <ReferenceImage Path="a.tif"/> <GuidanceImage Path="b.tif"/>               (optional, relative to the holder file)
//     </Fiducial>
//   </Holder>
// A holder file is read with the plug-in's overrides; a definition or calibration handed back by
// the plug-in is saved (and read again) as DataContract XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Common.Manager
{
    internal static class HolderXml
    {
        public const string HolderElement = "Holder";

        public static string Required(XmlNode node, string attribute)
        {
            var value = node.Attributes == null ? null : node.Attributes[attribute];
            if (value == null || string.IsNullOrWhiteSpace(value.Value))
                throw new FormatException(string.Format("Element {0} has no {1} attribute.", node.Name, attribute));
            return value.Value;
        }

        public static double? Number(XmlNode node, string attribute)
        {
            var value = node.Attributes[attribute];
            if (value == null || string.IsNullOrWhiteSpace(value.Value)) return null;
            return double.Parse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static BasePosition? Position(XmlNode positionNode)
        {
            if (positionNode == null) return null;
            double? x = Number(positionNode, "X"), y = Number(positionNode, "Y"), z = Number(positionNode, "Z"), r = Number(positionNode, "R");
            return new BasePosition(
                x.HasValue ? BaseLength.FromMeters(x.Value) : (BaseLength?)null,
                y.HasValue ? BaseLength.FromMeters(y.Value) : (BaseLength?)null,
                z.HasValue ? BaseLength.FromMeters(z.Value) : (BaseLength?)null,
                r.HasValue ? BaseAngle.FromDegrees(r.Value) : (BaseAngle?)null,
                null, null);
        }
    }

    [DataContract(IsReference = true)]
    public partial class PluginReferenceImageDefinition
    {
        public PluginReferenceImageDefinition(string filePath) { FilePath = filePath; }
        [DataMember] public string FilePath { get; set; }
    }

    [DataContract(IsReference = true)]
    public partial class PluginGuidanceImageDefinition
    {
        public PluginGuidanceImageDefinition(string filePath) { FilePath = filePath; }
        [DataMember] public string FilePath { get; set; }
    }

    /// <summary>A fiducial of a holder: guid, name, stage position, parameters (T) and images.</summary>
    [DataContract(IsReference = true)]
    public abstract partial class PluginFiducialDefinition<T> : IFiducialDefinition where T : class
    {
        [DataMember] private Guid fiducialGuid;
        [DataMember] private string name;
        [DataMember] private BasePosition? stagePosition;
        [DataMember] private T acquisitionParameters;
        [DataMember] private List<PluginReferenceImageDefinition> referenceImages = new List<PluginReferenceImageDefinition>();
        [DataMember] private List<PluginGuidanceImageDefinition> guidanceImages = new List<PluginGuidanceImageDefinition>();

        /// <summary>Reads a Fiducial element; its parameters start from the holder's.</summary>
        protected PluginFiducialDefinition(XmlNode definitionNode, T holderAcquisitionParameters, string holderDefinitionFolderPath)
        {
            fiducialGuid = new Guid(HolderXml.Required(definitionNode, "Guid"));
            name = HolderXml.Required(definitionNode, "Name");
            stagePosition = HolderXml.Position(definitionNode.SelectSingleNode("StagePosition"));
            acquisitionParameters = ReadAcquisitionParameters(definitionNode.SelectSingleNode("Parameters"), holderAcquisitionParameters);
            foreach (XmlNode image in definitionNode.SelectNodes("ReferenceImage"))
                referenceImages.Add(new PluginReferenceImageDefinition(Path.Combine(holderDefinitionFolderPath, HolderXml.Required(image, "Path"))));
            foreach (XmlNode image in definitionNode.SelectNodes("GuidanceImage"))
                guidanceImages.Add(new PluginGuidanceImageDefinition(Path.Combine(holderDefinitionFolderPath, HolderXml.Required(image, "Path"))));
        }

        protected PluginFiducialDefinition(IFiducialInfo fiducial, T acquisitionParameters)
        {
            fiducialGuid = fiducial.FiducialGuid;
            name = fiducial.Name;
            var definition = fiducial as IFiducialDefinition;
            if (definition != null) stagePosition = definition.StagePosition;
            this.acquisitionParameters = acquisitionParameters;
        }

        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode, T masterParameters);

        public Guid FiducialGuid { get { return fiducialGuid; } }
        public string Name { get { return name; } }
        public BasePosition? StagePosition { get { return stagePosition; } }
        public T Parameters { get { return acquisitionParameters; } }
        object IFiducialDefinition.AcquisitionParameters { get { return acquisitionParameters; } }
    }

    /// <summary>A holder: guid, name, its parameters (T) and its fiducials by guid.</summary>
    [DataContract(IsReference = true)]
    public abstract partial class PluginHolderDefinition<T> : IHolderDefinition where T : class
    {
        [DataMember] private Guid holderGuid;
        [DataMember] private string name;
        [DataMember] private T acquisitionParameters;
        [DataMember] private Dictionary<Guid, IFiducialDefinition> fiducialDefinitions = new Dictionary<Guid, IFiducialDefinition>();

        /// <summary>Reads a holder file through the plug-in's overrides.</summary>
        protected PluginHolderDefinition(string definitionFilePath)
        {
            var document = new XmlDocument();
            document.Load(definitionFilePath);
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != HolderXml.HolderElement)
                throw new FormatException(definitionFilePath + " is no holder file (root element " + HolderXml.HolderElement + " expected).");
            holderGuid = new Guid(HolderXml.Required(root, "Guid"));
            name = HolderXml.Required(root, "Name");
            acquisitionParameters = ReadAcquisitionParameters(root.SelectSingleNode("Parameters"));
            string folder = Path.GetDirectoryName(Path.GetFullPath(definitionFilePath));
            foreach (XmlNode fiducialNode in root.SelectNodes("Fiducial"))
            {
                var fiducial = ReadFiducialDefinition(fiducialNode, acquisitionParameters, folder);
                fiducialDefinitions.Add(fiducial.FiducialGuid, fiducial);
            }
        }

        /// <summary>A copy of another definition (null gives an empty one).</summary>
        protected PluginHolderDefinition(IHolderDefinition holderDefinition)
        {
            if (holderDefinition == null) return;
            holderGuid = holderDefinition.HolderGuid;
            name = holderDefinition.Name;
            acquisitionParameters = holderDefinition.AcquisitionParameters as T;
            foreach (var pair in holderDefinition.FiducialDefinitions)
                fiducialDefinitions.Add(pair.Key, pair.Value);
        }

        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode);
        protected abstract PluginFiducialDefinition<T> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, T masterParameters, string holderDefinitionFolderPath);

        public Guid HolderGuid { get { return holderGuid; } }
        public string Name { get { return name; } }
        public T Parameters { get { return acquisitionParameters; } }
        object IHolderDefinition.AcquisitionParameters { get { return acquisitionParameters; } }
        public IDictionary<Guid, IFiducialDefinition> FiducialDefinitions { get { return fiducialDefinitions; } }
    }

    /// <summary>Reads every holder file (*.xml) of holderDefinitionFolderPath through LoadHolderDefinition.</summary>
    public abstract partial class PluginHolderProvider<T> where T : class, IHolderDefinition
    {
        protected IPluginDescriptor pluginDescriptor;
        protected string holderDefinitionFolderPath;
        private List<IHolderDefinition> definitions;
        private readonly Dictionary<Guid, string> sourceFiles = new Dictionary<Guid, string>();

        public Guid PluginGuid { get { return pluginDescriptor.PluginGuid; } }

        protected abstract IHolderDefinition LoadHolderDefinition(string holderDefinitionPath);

        /// <summary>The holders of the folder, read on first use; a bad file throws.</summary>
        public IList<IHolderDefinition> GetHolderDefinitions()
        {
            if (definitions == null)
            {
                var loaded = new List<IHolderDefinition>();
                if (Directory.Exists(holderDefinitionFolderPath))
                {
                    foreach (string file in Directory.GetFiles(holderDefinitionFolderPath, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var definition = LoadHolderDefinition(file);
                        loaded.Add(definition);
                        sourceFiles[definition.HolderGuid] = file;
                    }
                }
                definitions = loaded;
            }
            return definitions.AsReadOnly();
        }

        /// <summary>The holder's definition from the folder (no path), a holder file or a saved definition.</summary>
        public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return GetHolderDefinitions().FirstOrDefault(d => d.HolderGuid == holderInfo.HolderGuid);
            var document = new XmlDocument();
            document.Load(filePath);
            if (document.DocumentElement != null && document.DocumentElement.Name == HolderXml.HolderElement)
                return LoadHolderDefinition(filePath);
            using (var stream = File.OpenRead(filePath))
                return GetHolderDefinition(holderInfo, stream);
        }

        public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream)
        {
            return (IHolderDefinition)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>Writes the holder's file (as read from the folder) to filePath.</summary>
        public void SaveHolderDefinition(IHolderInfo holderInfo, string filePath)
        {
            GetHolderDefinitions();
            string source;
            if (!sourceFiles.TryGetValue(holderInfo.HolderGuid, out source))
                throw new KeyNotFoundException("No holder file for holder " + holderInfo.Name + ".");
            File.Copy(source, filePath, true);
        }

        public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, string filePath)
        {
            using (var stream = File.Create(filePath))
                SaveHolderDefinition(holderInfo, holderDefinition, stream);
        }

        public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, Stream stream)
        {
            new DataContractSerializer(typeof(T)).WriteObject(stream, holderDefinition);
        }
    }

    /// <summary>What the plug-in hands back for one imaged fiducial.</summary>
    public partial class AcquisitionInfo : IFiducialAcquisitionInfo
    {
        public AcquisitionInfo(string imagePath, object acquisitionParameters, BasePosition stagePosition,
                               Rendario.Applications.Perseus.Base.Types.FovRectangle fov, int pixelWidth, int pixelHeight,
                               Rendario.Types.SizeLength pixelSize)
        {
            ImagePath = imagePath;
            AcquisitionParameters = acquisitionParameters;
            StagePosition = stagePosition;
            Fov = fov;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            PixelSize = pixelSize;
        }

        public string ImagePath { get; private set; }
        public object AcquisitionParameters { get; private set; }
        public BasePosition StagePosition { get; private set; }
        public Rendario.Applications.Perseus.Base.Types.FovRectangle Fov { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public Rendario.Types.SizeLength PixelSize { get; private set; }
    }
}
