/*
 * Turns navigation camera captures into project images. A grab request hands a new
 * NavCamAcquisitionJob to the job director, and the image arrives later through the engine's
 * ImageAvailable event rather than as a return value. The handler adds that file to the project
 * under a name built from the microscope model, then deletes the file. Import begin and end events
 * bracket this work for listeners.
 */
using System;
using System.IO;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Adapters.MicroscopeAdapters;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability.Preexisting;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class NavCamImageAvailableEventArgs : EventArgs
    {
        public string ImageFilename { get; set; }
    }

    public class XtNavCamManager : INavCamManager
    {
        #region private fields

        private const string PreviewLayerName = "Preview Layer";

        private readonly IImageDataService imageDataService;
        private XtAppSettings xtAppSettings;
        private IJobDirector jobDirector;
        private readonly string navCamDisplayName;
        #endregion

        #region Construction

        public XtNavCamManager(IImageDataService imageDataService,
            IJobDirector jobDirector,
            IMicroscopeManager microscopeManager,
            XtNavCamAcquisitionJobEngine jobEngine,
            XtAppSettings xtAppSettings)
        {
            this.imageDataService = imageDataService;
            this.jobDirector = jobDirector;
            this.xtAppSettings = xtAppSettings;

            // Subscribing here ties every image raised by this engine instance to this manager for
            // its lifetime.
            jobEngine.ImageAvailable += new EventHandler<NavCamImageAvailableEventArgs>(navcamEngine_ImageAvailable);
            // Computed once at construction, so a model value of "X" yields the display name "X
            // NavCam" for all later imports.
            navCamDisplayName = microscopeManager.MicroscopeModel + " NavCam";
        }
        #endregion

        #region INavCamManager Members
        /// <summary>
        /// Returns without waiting for acquisition; completion is observed only through
        /// NavCamImportBegin and NavCamImportEnd.
        /// </summary>
        public void GrabNavCamImageAsync()
        {
            NavCamAcquisitionJob job = new NavCamAcquisitionJob();
            this.jobDirector.PreemptJob(job);
        }
        #endregion

        #region Navcam Import events

        public event EventHandler NavCamImportBegin;

        /// <summary>
        /// Raises the <see cref="NavCamImportBegin"/> event.
        /// </summary>
        private void OnNavCamImportBegin()
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = NavCamImportBegin;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler NavCamImportEnd;

        /// <summary>
        /// Raises the <see cref="NavCamImportEnd"/> event.
        /// </summary>
        private void OnNavCamImportEnd()
        {
            EventHandler handler = NavCamImportEnd;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion

        #region private methods

        void navcamEngine_ImageAvailable(object sender, NavCamImageAvailableEventArgs e)
        {
            // Begin is raised inside the try, so even if a Begin handler or the import throws, the
            // finally still deletes the file and raises End, and the exception still propagates.
            try
            {
                OnNavCamImportBegin();
                //create a navcam overview layer and add the image to the layer

                imageDataService.AddNavigationImageToProject(e.ImageFilename, navCamDisplayName);
            }
            finally
            {
                System.IO.File.Delete(e.ImageFilename);
                OnNavCamImportEnd();
            }
        }
        #endregion
    }
}
