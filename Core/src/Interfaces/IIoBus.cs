namespace Core.Interfaces
{
    /// <summary>
    /// Contrato puro para el bus de entrada/salida de la máquina Spectrum.
    /// </summary>
    public interface IIoBus
    {
        /// <summary>
        /// Ports are full 16-bit values, not just the low byte.
        /// </summary>
        byte Read(ushort port);
        void Write(ushort port, byte value);
    }
}
