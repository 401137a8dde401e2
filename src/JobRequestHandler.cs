/*
 * Turns acquisition requests into queued tile-acquisition jobs and then starts the job director.
 * The constructor subscribes to the request service, so each request event runs
 * AcquisitionRequested. That handler narrows the requested layer GUIDs to tile layers owned by
 * this plug-in, not yet queued and not fully acquired, then hands them to AcquireTiles.
 * AcquireTiles may ask whether to clear a busy queue, then builds or reuses one job per layer with
 * its estimated disk need, queues the new ones and calls TryStart. FindJob is the shared lookup
 * that keeps a layer from being queued twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class JobRequestHandler
    {
        private readonly IAcquisitionRequestService acquisitionRequestService;
        private readonly IJobDirector jobDirector;
        private readonly ILayersManagerService layersManagerService;
        private readonly IMessageService messageService;
        private readonly IApplicationService applicationService;

        public JobRequestHandler(IAcquisitionRequestService acquisitionRequestService,
                                 IJobDirector jobDirector,
                                 ILayersManagerService layersManagerService,
                                 IMessageService messageService,
                                 IApplicationService applicationService)
        {
            this.messageService = messageService;
            this.jobDirector = jobDirector;
            this.layersManagerService = layersManagerService;
            this.applicationService = applicationService;

            this.acquisitionRequestService = acquisitionRequestService;
            this.acquisitionRequestService.AcquisitionRequested += AcquisitionRequested;
        }

        private void AcquisitionRequested(object sender, EventArgs<IEnumerable<Guid>> eventArgs)
        {
            try
            {
                var tileLayersToAcquire = new List<ITileLayer>();
                // The layers are read into a list once, so every requested GUID is matched against
                // the same set.
                var layers = layersManagerService.GetAllLayers().ToList();
                // GUIDs that match no layer, or match a layer that is not a tile layer, are
                // skipped without notice; an empty result still goes to AcquireTiles.
                foreach (Guid layerGuid in eventArgs.Data)
                {
                    // Get the tile layer
                    ILayer layerToAcquire = layers.FirstOrDefault(item => item.Guid == layerGuid);
                    if (layerToAcquire != null && layerToAcquire is ITileLayer)
                    {
                        ITileLayer tileLayer = layerToAcquire as ITileLayer;
                        if (tileLayer.PluginGuid == PluginGuidHolder.Guid && FindJob(tileLayer) == null && tileLayer.AllTilesAreAcquired == false)
                            tileLayersToAcquire.Add(tileLayer);
                    }
                }
                AcquireTiles(tileLayersToAcquire);
            }
            catch (Exception exception)
            {
                // Any failure here, including one thrown inside AcquireTiles, is shown to the user
                // and logged instead of being passed back to the event source.
                messageService.ShowMessage("Error occurred when handling a acquisition request in the XT Plugin. Error: " + exception.Message, "Acquisition Request Error");
                Log.WriteException(exception.Message, "InternalError", "JobRequestHandler", exception);
            }
        }

        public void AcquireTiles(List<ITileLayer> tileLayersToAcquire)
        {
            //There's one instance where an acquisition request is made.  During first acquisition
            //after initial import if we don't clear the queue the import jobs would be deleted and 
            //when then layers get created all would break (no image stages, link failure etc...)
            if (jobDirector.State == JobState.Running && jobDirector.QueuedJobs.Count > 0)
            {
                var result = messageService.ShowMessage("There are currently jobs in the queue, would you like to clear the queue and begin acquiring?\n" +
                                                        "\tSelect \"No\" to simply queue the job.\n" +
                                                        "\tSelect \"Cancel\" to take no action.", "Acquire Tiles",
                                                        ShowMessageButtons.YesNoCancel, ShowMessageImage.Question);
                // Yes clears the queue before the new jobs are added, No falls through and appends
                // them to the existing queue, and Cancel returns before any job is built or
                // TryStart is called.
                if (result == ShowMessageResult.Yes)
                    jobDirector.ClearQueue();
                else if (result == ShowMessageResult.Cancel)
                    return;
            }

            foreach (ITileLayer tileLayer in tileLayersToAcquire)
            {
                // A job already queued for this layer is updated in place rather than replaced, so
                // its name and disk estimate are refreshed.
                XtTileSetAcquistionJob acquistionJob = FindJob(tileLayer) ?? new XtTileSetAcquistionJob();

                acquistionJob.TileLayerGuid = tileLayer.Guid;
                acquistionJob.DisplayName = String.Format("Acquire {0}", tileLayer.DisplayName);


                long availableSpace = applicationService.GetAvailableDiskSpace();
                var diskSpaceNeeded = new DiskSpace(0, 0, 0);
                var size = new AsyncValue<LayerDataSize>();
                // The size only arrives through this callback, so DataSpaceNeeded holds the
                // estimate only if CalculateLayerDataSize raises ValueChanged before returning;
                // otherwise it stays 0 from DiskSpace(0, 0, 0).
                size.ValueChanged += (o, e) =>
                {
                    // The remaining need is Total minus Acquired; for example, Total 500 and
                    // Acquired 200 give 300.
                    long spaceNeeded = size.GetValue().Total - size.GetValue().Acquired;
                    long dataSize = size.GetValue().Total;
                    diskSpaceNeeded = new DiskSpace(spaceNeeded, availableSpace,
                                                    dataSize);
                };
                layersManagerService.CalculateLayerDataSize(tileLayer, size);
                acquistionJob.DataSpaceNeeded = diskSpaceNeeded.SpaceNeeded;

                // Only layers with no queued job are queued; a refused job is logged, and the loop
                // goes on to the next layer.
                if (FindJob(tileLayer) == null && jobDirector.QueueJob(acquistionJob) == false)
                    Log.Write("Failed to queue job: " + acquistionJob.DisplayName + ".", LogSeverity.Error, "InternalError", "JobRequestHandler_XT");
            }
            // TryStart is called even when the list was empty or nothing new was queued.
            jobDirector.TryStart();
        }

        /// <summary>
        /// Searches the job queue to find an acquisition job for the specified TileSet.
        /// </summary>
        /// <param name="currentTileLayer">TileSet to search for.</param>
        /// <returns>AcquisitionJob that will acquire the specified TileSet.</returns>
        private XtTileSetAcquistionJob FindJob(ITileLayer currentTileLayer)
        {
            XtTileSetAcquistionJob acquisitionJob = null;

            foreach (IJob job in jobDirector.QueuedJobs)
            {
                // Only acquisition jobs of this type are compared, by tile layer GUID; the first
                // match is returned, and null means no match.
                if (job is XtTileSetAcquistionJob && ((XtTileSetAcquistionJob)job).TileLayerGuid == currentTileLayer.Guid)
                {
                    acquisitionJob = (XtTileSetAcquistionJob)job;
                    break;
                }
            }

            return acquisitionJob;
        }
    }
}
