// Stand-in for the host application (Perseus): jobs, job engines and the job director.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Applications.Perseus
{
    /// <summary>A unit of work the job director queues and hands to an engine.</summary>
    public partial interface IJob
    {
        Guid Guid { get; }
        string DisplayName { get; }
        bool UsesMicroscope { get; }
        long DataSpaceNeeded { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public enum JobState
    {
        Idle, Starting, Running, Active, Stopping
    }

    /// <summary>A job that works on one tile layer.</summary>
    public partial interface ITileLayerJob : IJob
    {
        Guid TileLayerGuid { get; }
    }

    public partial interface IAcquisitionJob : ITileLayerJob
    {
    }

    public partial interface ITilePreviewJob : IAcquisitionJob
    {
        IList<System.Drawing.Point> Tiles { get; }
    }

    public partial interface IPreviewJob : IJob
    {
    }

    /// <summary>The host's job for a navigation-camera snapshot.</summary>
    public partial class NavCamAcquisitionJob : IJob
    {
        private readonly Guid guid = Guid.NewGuid();
        public Guid Guid { get { return guid; } }
        public string DisplayName { get { return "NavCam snapshot"; } }
        public bool UsesMicroscope { get { return true; } }
        public long DataSpaceNeeded { get; set; }
    }

    public partial class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job) { Job = job; }
        public IJob Job { get; private set; }
    }

    /// <summary>Asks whether a job may go on; handlers set CanContinue (true unless declined).</summary>
    public partial class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
            CanContinue = true;
        }

        public string Message { get; private set; }
        public bool CanContinue { get; set; }
    }

    public partial interface IJobEngine
    {
        Guid EngineGuid { get; }
        bool CanServeJob(IJob job);
        IJob CurrentJob { get; }
        bool CanStart { get; }
        event EventHandler CanStartChanged;
        void Start(IJob job);
        void Stop();
        bool SupportsStop { get; }
        JobState State { get; }
        event EventHandler StateChanged;
        double Progress { get; }
        event EventHandler ProgressChanged;
        event EventHandler Stopped;
        event EventHandler Completed;
        string CurrentActivityDescription { get; }
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler<WarningEventArgs> Warning;
        event EventHandler<ErrorEventArgs> Error;
    }

    public partial interface IJobDirector
    {
        /// <summary>Hands an engine to the director (the plug-in's start does this).</summary>
        void AddJobEngine(IJobEngine engine);
        JobState State { get; }
        IJob CurrentJob { get; }
        /// <summary>A snapshot of the queue; the running job stays in it until it ends.</summary>
        IList<IJob> QueuedJobs { get; }
        bool QueueJob(IJob job);
        void PreemptJob(IJob job);
        bool TryStart();
        void ClearQueue();
        event EventHandler<JobEventArgs> JobCompleted;
        event EventHandler QueuedJobsChanged;
    }
}
