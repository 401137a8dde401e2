/*
 * Drives the microscope through the alignment of one holder's fiducials and builds an updated
 * holder calibration from settings the user changed on the instrument. OnStartHolderWork records
 * the beam type, HFW and stage position and clears per-holder state. For each fiducial,
 * PrepareFiducialAcquisition layers the parameters and sets up the microscope, and
 * AcquireFiducialImage saves an image and compares the live settings with those applied. Changes
 * found go into a changeset that the holder's later fiducials start from. OnFinishHolderWork
 * restores the recorded state and returns the new calibration, or null.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Common.Metadata;
using Rendario.Applications.SAL;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;
using Rendario.Applications.Perseus.Common.Manager;
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
  public class XtHolderAlignService : IHolderAcquisition
  {
    internal const BeamType DefaultBeamType = BeamType.Sem;

    private readonly IPluginDescriptor pluginDescriptor;

    private IServiceFactory serviceFactory;
    private IXtMicroscopeManager microscopeManager;

    private string currentActivityDescription = "";

    private XtFiducialParameters fiducialParameters;
    private XtFiducialParameters currentCalibratedFiducialParameters;
    private XtFiducialParameters calibratedFiducialParametersChangeset;

    private BeamType originalBeamType;
    private Rendario.Types.Length originalHfw;
    private Position? originalPosition;

    private IHolderDefinition holderDefinition;
    private IHolderDefinition holderCalibration;
    private IHolderDefinition newHolderCalibration;

    public XtHolderAlignService(IXtMicroscopeManager microscopeManager, IServiceFactory serviceFactory, IPluginDescriptor pluginDescriptor)
    {
      this.pluginDescriptor = pluginDescriptor;
      this.microscopeManager = microscopeManager;
      this.serviceFactory = serviceFactory;
    }

    public Guid PluginGuid
    {
      get { return pluginDescriptor.PluginGuid; }
    }

    /// <summary>
    /// False when there is no manager or it is not connected.
    /// </summary>
    public bool CanAlign
    {
      get { return microscopeManager != null && microscopeManager.IsConnected; }
    }

    public string CurrentActivityDescription
    {
      get
      {
        return currentActivityDescription;
      }
      set
      {
        if (currentActivityDescription != value)
        {
          currentActivityDescription = value;
          if (CurrentActivityChanged != null)
          {
            CurrentActivityChanged(this, new Base.Types.EventArgs<string>(currentActivityDescription));
          }
        }
      }
    }

    public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<string>> CurrentActivityChanged;

    /// <summary>
    /// The new calibration and the changeset are cleared so nothing from an earlier holder carries
    /// over. Beam type, the current field-of-view width under that beam and the stage position are
    /// recorded for OnFinishHolderWork to restore.
    /// </summary>
    public void OnStartHolderWork(IHolderInfo holderInfo, IHolderDefinition holderDefinition, IHolderDefinition holderCalibration, bool noStagePositioning, object lockKey)
    {
      this.holderDefinition = holderDefinition;
      this.holderCalibration = holderCalibration;
      newHolderCalibration = null;

      originalBeamType = microscopeManager.CurrentBeamType;
      originalHfw = microscopeManager.GetCurrentFov(originalBeamType).Width.ToRendarioType();
      originalPosition = microscopeManager.CurrentStagePosition;

      calibratedFiducialParametersChangeset = null;
    }

    public void PrepareFiducialAcquisition(IHolderInfo holderInfo, IFiducialInfo fiducial, Position? position, object definedAcquisitionParameters, object calibratedAcquisitionParameters, bool moveStage, bool setParameters, object lockKey)
    {
      fiducialParameters = PrepareMicroscopeParameters(fiducial, definedAcquisitionParameters, calibratedAcquisitionParameters);
      if (fiducialParameters != null)
      {
        if (fiducialParameters.AcquisitionParameters != null)
        {
          // This is null when OnFinishHolderWork has cleared it and OnStartHolderWork has not run
          // since. The width is then taken under the fiducial's beam type rather than the original
          // one.
          if (originalHfw == null)
          {
            originalHfw = microscopeManager.GetCurrentFov(fiducialParameters.AcquisitionParameters.BeamType.Value).Width.ToRendarioType();
          }

          microscopeManager.CurrentBeamType = fiducialParameters.AcquisitionParameters.BeamType.Value;

          if (moveStage && position != null)
          {
            CurrentActivityDescription = string.Format("Moving to: {0}", fiducial.Name);
            Position newPosition;
            // Without stage rotation only X and Y of the fiducial position are passed on.
            if (!microscopeManager.CanRotateStage)
            {
              newPosition = new Position(position.Value.X, position.Value.Y);
            }
            else
            {
              newPosition = position.Value;
            }

            microscopeManager.MoveTo(lockKey, newPosition);
          }

          // Order: continuous scanning, the parameters, then beam on, so that auto
          // contrast/brightness below runs last on the configured beam.
          if (setParameters)
          {
            microscopeManager.SetScanningMode(lockKey, fiducialParameters.AcquisitionParameters.BeamType.Value, ScanMode.Continuous);

            microscopeManager.ApplyAcquisitionParameters(lockKey, fiducialParameters.AcquisitionParameters);

            microscopeManager.TurnBeam(lockKey, fiducialParameters.AcquisitionParameters.BeamType.Value, true);

            if (fiducialParameters.AcquisitionParameters.AutoContrastBrightnessEnabled == true)
            {
              microscopeManager.RunAutoContrastBrightness(lockKey, fiducialParameters.AcquisitionParameters.BeamType.Value);
              // The gain offset is applied only in this branch, after the automatic run; with auto
              // contrast/brightness off it is ignored.
              if (fiducialParameters.GainOffset != null)
              {
                microscopeManager.AdjustGain(fiducialParameters.GainOffset.Value, fiducialParameters.AcquisitionParameters.BeamType.Value);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Uses whichever beam is current and compares against the parameters stored by the last
    /// PrepareFiducialAcquisition, so it must follow that call for the same fiducial.
    /// </summary>
    public IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holderInfo, IFiducialInfo fiducial, object lockKey)
    {
      BeamType beamType = microscopeManager.CurrentBeamType;
      microscopeManager.SetScanningMode(lockKey, beamType, ScanMode.Continuous);
      AdornedImage adornedImage = microscopeManager.GrabImage(lockKey);
      FovRectangle fovRect = microscopeManager.GetCurrentFov(beamType);
      ScanResolution scanResolution = microscopeManager.GetScanResolution(beamType);
      // Pixel size is the field of view divided by the scan resolution on each axis. For example,
      // a 100 µm wide field at 1024 pixels gives about 97.7 nm per pixel.
      SizeLength pixelSize = new SizeLength(fovRect.Width.ToRendarioType() / scanResolution.Width, fovRect.Height.ToRendarioType() / scanResolution.Height);

      // The temp file is named after the fiducial GUID, so acquiring the same fiducial again
      // replaces the earlier file. The returned info holds only the path, and the image is
      // disposed once saved.
      string tempImagePath = Path.Combine(Path.GetTempPath(), "Fiducial_" + fiducial.FiducialGuid.ToString());
      if (File.Exists(tempImagePath))
      {
        File.Delete(tempImagePath);
      }

      AdornedImageIO.Save(tempImagePath, adornedImage);
      adornedImage.Dispose();

      // Null when nothing changed; then no calibration entry is made and the returned info carries
      // null parameters.
      var newParameters = ScanChangedAcquisitionParameters();
      BuildNewCalibration(fiducial, newParameters);

      return new AcquisitionInfo(tempImagePath, newParameters, microscopeManager.CurrentStagePosition, fovRect, scanResolution.Width, scanResolution.Height, pixelSize);
    }

    /// <summary>
    /// Returns the calibration built during this holder's acquisitions, or null if no fiducial
    /// showed changed settings.
    /// </summary>
    public IHolderDefinition OnFinishHolderWork(IHolderInfo holderInfo, object lockKey)
    {
      microscopeManager.CurrentBeamType = originalBeamType;

      // Without stage rotation only X and Y are sent, as when preparing a fiducial.
      if (originalPosition != null)
      {
        Position position = microscopeManager.CanRotateStage ? new Position(originalPosition.Value.X, originalPosition.Value.Y, originalPosition.Value.Z, originalPosition.Value.R) : new Position(originalPosition.Value.X, originalPosition.Value.Y);
        microscopeManager.MoveTo(lockKey, position);
      }

      if (originalHfw != null)
      {
        microscopeManager.SetHfw(lockKey, originalBeamType, originalHfw);
      }

      // Clearing these lets a later PrepareFiducialAcquisition without a new start record its own
      // HFW.
      originalHfw = null;
      originalPosition = null;

      return newHolderCalibration;
    }

    public string GetPrepareDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
    {
      return "Please prepare microscope. Adjust microscope settings and optimize the image.";
    }

    public string GetFailedDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
    {
      return "You may need to adjust microscope settings and optimize the image to find the fiducial.";
    }

    /// <summary>
    /// Layers the parameters to apply, each CopyFrom on top of the previous result: the default
    /// beam type, the holder definition, the stored calibration, then changes already seen for this
    /// holder. Arguments that are not XtFiducialParameters become null through as, and CopyFrom
    /// ignores null. The calibrated input is kept for ScanChangedAcquisitionParameters.
    /// </summary>
    private XtFiducialParameters PrepareMicroscopeParameters(IFiducialInfo fiducial, object definedParameters, object calibratedParameters)
    {
      var parameters = new XtFiducialParameters();
      parameters.AcquisitionParameters.BeamType = DefaultBeamType;
      parameters.CopyFrom(definedParameters as XtFiducialParameters);

      currentCalibratedFiducialParameters = calibratedParameters as XtFiducialParameters;
      parameters.CopyFrom(currentCalibratedFiducialParameters);
      parameters.CopyFrom(calibratedFiducialParametersChangeset);

      return parameters;
    }

    private XtFiducialParameters ScanChangedAcquisitionParameters()
    {
      if (fiducialParameters == null || fiducialParameters.AcquisitionParameters == null)
      {
        return null;
      }

      // Reads back each value that was applied and keeps those the user changed on the microscope
      // since; the holder's later fiducials get them through the changeset.
      XtAcquisitionParameters applied = fiducialParameters.AcquisitionParameters;
      BeamType beamType = applied.BeamType ?? microscopeManager.CurrentBeamType;
      var changes = XtFiducialParameters.CreateEmpty();
      XtAcquisitionParameters changed = changes.AcquisitionParameters;
      Rendario.Types.Length hfw = microscopeManager.GetHfw(beamType);
      // Only parameters that were actually applied (non-null) are compared. A read-back value that
      // differs by more than IsSame's tolerance goes into the changes.
      if (applied.Hfw != null && !IsSame(applied.Hfw.GetValue(LinearUnit.Meters), hfw.GetValue(LinearUnit.Meters)))
      {
        changed.Hfw = hfw;
      }

      Dwell dwellTime = microscopeManager.GetDwellTime(beamType);
      if (applied.DwellTime != null && !IsSame(applied.DwellTime.GetValue(TimeUnit.Seconds), dwellTime.GetValue(TimeUnit.Seconds)))
      {
        changed.DwellTime = dwellTime;
      }

      ScanResolution scanResolution = microscopeManager.GetScanResolution(beamType);
      // Resolution is compared after passing the applied value through FindNearestResolution with
      // the beam's available resolutions, not directly.
      if (applied.ScanResolution != null && !XtMicroscopeManager.FindNearestResolution(applied.ScanResolution.Value, microscopeManager.GetAvailableResolutions(beamType)).Equals(scanResolution))
      {
        changed.ScanResolution = scanResolution;
      }

      Volt highVoltage = microscopeManager.GetBeamHighVoltage(beamType);
      if (applied.BeamHighVoltage != null && !IsSame(applied.BeamHighVoltage.GetValue(VoltUnit.Volts), highVoltage.GetValue(VoltUnit.Volts)))
      {
        changed.BeamHighVoltage = highVoltage;
      }

      Ampere beamCurrent = microscopeManager.GetBeamCurrent(beamType);
      if (applied.BeamCurrent != null && !IsSame(applied.BeamCurrent.GetValue(AmpereUnit.Ampere), beamCurrent.GetValue(AmpereUnit.Ampere)))
      {
        changed.BeamCurrent = beamCurrent;
      }

      if (changed.Hfw == null && changed.DwellTime == null && changed.ScanResolution == null && changed.BeamHighVoltage == null && changed.BeamCurrent == null)
      {
        return null;
      }

      // Created on the first change in a holder run and merged into on each later one.
      if (calibratedFiducialParametersChangeset == null)
      {
        calibratedFiducialParametersChangeset = XtFiducialParameters.CreateEmpty();
      }

      calibratedFiducialParametersChangeset.CopyFrom(changes);

      // The fiducial's calibration: its earlier calibration with this holder's changes on top.
      var calibrated = XtFiducialParameters.CreateEmpty();
      calibrated.CopyFrom(currentCalibratedFiducialParameters);
      calibrated.CopyFrom(calibratedFiducialParametersChangeset);
      return calibrated;
    }

    /// <summary>
    /// Relative tolerance of one part in 10^9 of the larger magnitude. For example, 1e-4 and
    /// 1.00000000005e-4 differ by 5e-15, which is under the bound of 1e-13, so they are equal. Two
    /// zeros are equal, but zero against any non-zero value is a change.
    /// </summary>
    private static bool IsSame(double appliedValue, double actualValue)
    {
      return Math.Abs(appliedValue - actualValue) <= 1e-9 * Math.Max(Math.Abs(appliedValue), Math.Abs(actualValue));
    }

    private void BuildNewCalibration(IFiducialInfo fiducial, XtFiducialParameters calibratedParameters)
    {
      if (calibratedParameters != null)
      {
        // Created on the first fiducial that has changes, from the calibration given at the start,
        // so the result stays null when nothing changed.
        if (newHolderCalibration == null)
        {
          newHolderCalibration = new XtHolderDefinition(holderCalibration);
        }

        var fiducialDefinition = new XtFiducialDefinition(fiducial, calibratedParameters.CreateCopy());
        // Remove then Add replaces an earlier entry for the same fiducial GUID, for example when
        // that fiducial is acquired again.
        newHolderCalibration.FiducialDefinitions.Remove(fiducial.FiducialGuid);
        newHolderCalibration.FiducialDefinitions.Add(fiducial.FiducialGuid, fiducialDefinition);
      }
    }
  }
}
