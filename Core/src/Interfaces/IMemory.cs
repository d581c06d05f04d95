namespace Core.Interfaces
{
    /// <summary>
    /// Contrato puro para el mapa de memoria de la máquina Spectrum.
    /// </summary>
    public interface IMemory
    {
        /// <summary>
        /// A ushort address spans the whole 64K address space.
        /// </summary>
        byte Read(ushort address);
        void Write(ushort address, byte value);

        void CleanRAMData();
    }
}
