namespace Core.Interfaces
{
    /// <summary>
    /// Contrato puro para dispositivos de audio.
    /// </summary>
    public interface IAudioDevice
    {
        /// <summary>
        /// Each sample carries the beeper level plus three AY frequency and volume pairs.
        /// </summary>
        void AddSample(bool isHigh, float freqA, float volA, float freqB, float volB, float freqC, float volC);
    }
}
