// Stand-in for the host application (Perseus): the services the host offers its plug-ins.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Thrown when the system is locked by another key.</summary>
    public partial class LockedException : Exception
    {
        public LockedException() : base("The system is locked by another owner.") { }
        public LockedException(string message) : base(message) { }
    }

    public partial interface ISystemLockService
    {
        /// <summary>Locks the system for the key; the same key may nest, another key gets LockedException.</summary>
        IDisposable Lock(object key);
        bool IsLocked { get; }
        bool IsLockedBy(object key);
        event EventHandler IsLockedChanged;
    }

    public partial interface ILayerLock
    {
        /// <summary>Waits for the layer's exclusive lock; throws TimeoutException when it does not come.</summary>
        IDisposable WaitForLock(TimeSpan timeout);
        bool IsLocked { get; }
    }

    public partial interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    public partial interface IImageDataService
    {
        void TileStarted(Guid layerGuid, int row, int column);
        void TileAcquired(string fileName, Guid layerGuid, int row, int column, int plane, int channel, int timeFrame,
                          bool keepSourceFile, IDictionary<string, string> metadata);
        void TileFinished(Guid layerGuid, int row, int column);
        bool HasTileImage(Guid layerGuid, int row, int column, int plane, int channel, int timeFrame);
        void AddPreviewImageToProject(string fileName, PreviewGroupDescriptor group, BasePosition position, BaseLength hfw);
        void AddNavigationImageToProject(string fileName, string displayName);
    }

    public partial class LayerDataSize
    {
        public long Acquired { get; set; }
        public long Total { get; set; }
    }

    /// <summary>A value that may arrive later; ValueChanged tells when it did.</summary>
    public partial class AsyncValue<T>
    {
        private T value;
        public bool HasValue { get; private set; }
        public event EventHandler ValueChanged;
        public T GetValue() { return value; }

        public void SetValue(T newValue)
        {
            value = newValue;
            HasValue = true;
            var handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public partial class DiskSpace
    {
        public DiskSpace(long spaceNeeded, long availableSpace, long dataSize)
        {
            SpaceNeeded = spaceNeeded;
            AvailableSpace = availableSpace;
            DataSize = dataSize;
        }

        public long SpaceNeeded { get; private set; }
        public long AvailableSpace { get; private set; }
        public long DataSize { get; private set; }
    }

    public partial interface ILayersManagerService
    {
        /// <summary>Hands a plug-in's tile layer manager to the host (the plug-in's start does this).</summary>
        void AddTileLayerManager(ITileLayerManager tileLayerManager);
        IEnumerable<ILayer> GetAllLayers();
        ILayer FindLayer(Guid layerGuid);
        void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size);
    }

    public partial interface IConfigurationProvider
    {
        string ProjectFolder { get; }
        string GetPluginProjectFolder(Guid pluginGuid);
        void StoreLayerData(Guid pluginGuid, string fileSystemLocation, ITileLayer layer, object data);
        object GetLayerData(Guid pluginGuid, Guid layerGuid);
    }

    public enum ShowMessageButtons { OK, OKCancel, YesNo, YesNoCancel }

    public enum ShowMessageImage { None, Information, Warning, Error, Question }

    public enum ShowMessageResult { None, OK, Cancel, Yes, No }

    public partial interface IMessageService
    {
        ShowMessageResult ShowMessage(string message, string caption);
        ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image);
    }

    public partial interface IApplicationService
    {
        /// <summary>Free bytes on the drive of the project folder.</summary>
        long GetAvailableDiskSpace();
    }

    public partial interface IDispatcherService
    {
        void Invoke(Action action);
    }

    public partial interface IAcquisitionRequestService
    {
        void RequestAcquisition(IEnumerable<Guid> layerGuids);
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<IEnumerable<Guid>>> AcquisitionRequested;
    }
}
