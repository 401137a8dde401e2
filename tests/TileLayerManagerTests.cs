/*
 * Tests the XT tile layer manager: how new, copied, split and templated tile layers get their
 * acquisition parameters, which limits apply per beam, the ordered reasons a layer cannot be
 * queued, channel naming, and the size and time estimates. Parameters live in a LayerDataCache
 * keyed by the plug-in GUID and the layer, read through Params. Each call builds a fresh cache
 * over the shared configuration provider, so values set through one returned object are seen by
 * later calls and by the manager. WhyNot checks that queueing and acquiring give the same verdict
 * and reason. Near compares several doubles to ten decimals in one call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using Xunit;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using Q = Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Plugin.XT.Tests;

public class TileLayerManagerTests
{
    private static TileLayer NewLayer(StartedPlugin s, string name, int columns, int rows, Guid? plugin = null) =>
        ((LayersManagerService)s.Service<ILayersManagerService>()).CreateTileLayer(plugin ?? s.Plugin.PluginGuid, name, columns, rows);

    /// <summary>
    /// Built directly, so no creation hook runs and the layer starts with no cached parameters.
    /// </summary>
    private static TileLayer OwnLayer(StartedPlugin s, string name) => new TileLayer(name, 2, 2) { PluginGuid = s.Plugin.PluginGuid };

    private static XtAcquisitionParameters Params(StartedPlugin s, ITileLayer layer, bool create = false)
    {
        var cache = new LayerDataCache<XtAcquisitionParameters>(s.Service<IConfigurationProvider>(), s.Plugin.PluginGuid);
        // GetParameters yields null when the layer has none; GetOrCreateParameters adds an empty
        // set first.
        return create ? cache.GetOrCreateParameters(layer) : cache.GetParameters(layer);
    }

    private static string WhyNot(XtTileLayerManager m, ITileLayer layer)
    {
        string q, a;
        bool ok = m.CanBeQueued(layer, out q);
        Assert.Equal(ok, m.CanBeAcquired(layer, out a));
        Assert.Equal(q, a);
        // Both checks must agree, and an empty reason must mean the layer can be queued.
        Assert.Equal(ok, q == "");
        return q;
    }

    private static double[] V(params double[] values) => values;

    private static double Si(Length l) => l.GetValue(LinearUnit.Meters);

    private static double Si(Dwell d) => d.GetValue(TimeUnit.Seconds);

    private static void Near(double[] expected, params double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 10);
    }

    [Fact]
    public void NewLayerTakesTheMicroscopesSettings()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        s.Manager.CurrentBeamType = BeamType.Ion;
        s.Manager.SetHfw(this, BeamType.Ion, new Length(50e-6));
        s.Manager.SetDwellTime(BeamType.Ion, new Dwell(300e-9));
        s.Manager.SetScanResolution(BeamType.Ion, new ScanResolution(768, 512));

        var layer = NewLayer(s, "Ion set", 2, 2);
        var p = Params(s, layer);
        Assert.Equal(BeamType.Ion, p.BeamType);
        // The parameters take the current beam's settings: ion beam, its working distance, 300 ns
        // dwell, one frame and 768 x 512 pixels; the layer takes the 50 µm field width, that size
        // and 8 bits per pixel.
        Near(V(0.0165, 300e-9, 1, 50e-6), Si(p.FixedWorkingDistance), Si(p.DwellTime), p.NumberOfFrames.Value, layer.TileHfw.Meters);
        Assert.Equal(new ScanResolution(768, 512), p.ScanResolution);
        Assert.Equal(new[] { 768, 512, 8 }, new[] { layer.TilePixelWidth, layer.TilePixelHeight, layer.PixelFormat.BitsPerPixel });

        // the harmless mistake: another plug-in's layer is refused
        var other = NewLayer(s, "Other plug-in", 2, 2, Guid.NewGuid());
        // A layer carrying another plug-in's GUID is refused and gets no parameters.
        Assert.False(m.OnCreateNewTileLayer(other, null));
        Assert.Null(Params(s, other));

        // only unset values filled, WD from the layer's beam; 8-bit, full display ranges
        var preset = OwnLayer(s, "Preset");
        preset.PixelFormat = System.Windows.Media.PixelFormats.Gray16;
        preset.TileHfw = Base.Types.Length.FromMicrometers(20);
        var channel = preset.CreateChannel(0, 65535);
        channel.UserMinPixelIntensity = 10;
        preset.AddChannel(channel);
        p = Params(s, preset, create: true);
        p.BeamType = BeamType.Electron;
        p.DwellTime = new Dwell(3e-6);
        p.ScanResolution = new ScanResolution(3072, 2048);
        Assert.True(m.OnCreateNewTileLayer(preset, null));
        // Values already set stay: dwell 3 µs, 3072 pixels wide, 20 µm field width. The 16-bit
        // format becomes 8 bits and the channel range 0 to 255, dropping the user minimum of 10.
        // The working distance 0.004 m comes from the electron beam named in the parameters, not
        // from the current ion beam.
        Near(V(8, 0, 255, 3e-6, 3072, 20e-6, 0.004), preset.PixelFormat.BitsPerPixel, channel.UserMinPixelIntensity, channel.UserMaxPixelIntensity,
            Si(p.DwellTime), preset.TilePixelWidth, preset.TileHfw.Meters, Si(p.FixedWorkingDistance));
    }

    [Fact]
    public void OfflineGivesFixedDefaults()
    {
        using var s = new StartedPlugin(offline: true);
        var layer = NewLayer(s, "Offline", 2, 2);
        var p = Params(s, layer);
        Assert.Equal(BeamType.Electron, p.BeamType);
        // Without a microscope the layer gets fixed defaults: electron beam, 10 mm working
        // distance, 1 ms dwell, one frame, 768 x 512 pixels, 100 µm field width.
        Near(V(0.01, 1e-3, 1, 768, 512, 100e-6),
            Si(p.FixedWorkingDistance), Si(p.DwellTime), p.NumberOfFrames.Value, layer.TilePixelWidth, layer.TilePixelHeight, layer.TileHfw.Meters);

        var limits = (XtTileLayerLimits)s.Plugin.TileLayerManager.GetLimits(layer);
        Near(V(1e-7, 0.01, 0.1, 5e-8, 1e-3, 255, 8), limits.TileHfwMin.Meters, limits.TileHfwMax.Meters, limits.WorkingDistanceMax.Meters,
            limits.DwellTimeMinSeconds, limits.DwellTimeMaxSeconds, limits.LineIntegrationMax, limits.ScanInterlacingMax);

        // Offline, queueing is refused before any other check.
        Assert.Equal("Microscope not available.", WhyNot(s.Plugin.TileLayerManager, layer));
    }

    [Fact]
    public void LimitsFollowTheLayersBeamOnly()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        var layer = NewLayer(s, "Limits", 3, 2);
        var limits = (XtTileLayerLimits)m.GetLimits(layer);
        // The limits object is cached per layer and returned again on the next call.
        Assert.Same(limits, m.GetLimits(layer));
        Near(V(1e-7, 0.0025, 0.05, 2.5e-8, 1e-3), limits.TileHfwMin.Meters, limits.TileHfwMax.Meters,
            limits.WorkingDistanceMax.Meters, limits.DwellTimeMinSeconds, limits.DwellTimeMaxSeconds);
        // The layer has 3 columns and 2 rows; with at most 10000 tiles, columns are capped at
        // 10000 / 2 = 5000 and rows at 10000 / 3 = 3333 under integer division.
        Assert.Equal(new uint[] { 10000, 5000, 3333 }, new[] { limits.TilesMax, limits.ColumnsMax, limits.RowsMax });

        int events = 0;
        limits.TileHfwLimitsChanged += (o, e) => events++;
        var beams = Microscope.GetMicroscopeInterface().Beams;
        beams.IonBeam.HorizontalFieldWidth.LogicalLimits = new Limits<Q.Length>(new Q.Length(1e-6), new Q.Length(1e-3));
        // The ion limits change while the layer uses the electron beam: no event, and the electron
        // maximum of 0.0025 m stays.
        Near(V(0, 0.0025), events, limits.TileHfwMax.Meters);
        beams.ElectronBeam.HorizontalFieldWidth.LogicalLimits = new Limits<Q.Length>(new Q.Length(2e-6), new Q.Length(2e-3));
        // The electron limits change raises one event and the maximum follows to 2 mm.
        Near(V(1, 2e-3), events, limits.TileHfwMax.Meters);

        Params(s, layer).BeamType = BeamType.Ion;
        // Switching the cached beam type to ion makes the limits read the ion beam's 1 µm to 1 mm
        // range.
        Near(V(1e-6, 1e-3), limits.TileHfwMin.Meters, limits.TileHfwMax.Meters);
        Params(s, layer).BeamType = BeamType.Infrared;   // not offered: the fixed defaults
        // These fixed defaults match the offline values: 10 mm maximum field width and 50 ns
        // minimum dwell.
        Near(V(0.01, 5e-8), limits.TileHfwMax.Meters, limits.DwellTimeMinSeconds);
    }

    [Fact]
    public void QueueChecksGiveTheFirstReasonInOrder()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        var axes = Microscope.GetMicroscopeInterface().Positioning.PositioningOptions.UnavailableAxes;
        var layer = new TileLayer("Checks", 2, 1) { PluginGuid = Guid.NewGuid(), IsMIPLayer = true };
        foreach (var tile in layer.Tiles) tile.Queued = false;
        // Each step below removes one reason, showing the fixed order: platform, MIP layer, no
        // queued tile, no parameters, interpolation points, stage axes, scan rotation.
        const string No = "The tile set cannot be acquired. ", Locked = " required for the acquisition is locked or not available.";

        Assert.Equal("Tile layer created for different platform.", WhyNot(m, layer));
        layer.PluginGuid = s.Plugin.PluginGuid;
        Assert.Equal("MIP layer is read-only.", WhyNot(m, layer));
        layer.IsMIPLayer = false;
        Assert.Equal("All tiles have been acquired.", WhyNot(m, layer));
        layer.Tiles[1, 0].Queued = true;
        Assert.Equal("No acquisition parameters available for the layer.", WhyNot(m, layer));

        var wd = new Length(0.004);
        var p = Params(s, layer, create: true);
        p.WorkingDistanceOption = WorkingDistanceOption.WdInterpolation;
        p.WdInterpolationData = new WdInterpolationData { WorkingDistance1 = wd, WorkingDistance2 = wd };
        // Interpolation needs three working distances, and only two are set here.
        Assert.Equal("One or more interpolated focus points has not been set.", WhyNot(m, layer));
        p.WdInterpolationData.WorkingDistance3 = wd;

        axes.ActualValue = StageAxisMask.X;
        Assert.Equal(No + "Axis X" + Locked, WhyNot(m, layer));
        axes.ActualValue = StageAxisMask.X | StageAxisMask.Y;
        // Two locked axes are listed together and the sentence turns plural.
        Assert.Equal(No + "Axes X, Y" + Locked.Replace(" is ", " are "), WhyNot(m, layer));
        axes.ActualValue = StageAxisMask.R;   // R counts only for a layer with an R origin
        // With R locked but no angle in the layer's origin the layer can be queued; giving the
        // origin a 10° angle then makes R count.
        Assert.Equal("", WhyNot(m, layer));
        layer.Origin = new Base.Types.Position(null, null, null, BaseAngle.FromDegrees(10));
        Assert.Equal(No + "Axis R" + Locked, WhyNot(m, layer));
        axes.ActualValue = StageAxisMask.None;

        layer.ScanRotation = BaseAngle.FromDegrees(30);
        var rotation = Microscope.GetMicroscopeInterface().Beams.ElectronBeam.ScanRotation;
        rotation.IsControllable = false;
        // A layer with a 30° scan rotation needs a controllable scan rotation on the beam; the
        // message quotes the angle.
        Assert.Equal(No + "It requires the scan rotation angle 30°. The angle cannot be set.", WhyNot(m, layer));
        rotation.IsControllable = true;
        Assert.Equal("", WhyNot(m, layer));
    }

    [Fact]
    public void AcquisitionNamesChannelsAndBlocksRequeue()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        s.Manager.SetScanResolution(BeamType.Electron, new ScanResolution(768, 512));
        var layer = NewLayer(s, "Two quads", 2, 1);
        var p = Params(s, layer);
        p.Quads[0].Enabled = p.Quads[1].Enabled = true;
        // Quad 0 gets the electron beam's detector settings numbered 4, while quad 1 keeps its
        // own; the channel names below follow from these detectors.
        p.Quads[0].Detector = s.Manager.GetDetectorSettings(BeamType.Electron, 4);
        Assert.Equal("", WhyNot(m, layer));

        string whileRunning = null, reason;
        var done = new ManualResetEvent(false);
        s.Plugin.TileAcquisitionJobEngine.ProgressChanged += (o, e) =>
        {
            // Records the first refusal reason seen while the job reports progress.
            if (whileRunning == null && !m.CanBeQueued(layer, out reason)) whileRunning = reason;
        };
        s.Service<IJobDirector>().JobCompleted += (o, e) => done.Set();
        s.Service<IAcquisitionRequestService>().RequestAcquisition(new[] { layer.Guid });
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));

        Assert.Equal("Job is running.", whileRunning);
        // One channel per enabled quad, in quad order, named after each quad's detector and
        // signal.
        Assert.Equal(new[] { "CBS; BSE", "TLD; SE" }, layer.ChannelDefinitions.Select(c => c.DisplayName));
        // After the run no tile is left queued, so queueing is refused again.
        Assert.Equal("All tiles have been acquired.", WhyNot(m, layer));
    }

    [Fact]
    public void RefreshChannelsByAcquisitionKind()
    {
        using var s = new StartedPlugin();
        var layer = OwnLayer(s, "Channels");
        Func<string[]> names = () => layer.ChannelDefinitions.Select(c => c.DisplayName).ToArray();

        // Returns true when the channels were rebuilt; with no quad enabled, the ion beam's
        // default detector gives one channel.
        Assert.True(XtUtils.RefreshChannels(layer, new XtAcquisitionParameters { BeamType = BeamType.Ion }, s.Manager));
        Assert.Equal(new[] { "TLD; SE" }, names());   // the ion beam's default detector (quad 2)
        Assert.True(layer.ChannelDefinitions[0].ZeroIsTransparent);

        var gdi = new XtAcquisitionParameters { AcquisitionType = AcquisitionType.Gdi, GdiParameters = new GdiParameters { Name = "Gdi run" } };
        gdi.Quads[0].Enabled = true;
        XtUtils.RefreshChannels(layer, gdi, s.Manager);
        // For a GDI acquisition the channel takes the GDI run's name, and zero is no longer
        // transparent.
        Assert.Equal(new[] { "Gdi run" }, names());
        Assert.False(layer.ChannelDefinitions[0].ZeroIsTransparent);

        layer.Tiles[0, 0].Acquired = true;
        // Once a tile is acquired the channels are kept: the call returns false and the names
        // stay.
        Assert.False(XtUtils.RefreshChannels(layer, new XtAcquisitionParameters(), s.Manager));
        Assert.Equal(new[] { "Gdi run" }, names());
    }

    [Fact]
    public void EstimatesCountFilesQuadsAndOverheads()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        s.Manager.SetScanResolution(BeamType.Electron, new ScanResolution(768, 512));
        var layer = NewLayer(s, "Estimate", 3, 1);
        // Tiles 0 and 1 stay queued while tile 2 does not, and each has two planes: 2 x 2 = 4
        // files for the whole layer.
        layer.Planes = 2;
        var p = Params(s, layer);
        p.Quads[0].Enabled = p.Quads[2].Enabled = true;
        layer.Tiles[2, 0].Queued = false;
        string file = Path.Combine(s.ProjectFolder, "tile.tif");
        File.WriteAllBytes(file, new byte[8]);
        // Registers the file for tile 0, 0 on plane 0 as acquired, making it the one file counted
        // as on disk.
        s.Service<IImageDataService>().TileAcquired(file, layer.Guid, 0, 0, 0, 0, 0, false, null);

        // 1 file on disk, 4 in all (tile 2 not queued); 471716 bytes a file, x 1.01 x 2 quads
        long acquired, whole;
        m.EstimateDataSize(layer, out acquired, out whole);
        // 471716 x 1.01 x 2 = 952866.32, truncated to 952866 for the one acquired file; four files
        // give 3811465.28, hence 3811465.
        Assert.Equal(new[] { 952866L, 3811465L }, new[] { acquired, whole });

        // 1 us x 393216 pixels + 0.5 s + 100 ns/pixel
        Assert.InRange(m.EstimateAcquisitionTime(layer).TotalSeconds, 0.931, 0.934);
        p.DwellTime = new Dwell(2e-6);
        p.NumberOfFrames = 3;
        p.LineIntegration = 2;
        p.AutoContrastBrightnessEnabled = true;
        p.WorkingDistanceOption = WorkingDistanceOption.AutoFocus;
        // Longer dwell, more frames, line integration, auto contrast and brightness and autofocus
        // together raise the estimate to about 19.26 s.
        Assert.InRange(m.EstimateAcquisitionTime(layer).TotalSeconds, 19.256, 19.260);

        // A layer without parameters: the microscope's dwell, one frame.
        var bare = OwnLayer(s, "Bare");
        bare.TilePixelWidth = 768;
        bare.TilePixelHeight = 512;
        // The bare layer has no parameters, so the microscope's dwell and a single frame give the
        // same 0.9325 s as above.
        Assert.InRange(m.EstimateAcquisitionTime(bare).TotalSeconds, 0.931, 0.934);
    }

    [Fact]
    public void GridCopyAndSplitCarryParameters()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        var source = NewLayer(s, "Source", 2, 2);
        var p = Params(s, source);
        p.ScanResolution = new ScanResolution(3072, 2048);
        p.BeamType = null;
        p.DwellTime = null;
        p.Quads[0].Enabled = p.Quads[2].Enabled = true;
        s.Manager.SetDwellTime(BeamType.Electron, new Dwell(2e-6));

        var copy = OwnLayer(s, "Copy");
        // The copy takes the source's 3072 x 2048 tile size, and values the source left null are
        // filled from the microscope: the electron beam and the 2 µs dwell set just before.
        Assert.True(m.OnCopyGrid(source, copy));
        var copied = Params(s, copy);
        Assert.Equal(new[] { 3072, 2048 }, new[] { copy.TilePixelWidth, copy.TilePixelHeight });
        Assert.Equal(BeamType.Electron, copied.BeamType);
        Assert.Equal(2e-6, Si(copied.DwellTime), 12);
        // A source layer without this plug-in's GUID is refused.
        Assert.False(m.OnCopyGrid(new TileLayer("Other", 1, 1), copy));

        var targets = new[] { OwnLayer(s, "1"), OwnLayer(s, "2"), OwnLayer(s, "3") };
        // Each enabled quad of the source goes to one target in order; QuadIndex counts from 1, so
        // quads 0 and 2 show as 1 and 3, and the third target gets none.
        m.OnSplitChannels(source, targets);
        Assert.Equal(new[] { "1", "3", "" }, targets.Select(t => string.Join(",", Params(s, t).Quads.Where(q => q.Enabled).Select(q => q.QuadIndex))));
        // The third target still gets the source's scan resolution.
        Assert.Equal(new ScanResolution(3072, 2048), Params(s, targets[2]).ScanResolution);

        Assert.Equal(System.Drawing.Color.Yellow, m.GetOutlineColor(source));
        source.IsSelected = true;
        // The outline is yellow, and lime once the layer is selected.
        Assert.Equal(System.Drawing.Color.Lime, m.GetOutlineColor(source));
    }

    [Fact]
    public void TemplatesRoundTripAndRefuseOtherPlugins()
    {
        using var s = new StartedPlugin();
        var m = s.Plugin.TileLayerManager;
        var layer = NewLayer(s, "Source", 2, 2);
        var p = Params(s, layer);
        p.NumberOfFrames = 4;
        p.ScanResolution = new ScanResolution(3072, 2048);
        p.Quads[1].Enabled = true;

        var template = new TileSetTemplate(layer);
        Assert.True(m.OnCreateTemplate(layer, template));
        // The template holds the layer's own cached parameters object, not a copy.
        Assert.Same(p, template.PluginParametersObject);
        Assert.True(m.OnSaveTemplate(template));
        string text = template.SerializedPluginParameters;
        var loaded = new TileSetTemplate(layer) { SerializedPluginParameters = text };
        Assert.True(m.OnLoadTemplate(loaded));
        var fresh = OwnLayer(s, "From template");
        Assert.True(m.OnCreateTileLayer(fresh, loaded));
        var check = new TileSetTemplate(fresh);
        m.OnCreateTemplate(fresh, check);
        // A layer built from the loaded template serializes to the same text as the source, so
        // save, load and create keep every value.
        Assert.Equal(text, check.SerializedPluginParameters);
        Assert.Equal(new[] { 3072, 2048 }, new[] { fresh.TilePixelWidth, fresh.TilePixelHeight });

        var other = new TileLayer("Other", 1, 1);
        var otherTemplate = new TileSetTemplate(other) { PluginParametersObject = new XtAcquisitionParameters(), SerializedPluginParameters = text };
        // Every template hook refuses a layer or template from another plug-in, leaves that layer
        // without parameters and leaves the loaded template's text unchanged.
        Assert.False(m.OnCreateTemplate(other, loaded) || m.OnSaveTemplate(otherTemplate) || m.OnLoadTemplate(otherTemplate)
            || m.OnApplyTemplate(fresh, otherTemplate) || m.OnApplyTileLayer(other, loaded) || m.OnCreateTileLayer(other, loaded));
        Assert.Null(Params(s, other));
        Assert.Equal(text, loaded.SerializedPluginParameters);

        // the layer into the template, its text written again
        Params(s, fresh).NumberOfFrames = 7;
        // Applying the layer to the template copies its seven frames into the template's
        // parameters and rewrites the serialized text.
        Assert.True(m.OnApplyTileLayer(fresh, loaded));
        Assert.Equal(7, ((XtAcquisitionParameters)loaded.PluginParametersObject).NumberOfFrames);
        Assert.NotEqual(text, loaded.SerializedPluginParameters);
    }
}
