// Stand-in for the host application (Perseus): sample holders, their fiducials and holder alignment.
using System;
using System.Collections.Generic;
using System.IO;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public partial interface IHolderInfo
    {
        Guid HolderGuid { get; }
        string Name { get; }
    }

    public partial interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
        string Name { get; }
    }

    /// <summary>A fiducial of a holder definition: where it is and how to image it.</summary>
    public partial interface IFiducialDefinition : IFiducialInfo
    {
        BasePosition? StagePosition { get; }
        object AcquisitionParameters { get; }
    }

    /// <summary>A holder definition (or calibration): its parameters and fiducials by guid.</summary>
    public partial interface IHolderDefinition : IHolderInfo
    {
        object AcquisitionParameters { get; }
        IDictionary<Guid, IFiducialDefinition> FiducialDefinitions { get; }
    }

    public partial interface IHolderProvider
    {
        /// <summary>Every holder read from the plug-in's holder folder.</summary>
        IList<IHolderDefinition> GetHolderDefinitions();
        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string filePath);
        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream);
        void SaveHolderDefinition(IHolderInfo holderInfo, string filePath);
        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, string filePath);
        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, Stream stream);
    }

    public partial interface IFiducialAcquisitionInfo
    {
        string ImagePath { get; }
        object AcquisitionParameters { get; }
        BasePosition StagePosition { get; }
        Rendario.Applications.Perseus.Base.Types.FovRectangle Fov { get; }
        int PixelWidth { get; }
        int PixelHeight { get; }
        Rendario.Types.SizeLength PixelSize { get; }
    }

    /// <summary>The plug-in's part of holder alignment: prepare, image each fiducial, finish.</summary>
    public partial interface IHolderAcquisition
    {
        Guid PluginGuid { get; }
        bool CanAlign { get; }
        string CurrentActivityDescription { get; }
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<string>> CurrentActivityChanged;
        void OnStartHolderWork(IHolderInfo holderInfo, IHolderDefinition holderDefinition, IHolderDefinition holderCalibration, bool noStagePositioning, object lockKey);
        void PrepareFiducialAcquisition(IHolderInfo holderInfo, IFiducialInfo fiducial, BasePosition? position, object definedAcquisitionParameters, object calibratedAcquisitionParameters, bool moveStage, bool setParameters, object lockKey);
        IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holderInfo, IFiducialInfo fiducial, object lockKey);
        IHolderDefinition OnFinishHolderWork(IHolderInfo holderInfo, object lockKey);
        string GetPrepareDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo);
        string GetFailedDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo);
    }
}
