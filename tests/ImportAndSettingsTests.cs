/*
 * Tests the import of layers that still carry acquisition parameters from the old namespace, the
 * resolution of that old type during deserialization, and the plug-in's application settings.
 * LegacyLayer builds an unclaimed layer with such parameters. The import tests check that a
 * successful import claims the layer and clears the old data. They also check that a failed store
 * leaves the layer unchanged, so it can be imported again. The settings test round-trips
 * XtAppSettings and checks which changes raise PropertyChanged and that the shipped preview list
 * is shared with the plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Import;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using Xunit;
using Legacy = Rendario.Applications.Perseus.Plugin.XT.Import.XtAcquisitionParameters;
using XtParameters = Rendario.Applications.Perseus.Plugin.XT.Manager.XtAcquisitionParameters;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests
{
    public class ImportAndSettingsTests
    {
        /// <summary>
        /// Configuration store whose layer write always throws, so the test can make an import fail
        /// at the storing step.
        /// </summary>
        private class FailingStore : ConfigurationProvider
        {
            public FailingStore(string folder) : base(folder) { }
            public override void StoreLayerData(Guid pluginGuid, string location, ITileLayer layer, object data) { throw new IOException("disk full"); }
        }

        /// <summary>
        /// Builds an unclaimed layer, with an empty plug-in GUID and one channel, that carries
        /// old-namespace parameters with most fields set.
        /// </summary>
        private static TileLayer LegacyLayer()
        {
            var layer = new TileLayer("Old", 2, 2);
            layer.ChannelDefinitions.Add(new ChannelDefinition());
            layer.CompatibilityAcquisitionParameters = new Legacy
            {
                DwellTime = new Dwell("3 us"), Hfw = new Length("200 um"), NumberOfFrames = 2, BeamType = BeamType.Ion,
                ScanResolution = ScanResolution.Preset_1536x1024, WorkingDistanceOption = WorkingDistanceOption.WdInterpolated,
                WdInterpolationData = new WdInterpolationData { WorkingDistance1 = new Length("5 mm") },
                BeamStigmation = new System.Windows.Point(0.1, -0.2), BeamTiltCorrection = new TiltCorrectionData { Enabled = true },
                LensMode = ElectronBeamLensMode.Immersion, DetectorSettings = new Detector(), BeamCurrent = new Ampere("1e-9 A"), BeamHighVoltage = new Volt("10 kV"),
            };
            return layer;
        }

        [Fact]
        public void LegacyLayerImportsIntoTheTileLayerManager()
        {
            using (var started = new StartedPlugin())
            {
                var layer = LegacyLayer();
                var legacy = (Legacy)layer.CompatibilityAcquisitionParameters;
                var importer = started.Plugin.ProjectImporter;
                // Import claims the layer for this plug-in, drops the old parameters, makes zero
                // transparent on its channel and leaves the layer no longer importable.
                Assert.True(importer.Import(layer, started.ProjectFolder));
                Assert.Equal(started.Plugin.PluginGuid, layer.PluginGuid);
                Assert.Null(layer.CompatibilityAcquisitionParameters);
                Assert.True(layer.ChannelDefinitions[0].ZeroIsTransparent);
                Assert.False(importer.CanImport(layer));

                var template = new TileSetTemplate(layer);
                // The template then holds the converted new-type parameters.
                Assert.True(started.Plugin.TileLayerManager.OnCreateTemplate(layer, template));
                var stored = (XtParameters)template.PluginParametersObject;
                Assert.Equal(3e-6, stored.DwellTime.GetValue(TimeUnit.Seconds), 12);
                Assert.Equal(BeamType.Ion, stored.BeamType);
                Assert.Equal(5e-3, stored.WdInterpolationData.WorkingDistance1.GetValue(LinearUnit.Meters), 12);
                // The interpolation data are copied rather than shared with the old object.
                Assert.NotSame(legacy.WdInterpolationData, stored.WdInterpolationData);
            }
        }

        [Fact]
        public void OnlyUnclaimedLegacyLayersImportAndAFailedStoreLeavesThemImportable()
        {
            using (var started = new StartedPlugin())
            {
                var importer = started.Plugin.ProjectImporter;
                var claimed = LegacyLayer();
                claimed.PluginGuid = Guid.NewGuid();
                var current = new TileLayer("New", 1, 1) { CompatibilityAcquisitionParameters = new XtParameters() };
                // A layer already claimed by another plug-in is not importable.
                Assert.False(importer.CanImport(claimed));
                // A layer whose compatibility parameters are already the new type is not imported.
                Assert.False(importer.Import(current, started.ProjectFolder));

                var layer = LegacyLayer();
                var failing = new XtProjectImporter(new FailingStore(started.ProjectFolder), started.Plugin);
                // The store error comes through unchanged, and the layer keeps an empty plug-in
                // GUID, so the regular importer can still take it below.
                Assert.Throws<IOException>(() => failing.Import(layer, started.ProjectFolder));
                Assert.Equal(Guid.Empty, layer.PluginGuid);
                Assert.True(importer.Import(layer, started.ProjectFolder));
            }
        }

        [Fact]
        public void LegacyParametersOfTheOldNamespaceReadBack()
        {
            using (var started = new StartedPlugin())
            {
                var importer = started.Plugin.ProjectImporter;
                // The old type is found by its contract name together with the old data contract
                // namespace; the same name under another namespace resolves to null.
                Type legacy = importer.GetResolvedType("XtAcquisitionParameters", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager", typeof(object));
                Assert.Equal(typeof(Legacy), legacy);
                Assert.Null(importer.GetResolvedType("XtAcquisitionParameters", "http://other", typeof(object)));
                var stream = new MemoryStream();
                // Round-tripping through DataContractSerializer keeps quantities, stigmation and
                // tilt correction, and a default Detector reads back with mode "SE".
                new DataContractSerializer(legacy).WriteObject(stream, LegacyLayer().CompatibilityAcquisitionParameters);
                stream.Position = 0;
                var read = (Legacy)new DataContractSerializer(legacy).ReadObject(stream);
                Assert.Equal(2e-4, read.Hfw.GetValue(LinearUnit.Meters), 12);
                Assert.Equal(1e4, read.BeamHighVoltage.GetValue(VoltUnit.Volts), 6);
                Assert.Equal(-0.2, read.BeamStigmation.Value.Y);
                Assert.True(read.BeamTiltCorrection.Enabled);
                Assert.Equal("SE", read.DetectorSettings.Detectormode);
            }
        }

        [Fact]
        public void SettingsNotifyRealChangesAndSurviveARoundTrip()
        {
            using (var started = new StartedPlugin())
            {
                XtAppSettings shipped = started.Plugin.AppSettings;
                Assert.Equal(BeamType.Ion, shipped.PreviewSettings[1].BeamType);

                var settings = new XtAppSettings { PumpWhenDone = true };
                // A new settings object has a critical tile acquisition time of 10 minutes.
                Assert.Equal(TimeSpan.FromMinutes(10), settings.CriticalTileAcquisitionTime);
                // Adds a GDI entry named "Gdi" for the given DLL, which shows up first in
                // GdiEntries after the round trip.
                settings.Add("gdi.dll", "Gdi");
                settings.PreviewSettings.Add(new XtParameters { NumberOfFrames = 3 });
                var stream = new MemoryStream();
                new DataContractSerializer(typeof(XtAppSettings)).WriteObject(stream, settings);
                stream.Position = 0;
                var read = (XtAppSettings)new DataContractSerializer(typeof(XtAppSettings)).ReadObject(stream);
                Assert.True(read.PumpWhenDone);
                Assert.Equal("Gdi", read.GdiEntries[0].Name);
                Assert.Equal(3, read.PreviewSettings[0].NumberOfFrames);

                var names = new List<string>();
                // Only changes that happen must raise events.
                read.PropertyChanged += (s, e) => names.Add(e.PropertyName);
                // PumpWhenDone is already true, so this raises nothing, while NavCamIsExternal
                // raises its own name.
                read.PumpWhenDone = true;
                read.NavCamIsExternal = false;
                // Editing an item and adding an item both raise "PreviewSettings", and adding a
                // GDI entry raises "TileSetTemplate.GdiEntries".
                read.PreviewSettings[0].NumberOfFrames = 4;
                read.PreviewSettings.Add(new XtParameters());
                read.Add("b.dll", "B");
                Assert.Equal(new[] { "NavCamIsExternal", "PreviewSettings", "PreviewSettings", "TileSetTemplate.GdiEntries" }, names);

                // Adding, removing and clearing on the shipped list show up at once in the
                // plug-in's preview settings, so both hold the same items.
                shipped.PreviewSettings.Add(new XtParameters());
                shipped.PreviewSettings.RemoveAt(0);
                Assert.Equal(shipped.PreviewSettings.Cast<object>(), started.Plugin.PreviewSettings.PreviewSettings.Cast<object>());
                shipped.PreviewSettings.Clear();
                Assert.Empty(started.Plugin.PreviewSettings.PreviewSettings);
            }
        }
    }
}
