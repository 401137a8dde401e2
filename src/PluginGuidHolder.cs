/*
 * Holds one fixed GUID that JobRequestHandler compares with each tile layer's plug-in GUID.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("{4563C25C-A20C-4290-A421-DDE35F58692C}");
    }
}
