// Replaces the tile acquisition library's service client (RENDARIO.Applications.GenericInterface):
// the real one hands the tile set to an acquisition service; this plain stand-in runs the same
// SAL engine in the process.
using System;
using Rendario.TileAcquisition.SalEngine;

namespace RENDARIO.Applications.GenericInterface
{
    /// <summary>The acquisition-service client: the SAL engine, plus Dispose that ends a running acquisition.</summary>
    public partial class ServiceTileAcquisition : TileAcquisitionSalEngine, IDisposable
    {
        public void Dispose()
        {
            if (IsRunning) Stop();
        }
    }
}
