/*
 * Runs preview jobs on the XT microscope. Each job pauses live imaging, optionally moves the stage
 * and sets the field width, zeroes the beam shift, and grabs one image into a temp file. It then
 * restores the field width and live imaging and adds the file to the project in an electron or ion
 * preview group. Each setting is taken from the job first, then from the first preview-settings
 * entry for the beam, then from a built-in or current microscope value. CanStart follows the
 * connection and system-lock events.
 */
using System;
using System.IO;
using Rendario.Logging;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Base.Utilities;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Common.Manager.Properties;
using Rendario.Applications.Perseus.Common.ViewModels.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.XT.Interoperability;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Metadata;
using Rendario.Applications.SAL;
using Rendario.Types;
using Rendario.Applications.SAL.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public class XtPreviewJobEngine : JobEngineBase
    {
        /// <summary>
        /// Reported as EngineGuid to identify this engine.
        /// </summary>
        public static readonly Guid Guid = new Guid("{D9530D83-100F-4A08-AE17-3C127237D6C3}");

        /// <summary>
        /// The fixed GUIDs keep each preview group identifiable across projects;
        /// GetPreviewGroupDescriptor picks between the two by beam type.
        /// </summary>
        public static readonly PreviewGroupDescriptor ElectronPreviewGroupDescriptor =
            new PreviewGroupDescriptor(new Guid("{4ACDD246-DDD7-4C22-9052-9C2DA307493F}"), "Electron Preview Images");

        public static readonly PreviewGroupDescriptor IonPreviewGroupDescriptor =
            new PreviewGroupDescriptor(new Guid("{21D08B04-F53F-4AA7-BA13-0D7BC788F4DE}"), "Ion Preview Images");

        private readonly IXtMicroscopeManager microscopeManager;
        private readonly XtAppSettings xtAppSettings;
        /// <summary>
        /// Read once from the static XtMicroscopeManager.SalMicroscope when the engine is built.
        /// </summary>
        private readonly IMicroscope salMicroscope;
        private readonly ISystemLockService systemLockService;
        private readonly IImageDataService imageDataService;

        /// <summary>
        /// Holds the data source paused by PushActiveDataSource. It is null when nothing was
        /// acquiring, so PopActiveDataSource has nothing to restart.
        /// </summary>
        private IImageDataSource activeDataSource;
        /// <summary>
        /// Field width read right after the last grab, before the previous width is restored. It is
        /// what GetHfw passes when the preview is added.
        /// </summary>
        private Base.Types.Length lastHfw;

        public override Guid EngineGuid { get { return Guid; } }

        public XtPreviewJobEngine(IMicroscopeManager microscopeManager, XtAppSettings xtAppSettings,
                                  IServiceFactory serviceFactory)
        {
            this.xtAppSettings = xtAppSettings;
            this.microscopeManager = microscopeManager as IXtMicroscopeManager;

            salMicroscope = XtMicroscopeManager.SalMicroscope;

            systemLockService = serviceFactory.GetService<ISystemLockService>();
            imageDataService = serviceFactory.GetService<IImageDataService>();

            // Both handlers recompute CanStart, so locking the system or losing the connection
            // disables starting at once.
            systemLockService.IsLockedChanged += (o, e) => UpdateCanStart();
            microscopeManager.IsConnectedChanged += (o, e) => UpdateCanStart();

            // Need to get the correct initial state.
            UpdateCanStart();
        }

        private void UpdateCanStart()
        {
            // Starting is allowed only when the microscope is connected and the system is not
            // locked.
            CanStart = microscopeManager.IsConnected && !systemLockService.IsLocked;
        }

        /// <summary>
        /// This is null when the current job is not an XtPreviewJob.
        /// </summary>
        private XtPreviewJob PreviewJob { get { return CurrentJob as XtPreviewJob; } }

        public BeamType PreviewBeamType
        {
            get
            {
                // A beam type set on the job overrides the microscope's current beam.
                // AcquireCurrentJob applies the same rule.
                XtAcquisitionParameters acqusitionParameters = PreviewJob.AcquisitionParameters;

                if (acqusitionParameters.BeamType != null)
                    return (BeamType)acqusitionParameters.BeamType;
                return microscopeManager.CurrentBeamType;
            }
        }

        public void PushActiveDataSource()
        {
            // Get active data source.
            activeDataSource = salMicroscope.Imaging.ImageDataSourceManager.GetActiveImageDataSource();

            // If the active data source is not acquiring then ignore this current data source.
            if (activeDataSource.GetState() != ImageDataSourceState.ImageDataSourceAcquiring)
            {
                // A source that is not acquiring is forgotten, so PopActiveDataSource will not
                // start something that was idle.
                activeDataSource = null;
                return;
            }

            // Stop acquiring on the active data source.
            activeDataSource.StopAcquiring();
        }

        public void PopActiveDataSource()
        {
            if (activeDataSource != null)
                activeDataSource.StartAcquiring();
        }

        /// <summary>
        /// The order matters. Live imaging is paused before any stage, field-width or beam-shift
        /// change, and it resumes only after the field width is restored. Both steps also run when
        /// the grab or save throws.
        /// </summary>
        protected override void AcquireCurrentJob()
        {
            CurrentActivityDescription = "Acquiring preview...";
            // GetTempFileName creates an empty file and returns its path; the saved image
            // overwrites it.
            var fileName = Path.GetTempFileName();

            PushActiveDataSource();

            var acqusitionParameters = PreviewJob.AcquisitionParameters;
            BeamType beam = microscopeManager.CurrentBeamType;

            if (acqusitionParameters.BeamType != null)
                beam = (BeamType)acqusitionParameters.BeamType;

            if (PreviewJob.StagePosition != null)
            {
                // The sight position for the chosen beam is ensured before the stage moves.
                microscopeManager.EnsureSightPosition(beam);
                microscopeManager.MoveTo(this, (Base.Types.Position)PreviewJob.StagePosition);
            }

            // This stays null unless the job sets a field width, so the finally block restores the
            // width only when it was changed here.
            Length currentHfw = null;
            if (acqusitionParameters.Hfw != null)
            {
                currentHfw = microscopeManager.GetCurrentFov(beam).Width.ToRendarioType();
                microscopeManager.SetHfw(this, beam, acqusitionParameters.Hfw);
            }

            // Beam shift is zeroed for the grab and is not restored afterwards.
            microscopeManager.SetBeamShift(this, beam, new SizeLength(0, 0, LinearUnit.Meters));

            // retrieve settings
            XtAcquisitionParameters previewDefinition = new XtAcquisitionParameters();
            // The first configured preview entry for this beam wins. If none matches,
            // previewDefinition stays empty and the defaults below apply.
            foreach (XtAcquisitionParameters currentPreview in xtAppSettings.PreviewSettings)
            {
                if (currentPreview.BeamType == beam)
                {
                    previewDefinition = currentPreview;
                    break;
                }
            }

            // Fallback when neither the job nor the matching preview entry gives a resolution.
            ScanResolution resolution = new ScanResolution(1024, 884);
            if (acqusitionParameters.ScanResolution != null)
                resolution = (ScanResolution)acqusitionParameters.ScanResolution;
            else if (previewDefinition.ScanResolution != null)
                resolution = (ScanResolution)previewDefinition.ScanResolution;
            // Dwell starts from the microscope's current value for the beam, then the job or
            // preview entry may replace it.
            Dwell dwell = microscopeManager.GetDwellTime(beam);

            if (acqusitionParameters.DwellTime != null)
                dwell = acqusitionParameters.DwellTime;
            else if (previewDefinition.DwellTime != null)
                dwell = previewDefinition.DwellTime;
            // Example: job NumberOfFrames 4 gives 4 frames; job null and preview entry 2 gives 2;
            // both null gives 1.
            uint numberOfFrames = 1;
            if(acqusitionParameters.NumberOfFrames != null)
            {
                numberOfFrames = (uint)((int)acqusitionParameters.NumberOfFrames);
            }
            else if(previewDefinition.NumberOfFrames != null)
            {
                numberOfFrames = (uint)((int)previewDefinition.NumberOfFrames);
            }
            try
            {
                // The grabbed image is disposed once it is saved to the temp file.
                using (var image = microscopeManager.GrabImage(this, beam,
                                                               resolution,
                                                               dwell, numberOfFrames))
                    AdornedImageIO.Save(fileName, image);

                // Capture image fov.
                lastHfw = microscopeManager.Hfw;
            }
            finally
            {
                // Runs even when the grab or save throws, so the operator's field width comes back
                // before live imaging restarts.
                if (currentHfw != null)
                    microscopeManager.SetHfw(this, beam, currentHfw);

                // Restart the previously acquiring data source.
                PopActiveDataSource();
            }

            // The preview is added after the field width is restored. Its position is read from
            // the stage at that moment, and its field width is the one captured at the grab.
            if (!string.IsNullOrEmpty(fileName))
                imageDataService.AddPreviewImageToProject(fileName, GetPreviewGroupDescriptor(), GetPosition(), GetHfw());
        }

        /// <summary>
        /// A running preview cannot be stopped part way.
        /// </summary>
        public override bool SupportsStop
        {
            get { return false; }
        }

        protected PreviewGroupDescriptor GetPreviewGroupDescriptor()
        {
            return GetPreviewGroupDescriptor(PreviewBeamType);
        }

        protected Base.Types.Length GetHfw()
        {
            return lastHfw;
        }

        protected Base.Types.Position GetPosition()
        {
            return microscopeManager.CurrentStagePosition;
        }

        /// <summary>
        /// Only electron and ion beams have a preview group; any other beam type throws
        /// NotSupportedException.
        /// </summary>
        public static PreviewGroupDescriptor GetPreviewGroupDescriptor(BeamType beamType)
        {
            switch (beamType)
            {
                case BeamType.ElectronBeam:
                    return ElectronPreviewGroupDescriptor;

                case BeamType.IonBeam:
                    return IonPreviewGroupDescriptor;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// This engine serves exactly the jobs that PreviewJob can cast.
        /// </summary>
        public override bool CanServeJob(IJob job)
        {
            return job is XtPreviewJob;
        }
    }
}
