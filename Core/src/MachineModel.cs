/*
 * Enumerates two machine models: a 48K Spectrum and a Spectrum +2A.
 */
namespace Core
{
    public enum MachineModel
    {
        Spectrum48K,
        SpectrumPlus2A
    }
}
