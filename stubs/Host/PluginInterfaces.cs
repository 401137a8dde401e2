// Stand-in for the host application (Perseus): the plug-in contract, the microscope manager
// interfaces the host sees and the value and event types they carry.
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Common.Types;
using Rendario.Applications.Perseus.Project;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>The host's plug-in entry point: the host hands over its services once.</summary>
    public partial interface IPlugin
    {
        void Initialize(IServiceFactory serviceFactory);
    }

    public partial interface IServiceFactory
    {
        T GetService<T>() where T : class;
    }

    public partial interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    /// <summary>Marker of a plug-in's acquisition parameter object.</summary>
    public partial interface IAcquisitionParameters
    {
    }

    [Flags]
    public enum StageAxisMask
    {
        None = 0, X = 1, Y = 2, Z = 4, XYZ = X | Y | Z, R = 8, AT = 16, BT = 32
    }

    public enum MicroscopeConnectionState
    {
        Disconnected, Connecting, Connected
    }

    public enum MicroscopeMessageSeverity
    {
        Information, Warning, Error
    }

    /// <summary>A status line the microscope manager shows in the host.</summary>
    public partial class MicroscopeMessage
    {
        public MicroscopeMessage(MicroscopeMessageSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public MicroscopeMessageSeverity Severity { get; private set; }
        public string Message { get; private set; }
        public override string ToString() { return Severity + ": " + Message; }
    }

    public partial class HfwChangedEventArgs : EventArgs
    {
        public HfwChangedEventArgs(BaseLength hfw) { Hfw = hfw; }
        public BaseLength Hfw { get; private set; }
    }

    public partial class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(BasePosition position) { Position = position; }
        public BasePosition Position { get; private set; }
    }

    public partial interface IMicroscopeManager
    {
        bool IsConnected { get; }
        event EventHandler IsConnectedChanged;
        MicroscopeConnectionState ConnectionState { get; }
        event EventHandler ConnectionStateChanged;
        string MicroscopeModel { get; }
        Version MicroscopeVersion { get; }
        MicroscopePlatform MicroscopePlatform { get; }
        bool SubTileSupported { get; }
        bool SparseTileSetsSupported { get; }
        ObservableCollection<MicroscopeMessage> StatusList { get; }

        BasePosition CurrentStagePosition { get; }
        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;
        void MoveTo(object key, BasePosition position);
        void MoveToAsync(object key, BasePosition position);
        void SetPositionCorrection(BaseLength x, BaseLength y);
        void GetPositionCorrection(out BaseLength x, out BaseLength y);
        bool IsStageRotationSupported { get; }
        bool CanRotateStage { get; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> CanRotateStageChanged;

        BaseLength Hfw { get; }
        event EventHandler<HfwChangedEventArgs> HfwChanged;

        string GrabImage(object key, IAcquisitionParameters acquisitionParameters);
        string GrabImage(object key, BasePosition stagePosition, IAcquisitionParameters acquisitionParameters);
        void ApplyAcquisitionParameters(object key, IAcquisitionParameters parameterObject);
        void ApplyTileSetDefinition(object key, ITileLayer tileLayer);
        bool CanApplyTileSetDefinition(ITileLayer tileLayer);
        void ApplyMicroscopeSettings(ITileLayer tileLayer);
        void ExecuteSleepActions();
    }

    public partial interface IStageDiameterGeometry
    {
        BaseLength StageDiameter { get; }
        event EventHandler StageGeometryChanged;
        IFovRectangle CurrentFov { get; }
    }

    public partial interface IPreview
    {
        bool PreviewHereWithHfwSupported { get; }
        IAcquisitionParameters CreatePreviewParameters(BaseLength? hfw);
    }

    public partial interface IScanRotation
    {
        BaseAngle ScanRotationAngle { get; set; }
        event EventHandler ScanRotationAngleChanged;
        bool IsScanRotationSupported { get; }
        bool CanSetScanRotation { get; }
        event EventHandler CanSetScanRotationChanged;
        BaseAngle ScanRotationAnglePrecision { get; }
        Rendario.Applications.Perseus.Base.Types.Limits<BaseAngle> ScanRotationLimits { get; }
        event EventHandler ScanRotationLimitsChanged;
    }

    public partial interface IStagePrecision
    {
        bool IsStageMoving { get; }
        event EventHandler IsStageMovingChanged;
        BaseLength? XPrecision { get; }
        BaseLength? YPrecision { get; }
        BaseLength? ZPrecision { get; }
        BaseAngle? ATPrecision { get; }
        BaseAngle? BTPrecision { get; }
        BaseAngle? RPrecision { get; }
    }

    /// <summary>One live frame: raw pixels with their size, stride and depth.</summary>
    public partial class NewFrameAvailableEventArgs : EventArgs
    {
        public Size PixelSize { get; set; }
        public byte[] Buffer { get; set; }
        public int Stride { get; set; }
        public int PixelDepth { get; set; }
    }

    public partial interface ILiveImagingSource
    {
        bool IsRunning { get; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> IsRunningChanged;
        event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;
        void Start();
        void Stop();

        BaseLength Focus { get; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<BaseLength>> FocusChanged;
        Rendario.Applications.Perseus.Base.Types.Limits<BaseLength> FocusLimits { get; set; }
        IList<BaseLength> FocusStepChoices { get; set; }
        BaseLength FocusStep { get; set; }
        void StepFocusUp();
        void StepFocusDown();
        void AutoFocus();

        double MinPixelFloat { get; set; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> MinPixelFloatChanged;
        double MaxPixelFloat { get; set; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> MaxPixelFloatChanged;
        double Gamma { get; set; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> GammaChanged;
        double DefaultGamma { get; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> DefaultGammaChanged;
        void MoveWithinImage(Point pixel);
    }

    public partial interface IProjectImporter
    {
        bool CanImport(object item);
        bool Import(object item, string fileSystemLocation);
        Type GetResolvedType(string typeName, string typeNamespace, Type declaredType);
    }
}

namespace Rendario.Applications.Perseus.Common.Types
{
    /// <summary>The area the beam currently scans.</summary>
    public partial interface IFovRectangle
    {
        BaseLength Width { get; }
        BaseLength Height { get; }
    }
}
