// Stand-in for the host's device layer (SAL): the retractable devices of the simulated microscope.
using System.Collections.Generic;
using Rendario.Applications.SAL.Infrastructure;

namespace Rendario.Applications.SAL.RetractableDevices
{
    public enum RetractableDeviceType { BSEBackscatter, STEMSegmentDetector, OpticalLMDevice, CCDCamera, EDSDetector }

    public partial class RetractableDeviceSystem
    {
        internal RetractableDeviceSystem() { RetractableDeviceManager = new RetractableDeviceManager(); }
        public RetractableDeviceManager RetractableDeviceManager { get; private set; }
    }

    /// <summary>Every device starts inserted; all of them can retract.</summary>
    public partial class RetractableDeviceManager
    {
        internal RetractableDeviceManager()
        {
            DeviceList = new List<RetractableDevice>();
            foreach (RetractableDeviceType type in System.Enum.GetValues(typeof(RetractableDeviceType)))
                DeviceList.Add(new RetractableDevice(type));
        }

        public List<RetractableDevice> DeviceList { get; private set; }
    }

    public partial class RetractableDevice
    {
        internal RetractableDevice(RetractableDeviceType type)
        {
            DeviceType = type;
            IsInserted = new SalProperty<bool>(true);
            CanRetract = new SalProperty<bool>(true);
        }

        public RetractableDeviceType DeviceType { get; private set; }
        public SalProperty<bool> IsInserted { get; private set; }
        /// <summary>True while the device is inserted.</summary>
        public SalProperty<bool> CanRetract { get; private set; }

        public void Retract()
        {
            IsInserted.ActualValue = false;
            CanRetract.ActualValue = false;
        }

        public void Insert()
        {
            IsInserted.ActualValue = true;
            CanRetract.ActualValue = true;
        }
    }
}
