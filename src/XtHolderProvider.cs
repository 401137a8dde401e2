/*
 * Supplies XT holder definitions to the plugin host. The constructor reads the definitions folder
 * from a configuration file, and LoadHolderDefinition turns a definition path into an
 * XtHolderDefinition. The explicit interface members only forward to the inherited methods.
 * ReadAcquisitionParameters turns Parameter elements with Name and Value attributes into fiducial
 * parameters laid over a master set. It parses numbers with the invariant culture and stops at the
 * first bad or unknown entry.
 */
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Common;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Threading;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
  public class XtHolderProvider : PluginHolderProvider<XtHolderDefinition>, IHolderProvider, IPluginDescriptor
  {
    public XtHolderProvider(IPluginDescriptor pluginDescriptor)
    {
      this.pluginDescriptor = pluginDescriptor;
      LoadConfigs();
    }

    protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath)
    {
      return new XtHolderDefinition(holderDefinitionPath);
    }

    private void LoadConfigs()
    {
      // Opens the .config file beside the assembly that holds XtMicroscopeManager, not the host
      // executable's configuration.
      Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(XtMicroscopeManager).Assembly.Location);
      AppSettingsSection appSettings = (AppSettingsSection)config.GetSection("appSettings");

      string assemblyFolderPath = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
      string xtHoldersFolderPath = "XtHolders";
      if (appSettings.Settings["HolderDefinitionsFolderPath"] != null)
      {
        xtHoldersFolderPath = appSettings.Settings["HolderDefinitionsFolderPath"].Value;
      }

      // The folder defaults to XtHolders, resolved against the calling assembly's directory. A
      // rooted configured path is used as is, because Path.Combine drops the first part when the
      // second is rooted.
      holderDefinitionFolderPath = Path.Combine(assemblyFolderPath, xtHoldersFolderPath);
    }

    /// <summary>
    /// The explicit interface members pass their arguments unchanged to the inherited overloads.
    /// </summary>
    IHolderDefinition IHolderProvider.GetHolderDefinition(IHolderInfo holderInfo, string filePath)
    {
      return GetHolderDefinition(holderInfo, filePath);
    }

    IHolderDefinition IHolderProvider.GetHolderDefinition(IHolderInfo holderInfo, Stream stream)
    {
      return GetHolderDefinition(holderInfo, stream);
    }

    void IHolderProvider.SaveHolderDefinition(IHolderInfo holderInfo, string filePath)
    {
      SaveHolderDefinition(holderInfo, filePath);
    }

    void IHolderProvider.SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, string xsltFilePath)
    {
      SaveHolderDefinition(holderInfo, holderDefinition, xsltFilePath);
    }

    void IHolderProvider.SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, Stream stream)
    {
      SaveHolderDefinition(holderInfo, holderDefinition, stream);
    }

    Guid IPluginDescriptor.PluginGuid
    {
      get { return PluginGuid; }
    }

    /// <summary>
    /// Starts from a copy of masterParameters, so any parameter not listed keeps the master's
    /// value, and a null node returns that copy unchanged. If a name appears twice, the later
    /// Parameter wins.
    /// </summary>
    internal static XtFiducialParameters ReadAcquisitionParameters(XmlNode parametersNode, XtFiducialParameters masterParameters)
    {
      var parameters = new XtFiducialParameters();
      parameters.CopyFrom(masterParameters);
      XtAcquisitionParameters acqParameters = parameters.AcquisitionParameters;

      if (parametersNode != null)
      {
        CultureInfo savedCultureInfo = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
          XmlNodeList parameterNodes = parametersNode.SelectNodes("Parameter");
          foreach (XmlNode parameterNode in parameterNodes)
          {
            if (parametersNode.Attributes == null)
            {
              throw new Exception("No attributes defined for a parameter.");
            }

            // Missing Name or Value attributes throw outside the inner try, so those errors are
            // neither logged nor wrapped.
            if (parameterNode.Attributes["Name"] == null)
            {
              throw new Exception("Missing Name attribute of a parameter.");
            }
            string name = parameterNode.Attributes["Name"].Value;

            if (parameterNode.Attributes["Value"] == null)
            {
              throw new Exception(string.Format("Missing Value attribute of parameter {0}.", name));
            }
            string value = parameterNode.Attributes["Value"].Value;

            // An unknown name escapes as KeyNotFoundException. Any other failure, including the
            // bare exceptions thrown below for a bad beam type or resolution, is logged and
            // rethrown wrapped in a message naming the value and the parameter.
            try
            {
              switch (name)
              {
                case "GainOffset":
                  // GainOffset belongs to the fiducial parameters, unlike the others, which go to
                  // the acquisition parameters.
                  parameters.GainOffset = Convert.ToDouble(value);
                  break;

                case "Hfw":
                  acqParameters.Hfw = new Length(value);
                  break;

                case "BeamType":
                  BeamType beamType;
                  // Enum.TryParse is case-sensitive here and also accepts a numeric string.
                  if (!Enum.TryParse(value, out beamType))
                  {
                    throw new Exception();
                  }
                  acqParameters.BeamType = beamType;
                  break;

                case "NumberOfFrames":
                  acqParameters.NumberOfFrames = Convert.ToInt32(value);
                  break;

                case "DwellTime":
                  acqParameters.DwellTime = new Dwell(value);
                  break;

                case "ScanResolution":
                  // Splits on x or X: "1024x768" gives width 1024 and height 768. "1024" gives one
                  // part and is rejected, and parts past the second are ignored.
                  string[] resolutionArray = value.Split(new char[] { 'x', 'X' });
                  if (resolutionArray.Length < 2)
                  {
                    throw new Exception();
                  }
                  acqParameters.ScanResolution = new ScanResolution(Convert.ToInt32(resolutionArray[0]), Convert.ToInt32(resolutionArray[1]));
                  break;

                case "BeamHighVoltage":
                  acqParameters.BeamHighVoltage = new Volt(value);
                  break;

                case "BeamCurrent":
                  acqParameters.BeamCurrent = new Ampere(value);
                  break;

                case "AutoContrastBrightnessEnabled":
                  acqParameters.AutoContrastBrightnessEnabled = bool.Parse(value);
                  break;

                default:
                  throw new KeyNotFoundException(string.Format("Unknown or unsupported parameter '{0}.", name));
              }
            }
            catch (KeyNotFoundException)
            {
              throw;
            }
            catch (Exception ex)
            {
              string errorMessage = string.Format("Invalid specification '{0}' of parameter {1}.", value, name);
              Log.Write(errorMessage + " Error message: " + ex.Message, LogSeverity.Error, "Holder definition", "XtHolderProvider");
              throw new Exception(errorMessage, ex);
            }
          }
        }
        finally
        {
          Thread.CurrentThread.CurrentCulture = savedCultureInfo;
        }
      }
      return parameters;
    }
  }
}
