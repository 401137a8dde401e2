using System;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// This class monitors the job director and runs sleep mode every time after an acquisition is run.
    /// </summary>
    public class SleepModeWatcher
    {
        private readonly IJobDirector jobDirector;
        private readonly IXtMicroscopeManager microscopeManager;
        private readonly XtAppSettings xtAppSettings;
        /// <summary>
        /// Set when any acquisition job completes and cleared when sleep actions run.
        /// </summary>
        private bool acquisitionHasRun;
        private bool acquisitionEnqueued;
        
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="jobDirector"></param>
        /// <param name="microscopeManager"></param>
        public SleepModeWatcher(IJobDirector jobDirector, IXtMicroscopeManager microscopeManager, XtAppSettings xtAppSettings)
        {
            this.jobDirector = jobDirector;
            this.microscopeManager = microscopeManager;
            this.xtAppSettings = xtAppSettings;
            this.jobDirector.JobCompleted +=new EventHandler<JobEventArgs>(jobDirector_JobCompleted);
            this.jobDirector.QueuedJobsChanged +=new EventHandler(jobDirector_QueuedJobsChanged);
            // Seeded from the current queue so an acquisition already queued at construction
            // counts as present.
            this.acquisitionEnqueued = this.JobDirectorContainsAcquisition();
            this.acquisitionHasRun = false;
        }

        private void jobDirector_JobCompleted( object sender, JobEventArgs e )
        {
            // Checks IAcquisitionJob here, while the queue check uses XtAcquistionJobBase, so the
            // two tests can differ.
            if( e.Job is IAcquisitionJob )
            {
                acquisitionHasRun = true;
            }
        }

        private void jobDirector_QueuedJobsChanged( object sender, EventArgs e )
        {
            bool oldAcquisitionEnqueued = this.acquisitionEnqueued;
            this.acquisitionEnqueued = this.JobDirectorContainsAcquisition();
            // If the job director had an acquisition in it and it no longer has acquisitions and had run an asquisition*) then run sleep mode
            if( this.acquisitionHasRun && this.acquisitionEnqueued == false )
            //if the job director had an acquisition in it before
            //ref TFS Bug#20982, job completed event can come in for a DS imaging job before the acquisition
            //jos is removed from the queue, so we may still recieve false here.
            if (oldAcquisitionEnqueued)
            {
                // Cleared first so a repeated queue change cannot trigger sleep again until
                // another acquisition completes.
                this.acquisitionHasRun = false;
                this.microscopeManager.ExecuteSleepActions();
            }
        }
        /// <summary>
        /// Returns false for an empty queue.
        /// </summary>
        private bool JobDirectorContainsAcquisition()
        {
            foreach (IJob job in jobDirector.QueuedJobs)
            {
                if (job is XtAcquistionJobBase)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
