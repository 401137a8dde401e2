// The host's part: starts the plug-in on the host stand-in and the simulated microscope, prints the
// microscope summary, acquires one 2 x 2 tile set and prints where its tiles landed.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Manager;

public static class Program
{
    public static int Main(string[] args)
    {
        // The first argument, when given, names the project folder; otherwise a fixed folder under
        // the temp path is used. CreateDirectory leaves an existing folder as it is.
        string projectFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "XtPluginExample");
        Directory.CreateDirectory(projectFolder);
        var services = ServiceFactory.CreateStandIn(projectFolder);

        var plugin = new XtPlugin();
        plugin.Initialize(services);

        var microscope = plugin.MicroscopeManager;
        Console.WriteLine("Microscope connected: {0}", microscope.IsConnected);
        Console.WriteLine("Model: {0}, server version {1}", microscope.MicroscopeModel, microscope.MicroscopeVersion);
        Console.WriteLine("Beams: {0}", string.Join(", ", microscope.AvailableBeams));

        var layers = (LayersManagerService)services.GetService<ILayersManagerService>();
        var layer = layers.CreateTileLayer(plugin.PluginGuid, "Example tile set", 2, 2);

        var finished = new ManualResetEvent(false);
        var jobDirector = services.GetService<IJobDirector>();
        // The handler is attached before the request is made, so a job that completes at once
        // still sets the event. It reacts to any completed job, not only to this layer's.
        jobDirector.JobCompleted += (sender, e) => finished.Set();
        services.GetService<IAcquisitionRequestService>().RequestAcquisition(new[] { layer.Guid });
        // The wait lasts at most two minutes. A timeout ends the program with exit code 1 without
        // listing any tiles.
        if (!finished.WaitOne(TimeSpan.FromMinutes(2)))
        {
            Console.WriteLine("The tile set did not finish in time.");
            return 1;
        }

        var images = (ImageDataService)services.GetService<IImageDataService>();
        Console.WriteLine("Tile set \"{0}\": {1} tiles acquired", layer.DisplayName, images.TileImageFiles.Count);
        // The files are sorted so the listing does not depend on the order in which the service
        // recorded them.
        foreach (string file in images.TileImageFiles.OrderBy(f => f))
        {
            Console.WriteLine("  {0}", file);
        }

        // The exit code is 0 only when the layer reports every tile acquired, even if the job
        // finished in time.
        return layer.AllTilesAreAcquired ? 0 : 1;
    }
}
