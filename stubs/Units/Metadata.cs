// Stand-in for the host's metadata enums (Rendario.Common.Metadata): the beam types and the vacuum modes.
namespace Rendario.Common.Metadata
{
    /// <summary>The beams a microscope can have. ElectronBeam/Sem, IonBeam and IR are other names of the same values.</summary>
    public enum BeamType
    {
        None = 0,
        Electron = 1,
        Ion = 2,
        Infrared = 3,
        Optical = 4,
        ElectronBeam = Electron,
        Sem = Electron,
        IonBeam = Ion,
        IR = Infrared,
    }

    /// <summary>The vacuum modes of the chamber.</summary>
    public enum VacuumMode
    {
        HighVacuum = 1,
        LoadLock = 2,
    }
}
