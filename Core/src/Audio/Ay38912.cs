/*
 * Holds sixteen sound-chip registers behind a select-then-access interface and derives, for three
 * channels, a frequency from each period pair and a volume gated by register 7.
 */
namespace Core.Audio
{
    public class Ay38912
    {
        private readonly byte[] _registers = new byte[16];
        private byte _selectedRegister;

        // Tabla de volumenes logarítmica del AY-3-8912
        private readonly float[] _volumeTable = new float[] {
            0, 0.0137f, 0.0205f, 0.0291f, 0.0423f, 0.0618f, 0.0847f, 0.1369f,
            0.1691f, 0.2647f, 0.3527f, 0.4499f, 0.5704f, 0.6873f, 0.8482f, 1.0f
        };

        /// <summary>
        /// Only the low four bits are kept, so selecting 0x1F addresses register 15.
        /// </summary>
        public void SelectRegister(byte register) => _selectedRegister = (byte)(register & 0x0F);
        public void WriteRegister(byte value) => _registers[_selectedRegister] = value;
        public byte ReadRegister() => _registers[_selectedRegister];

        // Obtiene la frecuencia calculada a partir de los registros
        private float GetFrequency(int registerLow, int registerHigh)
        {
            // Twelve-bit period from the low byte and the high register's low nibble: 0x01 and
            // 0x02 give 513.
            int period = _registers[registerLow] | ((_registers[registerHigh] & 0x0F) << 8);
            if (period == 0) return 0;

            // Period 513 gives 1773400 / 16 / 513, about 216 Hz.
            float clockHz = 1773400f / 16f;
            return clockHz / period;
        }

        private float GetVolume(int volumeRegister)
        {
            byte vol = _registers[volumeRegister];
            // Bit 4 set yields a fixed half level instead of the table.
            if ((vol & 0x10) != 0) return 0.5f;
            return _volumeTable[vol & 0x0F];
        }

        public float FreqA => GetFrequency(0, 1);
        public float FreqB => GetFrequency(2, 3);
        public float FreqC => GetFrequency(4, 5);

        public float VolA => (_registers[7] & 0x01) != 0 ? 0 : GetVolume(8);
        public float VolB => (_registers[7] & 0x02) != 0 ? 0 : GetVolume(9);
        public float VolC => (_registers[7] & 0x04) != 0 ? 0 : GetVolume(10);
    }
}
