// Stand-in for the host application (Perseus): the base class of simple job engines. Start runs
// AcquireCurrentJob on a worker thread, keeps the state and raises Completed, Stopped or Error.
using System;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Base
{
    public abstract partial class JobEngineBase : IJobEngine
    {
        private readonly object sync = new object();
        private bool canStart;
        private JobState state;
        private double progress;
        private string currentActivityDescription = string.Empty;

        public abstract Guid EngineGuid { get; }
        public abstract bool CanServeJob(IJob job);
        /// <summary>The engine's work for CurrentJob; runs on a worker thread.</summary>
        protected abstract void AcquireCurrentJob();

        public IJob CurrentJob { get; private set; }
        public virtual bool SupportsStop { get { return true; } }
        /// <summary>Set by Stop; AcquireCurrentJob may look at it to end early.</summary>
        protected bool StopRequested { get; private set; }

        public bool CanStart
        {
            get { return canStart; }
            protected set { if (canStart != value) { canStart = value; Raise(CanStartChanged); } }
        }

        public JobState State
        {
            get { return state; }
            protected set { if (state != value) { state = value; Raise(StateChanged); } }
        }

        public double Progress
        {
            get { return progress; }
            protected set { if (progress != value) { progress = value; Raise(ProgressChanged); } }
        }

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            protected set
            {
                if (currentActivityDescription != value) { currentActivityDescription = value; Raise(CurrentActivityDescriptionChanged); }
            }
        }

        public event EventHandler CanStartChanged;
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Stopped;
        public event EventHandler Completed;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler<ErrorEventArgs> Error;

        public virtual void Start(IJob job)
        {
            if (job == null || !CanServeJob(job)) throw new ArgumentException("Wrong job type.");
            lock (sync)
            {
                if (State != JobState.Idle) throw new NotSupportedException("The engine is busy.");
                State = JobState.Running;
            }
            CurrentJob = job;
            StopRequested = false;
            Progress = 0;
            ThreadPool.QueueUserWorkItem(o => Run());
        }

        public virtual void Stop()
        {
            if (!SupportsStop) throw new NotSupportedException();
            StopRequested = true;
            if (State != JobState.Idle) State = JobState.Stopping;
        }

        private void Run()
        {
            try
            {
                AcquireCurrentJob();
            }
            catch (Exception ex)
            {
                Rendario.Logging.Log.WriteException("Job failed: " + ex.Message, "InternalError", GetType().Name, ex);
                State = JobState.Idle;
                var handler = Error;
                if (handler != null) handler(this, new ErrorEventArgs(ex));
                return;
            }
            if (StopRequested)
            {
                State = JobState.Idle;
                Raise(Stopped);
                return;
            }
            Progress = 1;
            State = JobState.Idle;
            Raise(Completed);
        }

        /// <summary>Asks the listeners whether to go on; true when nobody listens.</summary>
        protected bool OnWarning(string message)
        {
            var handler = Warning;
            if (handler == null) return true;
            var args = new WarningEventArgs(message);
            handler(this, args);
            return args.CanContinue;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
