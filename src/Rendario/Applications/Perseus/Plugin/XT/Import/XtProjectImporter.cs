/*
 * Turns a tile layer that still carries legacy XT acquisition parameters into a layer owned by
 * this plugin. CanImport accepts only a TileLayer that has no plugin GUID yet and whose legacy
 * parameters are XtAcquisitionParameters. Import repeats that check, copies the legacy values into
 * a fresh parameter object, and hands them with an adapter over the layer to the configuration
 * provider. It then clears the legacy field and stamps the plugin GUID. GetResolvedType maps one
 * specific type name and namespace onto XtAcquisitionParameters.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.XT.Manager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;

namespace Rendario.Applications.Perseus.Plugin.XT.Import
{
    public class XtProjectImporter: IProjectImporter, IPluginDescriptor
    {
        /// <summary>
        /// Source of PluginGuid; this class does not hold its own GUID.
        /// </summary>
        private IPluginDescriptor pluginDescriptor;
        private IConfigurationProvider configurationProvider;

        public XtProjectImporter(IConfigurationProvider configurationProvider, IPluginDescriptor pluginDescriptor)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.configurationProvider = configurationProvider;
        }

        public bool CanImport(object item)
        {
            TileLayer layer = item as TileLayer;
            if (layer == null)
                return false;

            // Already imported, do not attempt.
            if (layer.PluginGuid != Guid.Empty)
                return false;

            // The type pattern also returns false when the legacy parameters are null.
            return layer.CompatibilityAcquisitionParameters is XtAcquisitionParameters;
        }

        public bool Import(object item, string fileSystemLocation)
        {
            if (!CanImport(item))
                return false;

            TileLayer layerItem = item as TileLayer;

            // The new parameters start empty and are filled field by field, so any field not
            // copied below keeps its default.
            var newParameters = new Manager.XtAcquisitionParameters();
            XtAcquisitionParameters oldParameters = (XtAcquisitionParameters)layerItem.CompatibilityAcquisitionParameters;
            if (oldParameters != null)
            {
                newParameters.Hfw = oldParameters.Hfw;
                newParameters.AutoContrastBrightnessEnabled = oldParameters.AutoContrastBrightnessEnabled;
                newParameters.BeamCurrent = oldParameters.BeamCurrent;
                newParameters.BeamHighVoltage = oldParameters.BeamHighVoltage;
                newParameters.BeamStigmation = oldParameters.BeamStigmation;
                newParameters.BeamTiltCorrection = oldParameters.BeamTiltCorrection;
                newParameters.BeamType = oldParameters.BeamType;
                newParameters.DwellTime = oldParameters.DwellTime;
                newParameters.FixedWorkingDistance = oldParameters.FixedWorkingDistance;
                newParameters.LineIntegration = oldParameters.LineIntegration;
                newParameters.ScanInterlacing = oldParameters.ScanInterlacing;
                newParameters.WorkingDistanceOption = oldParameters.WorkingDistanceOption;
                // The interpolation data is cloned, so the stored parameters do not share that
                // object with the legacy parameters that are cleared below.
                newParameters.WdInterpolationData = oldParameters.WdInterpolationData != null ? (WdInterpolationData)oldParameters.WdInterpolationData.Clone() : null;
                newParameters.NumberOfFrames = oldParameters.NumberOfFrames;
                newParameters.ScanResolution = oldParameters.ScanResolution;
                newParameters.LensMode = oldParameters.LensMode;
                newParameters.DetectorSettings = oldParameters.DetectorSettings;
            }

            // Every channel of the imported layer treats zero as transparent from now on.
            foreach (ChannelDefinition def in layerItem.ChannelDefinitions)
                def.ZeroIsTransparent = true;

            // The data is stored under this plugin's GUID and the given file-system location
            // before the layer itself is changed.
            configurationProvider.StoreLayerData(
                PluginGuid,
                fileSystemLocation,
                Adapters.CreateAdapter(layerItem),
                newParameters
            );

            // Clearing the legacy parameters and setting PluginGuid makes CanImport return false
            // for this layer, so a second Import call returns false without storing anything.
            layerItem.CompatibilityAcquisitionParameters = null;
            layerItem.PluginGuid = PluginGuid;

            return true;
        }

        public Type GetResolvedType(string typeName, string typeNamespace, Type declaredType)
        {
            // Only the name XtAcquisitionParameters in a namespace ending with the
            // MicroscopeManager suffix is redirected; every other name yields null.
            if (typeName == "XtAcquisitionParameters" && typeNamespace.EndsWith("Rendario.Applications.Perseus.MicroscopeManager"))
                return typeof(XtAcquisitionParameters);
            return null;
        }

        public Guid PluginGuid
        {
            get { return pluginDescriptor.PluginGuid; }
        }
    }
}
