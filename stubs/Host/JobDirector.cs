// Stand-in for the host application (Perseus): the job director. It queues jobs and starts the
// first queued job that a handed-in engine can serve and start; when that engine ends the job
// (Completed, Stopped or Error) it raises JobCompleted and QueuedJobsChanged and starts the next.
// An engine that ends a job before it is back to Idle takes no job until its StateChanged says Idle.
// An engine's CanStartChanged makes it try to start; an engine's Warning is asked through the
// message service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    public partial class JobDirector : IJobDirector
    {
        private readonly object sync = new object();
        private readonly IMessageService messages;
        private readonly List<IJobEngine> engines = new List<IJobEngine>();
        private readonly List<IJob> queue = new List<IJob>();
        private IJobEngine currentEngine;
        private IJob currentJob;
        private IJobEngine settling;
        private bool starting;

        public JobDirector(IMessageService messages) { this.messages = messages; }

        public event EventHandler<JobEventArgs> JobCompleted;
        public event EventHandler QueuedJobsChanged;

        /// <summary>The last exception an engine's Start or Error reported.</summary>
        public Exception LastError { get; private set; }

        public void AddJobEngine(IJobEngine engine)
        {
            lock (sync)
            {
                if (engines.Contains(engine)) return;
                engines.Add(engine);
            }
            engine.Completed += (o, e) => OnEngineEnded(engine, null);
            engine.Stopped += (o, e) => OnEngineEnded(engine, null);
            engine.Error += (o, e) => OnEngineEnded(engine, e.GetException());
            engine.CanStartChanged += (o, e) => TryStart();
            engine.StateChanged += (o, e) =>
            {
                lock (sync)
                {
                    if (engine != settling || engine.State != JobState.Idle) return;
                    settling = null;
                }
                TryStart();
            };
            engine.Warning += (o, e) =>
            {
                var answer = messages.ShowMessage(e.Message, "Warning", ShowMessageButtons.YesNo, ShowMessageImage.Warning);
                e.CanContinue = answer != ShowMessageResult.No && answer != ShowMessageResult.Cancel;
            };
        }

        public JobState State { get { lock (sync) return currentJob != null ? JobState.Running : JobState.Idle; } }

        public IJob CurrentJob { get { lock (sync) return currentJob; } }

        public IList<IJob> QueuedJobs { get { lock (sync) return queue.ToList().AsReadOnly(); } }

        public bool QueueJob(IJob job)
        {
            if (job == null) return false;
            lock (sync)
            {
                if (queue.Contains(job)) return false;
                queue.Add(job);
            }
            RaiseQueuedJobsChanged();
            return true;
        }

        /// <summary>Puts the job first in the queue and starts it when nothing runs.</summary>
        public void PreemptJob(IJob job)
        {
            lock (sync)
            {
                queue.Remove(job);
                int index = currentJob != null && queue.Contains(currentJob) ? 1 : 0;
                queue.Insert(Math.Min(index, queue.Count), job);
            }
            RaiseQueuedJobsChanged();
            TryStart();
        }

        /// <summary>Removes every waiting job; a running job stays until its engine ends it.</summary>
        public void ClearQueue()
        {
            lock (sync) queue.RemoveAll(j => j != currentJob);
            RaiseQueuedJobsChanged();
        }

        /// <summary>Starts the first queued job an engine can serve and start; true when one runs.</summary>
        public bool TryStart()
        {
            lock (sync)
            {
                if (currentJob != null || starting) return currentJob != null;
                starting = true;
            }
            try
            {
                while (true)
                {
                    IJob job = null;
                    IJobEngine engine = null;
                    lock (sync)
                    {
                        foreach (var queued in queue)
                        {
                            engine = engines.FirstOrDefault(e => e != settling && e.CanServeJob(queued) && e.CanStart);
                            if (engine != null) { job = queued; break; }
                        }
                        if (job == null) return false;
                        currentJob = job;
                        currentEngine = engine;
                    }
                    try
                    {
                        engine.Start(job);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[job director] " + job.DisplayName + " could not start: " + ex.Message);
                        LastError = ex;
                        lock (sync)
                        {
                            queue.Remove(job);
                            currentJob = null;
                            currentEngine = null;
                        }
                        RaiseQueuedJobsChanged();
                        continue;
                    }
                    lock (sync)
                    {
                        if (currentJob != null) return true;
                    }
                    // The engine ended the job inside Start: go on with the next one.
                }
            }
            finally
            {
                lock (sync) starting = false;
            }
        }

        private void OnEngineEnded(IJobEngine engine, Exception error)
        {
            IJob job;
            bool startNext;
            lock (sync)
            {
                if (engine != currentEngine || currentJob == null) return;
                job = currentJob;
                queue.Remove(job);
                currentJob = null;
                currentEngine = null;
                if (engine.State != JobState.Idle) settling = engine;
                startNext = !starting;
            }
            if (error != null) LastError = error;
            var handler = JobCompleted;
            if (handler != null) handler(this, new JobEventArgs(job));
            RaiseQueuedJobsChanged();
            if (startNext) TryStart();
        }

        private void RaiseQueuedJobsChanged()
        {
            var handler = QueuedJobsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
