// Stand-in for the host's device layer (SAL): the SAL configuration, read from the plain XML file
// the plug-in ships (Rendario.Applications.SAL.MicroscopeSettings.config).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Rendario.Common.Metadata;

namespace Rendario.Applications.SAL.Configuration
{
    /// <summary>
    /// The fixed facts of the simulated microscope. File format:
    /// <code>
    /// &lt;MicroscopeSettings Offline="false"&gt;
    ///   &lt;Instrument SystemType="..." ServerVersion="7.8.0"/&gt;
    ///   &lt;Stage XMin="-0.05" XMax="0.05" YMin=".." YMax=".." ZMin=".." ZMax=".."/&gt;   (meters)
    ///   &lt;Beam Type="Electron|Ion|Infrared" Hfw=".." HfwMin=".." HfwMax=".." Wd=".." WdMin=".." WdMax=".."
    ///         DwellMin=".." DwellMax=".." Resolution="1536x1024" Resolutions="768x512 1536x1024 ..."/&gt;
    /// &lt;/MicroscopeSettings&gt;
    /// </code>
    /// Every attribute except Beam/@Type has a default. A Beam element with Type="Infrared" means
    /// the microscope has a NavCam.
    /// </summary>
    public partial class SALConfiguration
    {
        public string SystemType { get; set; }
        public string ServerVersion { get; set; }
        public bool Offline { get; set; }
        public double[] StageMin { get; set; }
        public double[] StageMax { get; set; }
        public List<BeamConfiguration> Beams { get; set; }

        public bool HasBeam(BeamType type) { return Beams.Any(b => b.Type == type); }

        /// <summary>Reads the file; a missing or malformed file throws.</summary>
        public static SALConfiguration CreateFromXMLFile(string path)
        {
            XElement root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "MicroscopeSettings")
                throw new FormatException("Not a SAL microscope settings file: " + path);
            var instrument = root.Element("Instrument") ?? new XElement("Instrument");
            var stage = root.Element("Stage") ?? new XElement("Stage");
            var config = new SALConfiguration
            {
                Offline = Bool(root, "Offline", false),
                SystemType = (string)instrument.Attribute("SystemType") ?? "Simulated microscope",
                ServerVersion = (string)instrument.Attribute("ServerVersion") ?? "7.8.0",
                StageMin = new[] { Num(stage, "XMin", -0.05), Num(stage, "YMin", -0.05), Num(stage, "ZMin", 0) },
                StageMax = new[] { Num(stage, "XMax", 0.05), Num(stage, "YMax", 0.05), Num(stage, "ZMax", 0.03) },
                Beams = root.Elements("Beam").Select(BeamConfiguration.Read).ToList()
            };
            new Version(config.ServerVersion);
            if (!config.Beams.Any(b => b.Type == BeamType.Electron || b.Type == BeamType.Ion))
                throw new FormatException("The SAL settings file names no electron or ion beam: " + path);
            return config;
        }

        internal static double Num(XElement e, string name, double def)
        {
            var a = e.Attribute(name);
            return a == null ? def : double.Parse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static bool Bool(XElement e, string name, bool def)
        {
            var a = e.Attribute(name);
            return a == null ? def : bool.Parse(a.Value);
        }
    }

    /// <summary>Fixed facts of one beam (SI units).</summary>
    public partial class BeamConfiguration
    {
        public BeamType Type;
        public double Hfw, HfwMin, HfwMax, Wd, WdMin, WdMax, Dwell, DwellMin, DwellMax;
        public ScanResolution Resolution;
        public List<ScanResolution> Resolutions;

        internal static BeamConfiguration Read(XElement e)
        {
            string type = ((string)e.Attribute("Type") ?? "").Trim();
            var c = new BeamConfiguration();
            if (type == "Electron") c.Type = BeamType.Electron;
            else if (type == "Ion") c.Type = BeamType.Ion;
            else if (type == "Infrared" || type == "NavCam") c.Type = BeamType.Infrared;
            else throw new FormatException("Unknown beam type '" + type + "' in the SAL settings file.");
            bool ir = c.Type == BeamType.Infrared;
            Func<string, double, double> n = (name, def) => SALConfiguration.Num(e, name, def);
            c.Hfw = n("Hfw", ir ? 0.1 : 1e-4);
            c.HfwMin = n("HfwMin", ir ? 0.1 : 1e-7);
            c.HfwMax = n("HfwMax", ir ? 0.1 : 2.5e-3);
            c.Wd = n("Wd", c.Type == BeamType.Ion ? 0.0165 : 0.004);
            c.WdMin = n("WdMin", 0.001);
            c.WdMax = n("WdMax", 0.05);
            c.Dwell = n("Dwell", 1e-6);
            c.DwellMin = n("DwellMin", 2.5e-8);
            c.DwellMax = n("DwellMax", 1e-3);
            string defaults = ir ? "2048x1768" : "768x512 1536x1024 3072x2048 6144x4096 1024x884 2048x1768 4096x3536 512x512 1024x1024 2048x2048 4096x4096";
            c.Resolutions = ((string)e.Attribute("Resolutions") ?? defaults)
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ScanResolution.Parse).ToList();
            var res = (string)e.Attribute("Resolution");
            c.Resolution = res != null ? ScanResolution.Parse(res) : c.Resolutions[Math.Min(1, c.Resolutions.Count - 1)];
            return c;
        }
    }
}
