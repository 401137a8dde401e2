/*
 * Rebuilds a tile layer's channel definitions from the acquisition parameters so that the channel
 * names and zero transparency match what will be acquired. RefreshChannels stops early once the
 * layer holds acquired tiles, clears the channels, and then takes one of three paths. A GDI
 * acquisition gets a single channel named from the GDI parameters. With no enabled quads, a single
 * channel is named after the beam's detector settings. Otherwise each enabled quad gets one
 * channel, in quad order. A definition that already exists at an index is updated in place, and a
 * missing one is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Metadata;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    /// <summary>
    /// Contains some static miscellaneous functions
    /// </summary>
    public static class XtUtils
    {
        /// <summary>
        /// Updates the channels in the tile grid view to reflect the acquisition parameters.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>true if the channel list changes</returns>
        public static bool RefreshChannels(ITileLayer tileLayer, XtAcquisitionParameters parameters, IXtMicroscopeManager microscopeManager)
        {
            // Returning false here leaves every existing channel untouched.
            if (tileLayer.HasAcquiredTiles)
                return false;   // can't change the channels if we've already captured images.

            tileLayer.ClearChannels();
            // A null beam type in the parameters falls back to the manager's current beam, so the
            // detector lookups below follow whichever beam is active.
            var beamType = parameters.BeamType != null ? parameters.BeamType.Value : microscopeManager.CurrentBeamType;
            var detectors = new List<Tuple<int, SAL.Detector>>();
            // Only enabled quads are kept, each paired with its QuadIndex so that a null detector
            // can later be looked up per quad.
            foreach (var quad in parameters.Quads)
            {
                if (quad.Enabled)
                    detectors.Add(new Tuple<int, SAL.Detector>(quad.QuadIndex, quad.Detector));
            }

            // The channel range follows the layer's pixel depth: 16 bits gives 0 to 65535, and any
            // other depth gives 0 to 255.
            var minEntry = tileLayer.PixelFormat.BitsPerPixel == 16 ? (ushort)0 : (byte)0;
            var maxEntry = tileLayer.PixelFormat.BitsPerPixel == 16 ? ushort.MaxValue : byte.MaxValue;

            if (parameters.AcquisitionType == AcquisitionType.Gdi)
            {
                if (tileLayer.ChannelDefinitions.Count == 0)
                {
                    var channelDefinition = tileLayer.CreateChannel(minEntry, maxEntry);
                    channelDefinition.DisplayName = parameters.GdiParameters.Name;
                    // GDI channels keep zero visible, unlike the detector channels below.
                    channelDefinition.ZeroIsTransparent = false;
                    tileLayer.AddChannel(channelDefinition);
                }
                else
                {
                    tileLayer.ChannelDefinitions[0].DisplayName = parameters.GdiParameters.Name;
                    tileLayer.ChannelDefinitions[0].ZeroIsTransparent = false;
                }
            }
            else if (detectors.Count == 0) // then we're just using the detector settings that the scan engine will use.
            {
                if (tileLayer.ChannelDefinitions.Count == 0)
                {
                    var channelDefinition = tileLayer.CreateChannel(minEntry, maxEntry);
                    channelDefinition.DisplayName = microscopeManager.GetDetectorSettings(beamType).DisplayName();
                    channelDefinition.ZeroIsTransparent = true;
                    tileLayer.AddChannel(channelDefinition);
                }
                else
                {
                    tileLayer.ChannelDefinitions[0].DisplayName = microscopeManager.GetDetectorSettings(beamType).DisplayName();
                    tileLayer.ChannelDefinitions[0].ZeroIsTransparent = true;
                }
            }
            else
            {
                // Channel i maps to the i-th enabled quad, not to the quad index. For example, if
                // quads 0 and 2 are enabled, they fill channels 0 and 1.
                for (var i = 0; i < detectors.Count; i++)
                {
                    var det = detectors[i];
                    var displayName = det.Item2 != null ? 
                        det.Item2.DisplayName() : 
                        microscopeManager.GetDetectorSettings(beamType, det.Item1).DisplayName();
                    // Index i does not exist yet, so a channel is appended. Because the loop runs
                    // in order, the new channel lands at index i.
                    if (tileLayer.ChannelDefinitions.Count < i + 1)
                    {
                        var channelDefinition = tileLayer.CreateChannel(minEntry, maxEntry);
                        channelDefinition.DisplayName = displayName;
                        channelDefinition.ZeroIsTransparent = true;
                        tileLayer.AddChannel(channelDefinition);
                    }
                    else
                    {
                        tileLayer.ChannelDefinitions[i].DisplayName = displayName;
                        tileLayer.ChannelDefinitions[i].ZeroIsTransparent = true;
                    }
                }
            }

            // Reports true whenever the channels were rewritten, even if the names came out the
            // same.
            return true;
        }
    }
}
