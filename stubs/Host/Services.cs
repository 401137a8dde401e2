// Stand-in for the host application (Perseus): its services as plain working classes
// (service factory, locks, configuration, messages, disk space, dispatcher, acquisition requests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>Holds the host's services by interface type.</summary>
    public partial class ServiceFactory : IServiceFactory
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service) where T : class
        {
            lock (services) services[typeof(T)] = service;
        }

        public T GetService<T>() where T : class
        {
            lock (services)
            {
                object service;
                if (!services.TryGetValue(typeof(T), out service))
                    throw new InvalidOperationException("The host offers no service " + typeof(T).Name + ".");
                return (T)service;
            }
        }

        /// <summary>A factory holding every stand-in service, working on the given project folder.</summary>
        public static ServiceFactory CreateStandIn(string projectFolder)
        {
            var factory = new ServiceFactory();
            var configuration = new ConfigurationProvider(projectFolder);
            var layers = new LayersManagerService();
            factory.Register<IConfigurationProvider>(configuration);
            factory.Register<ISystemLockService>(new SystemLockService());
            factory.Register<ILayerLockService>(new LayerLockService());
            var messages = new MessageService();
            factory.Register<IJobDirector>(new JobDirector(messages));
            factory.Register<ILayersManagerService>(layers);
            factory.Register<IImageDataService>(new ImageDataService(configuration, layers));
            factory.Register<IMessageService>(messages);
            factory.Register<IApplicationService>(new ApplicationService(configuration));
            factory.Register<IDispatcherService>(new DispatcherService());
            factory.Register<IAcquisitionRequestService>(new AcquisitionRequestService());
            return factory;
        }
    }

    /// <summary>One owner key at a time; the owner may lock again (nested), others get LockedException.</summary>
    public partial class SystemLockService : ISystemLockService
    {
        private readonly object sync = new object();
        private object owner;
        private int depth;

        public event EventHandler IsLockedChanged;

        public bool IsLocked { get { lock (sync) return depth > 0; } }

        public bool IsLockedBy(object key)
        {
            lock (sync) return depth > 0 && Equals(owner, key);
        }

        public IDisposable Lock(object key)
        {
            bool first;
            lock (sync)
            {
                if (depth > 0 && !Equals(owner, key))
                    throw new LockedException("The system is locked by " + owner + ".");
                owner = key;
                depth++;
                first = depth == 1;
            }
            if (first) RaiseChanged();
            return new Releaser(() => Release(key));
        }

        private void Release(object key)
        {
            bool last;
            lock (sync)
            {
                if (depth == 0 || !Equals(owner, key)) return;
                depth--;
                last = depth == 0;
                if (last) owner = null;
            }
            if (last) RaiseChanged();
        }

        private void RaiseChanged()
        {
            var handler = IsLockedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    /// <summary>Runs an action once, on the first Dispose.</summary>
    internal sealed class Releaser : IDisposable
    {
        private Action release;
        public Releaser(Action release) { this.release = release; }

        public void Dispose()
        {
            var action = Interlocked.Exchange(ref release, null);
            if (action != null) action();
        }
    }

    /// <summary>An exclusive lock per layer guid.</summary>
    public partial class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public ILayerLock this[Guid layerGuid]
        {
            get
            {
                lock (locks)
                {
                    LayerLock layerLock;
                    if (!locks.TryGetValue(layerGuid, out layerLock))
                        locks[layerGuid] = layerLock = new LayerLock();
                    return layerLock;
                }
            }
        }

        private sealed class LayerLock : ILayerLock
        {
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

            public bool IsLocked { get { return semaphore.CurrentCount == 0; } }

            public IDisposable WaitForLock(TimeSpan timeout)
            {
                if (!semaphore.Wait(timeout))
                    throw new TimeoutException("The layer stays locked.");
                return new Releaser(() => semaphore.Release());
            }
        }
    }

    /// <summary>Keeps the project folder and each layer's plug-in data (by plug-in and layer guid).</summary>
    public partial class ConfigurationProvider : IConfigurationProvider
    {
        private readonly Dictionary<Tuple<Guid, Guid>, object> layerData = new Dictionary<Tuple<Guid, Guid>, object>();

        public ConfigurationProvider(string projectFolder)
        {
            ProjectFolder = Path.GetFullPath(projectFolder);
            Directory.CreateDirectory(ProjectFolder);
        }

        public string ProjectFolder { get; private set; }

        public virtual string GetPluginProjectFolder(Guid pluginGuid)
        {
            return Directory.CreateDirectory(Path.Combine(ProjectFolder, "Plugins", pluginGuid.ToString())).FullName;
        }

        public virtual void StoreLayerData(Guid pluginGuid, string fileSystemLocation, ITileLayer layer, object data)
        {
            lock (layerData) layerData[Tuple.Create(pluginGuid, layer.Guid)] = data;
        }

        public virtual object GetLayerData(Guid pluginGuid, Guid layerGuid)
        {
            object data;
            lock (layerData) layerData.TryGetValue(Tuple.Create(pluginGuid, layerGuid), out data);
            return data;
        }
    }

    /// <summary>A message the message service was asked to show, with the answer it gave.</summary>
    public partial class ShownMessage
    {
        public string Message { get; set; }
        public string Caption { get; set; }
        public ShowMessageButtons Buttons { get; set; }
        public ShowMessageImage Image { get; set; }
        public ShowMessageResult Result { get; set; }
    }

    /// <summary>Records each message and answers with <see cref="Answer"/> (set by the host's part).</summary>
    public partial class MessageService : IMessageService
    {
        private readonly List<ShownMessage> messages = new List<ShownMessage>();

        public MessageService() { Answer = ShowMessageResult.OK; }

        public ShowMessageResult Answer { get; set; }

        public IList<ShownMessage> Messages { get { lock (messages) return messages.ToList(); } }

        public ShowMessageResult ShowMessage(string message, string caption)
        {
            return ShowMessage(message, caption, ShowMessageButtons.OK, ShowMessageImage.Information);
        }

        public ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image)
        {
            var shown = new ShownMessage { Message = message, Caption = caption, Buttons = buttons, Image = image, Result = Answer };
            lock (messages) messages.Add(shown);
            Console.Error.WriteLine("[message] " + caption + ": " + message);
            return shown.Result;
        }
    }

    /// <summary>Free space of the drive (mount) holding the project folder.</summary>
    public partial class ApplicationService : IApplicationService
    {
        private readonly IConfigurationProvider configuration;

        public ApplicationService(IConfigurationProvider configuration) { this.configuration = configuration; }

        public long GetAvailableDiskSpace()
        {
            string folder = Path.GetFullPath(configuration.ProjectFolder);
            DriveInfo best = null;
            foreach (var drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                bool contains = folder.StartsWith(root, StringComparison.Ordinal)
                    && (root.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder.Length == root.Length
                        || folder[root.Length] == Path.DirectorySeparatorChar);
                if (contains && drive.IsReady && (best == null || root.Length > best.RootDirectory.FullName.Length))
                    best = drive;
            }
            if (best == null) best = new DriveInfo(Path.GetPathRoot(folder));
            return best.AvailableFreeSpace;
        }
    }

    /// <summary>Runs each action at once on the calling thread, one at a time.</summary>
    public partial class DispatcherService : IDispatcherService
    {
        private readonly object sync = new object();

        public void Invoke(Action action)
        {
            lock (sync) action();
        }
    }

    public partial class AcquisitionRequestService : IAcquisitionRequestService
    {
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<IEnumerable<Guid>>> AcquisitionRequested;

        public void RequestAcquisition(IEnumerable<Guid> layerGuids)
        {
            var handler = AcquisitionRequested;
            if (handler != null)
                handler(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<IEnumerable<Guid>>(layerGuids.ToList()));
        }
    }
}
