/*
 * Decodes Z80 port reads and writes. Even ports reach the ULA side: keyboard rows, the tape EAR
 * input, the border and the beeper. Other bit patterns reach the Kempston joystick, the AY chip
 * registers and the MemoryBus paging latches. Each check tests only some address bits, so many
 * addresses alias each port.
 */
using Core.Audio;
using Core.Interfaces;
using Core.Memory;

namespace Core.Io
{
    public class IO_Bus : IIoBus
    {
        private MemoryBus _memory;

        public Ay38912 AyChip { get; private set; } = new Ay38912();

        /// <summary>
        /// One byte per half-row, all bits set at start. ReadPort ANDs in every row whose select
        /// bit is clear in the port's high byte, so a cleared bit here reads back as 0.
        /// </summary>
        public byte[] KeyboardRows = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        public byte KempstonState { get; set; } = 0x00;

        /// <summary>
        /// Holds 0 to 7, taken from bits 0-2 of the last even-port write.
        /// </summary>
        public byte BorderColourIndex { get; set; } = 7; // Default white border
        public bool BeeperState { get; private set; } = false;

        public IO_Bus(TapManager tapManager, MemoryBus memoryBus)
        {
            _tapManager = tapManager;
            _memory = memoryBus;
        }


        /// <summary>
        /// Field initializers run before the constructor body, so the TapManager passed to the
        /// constructor replaces this default instance.
        /// </summary>
        private TapManager _tapManager = new TapManager();

        public byte Read(ushort port) => ReadPort(port);
        public void Write(ushort port, byte value) => WritePort(port, value);

        public byte ReadPort(ushort portAddress)
        {
            if ((portAddress & 0x01) == 0) // ULA Port (0xFE)
            {
                // Several rows can be selected at once: port 0x7EFE has high byte 0x7E, with bits
                // 0 and 7 clear, so rows 0 and 7 are ANDed together.
                byte highByte = (byte)(portAddress >> 8);
                byte result = 0xFF;

                // Scan keyboard matrix
                if ((highByte & 0x01) == 0) result &= KeyboardRows[0];
                if ((highByte & 0x02) == 0) result &= KeyboardRows[1];
                if ((highByte & 0x04) == 0) result &= KeyboardRows[2];
                if ((highByte & 0x08) == 0) result &= KeyboardRows[3];
                if ((highByte & 0x10) == 0) result &= KeyboardRows[4];
                if ((highByte & 0x20) == 0) result &= KeyboardRows[5];
                if ((highByte & 0x40) == 0) result &= KeyboardRows[6];
                if ((highByte & 0x80) == 0) result &= KeyboardRows[7];

                // 1. Tape EAR Bit (Bit 6)
                // The EAR line is read directly from the Tape Deck
                if (_tapManager.EarBit)
                {
                    result = (byte)(result | 0x40);
                }
                else
                {
                    result = (byte)(result & 0xBF);
                }

                // Bit 5 and 7 are high on 48K
                return (byte)(result | 0xA0);
            }
            // Reached only for odd ports, because every even port has already returned above.
            if ((portAddress & 0xFF) == 0x1F) // Kempston Joystick
            {
                return KempstonState;
            }
            // For example, 0xFFFD & 0xC002 is 0xC000, which returns the register chosen by the
            // last select write.
            if ((portAddress & 0xC002) == 0xC000) // Read AY Register Port
            {
                return AyChip.ReadRegister();
            }

            // Unmatched ports read as 0xFF.
            return 0xFF;
        }

        public void WritePort(ushort portAddress, byte portValue)
        {
            if ((portAddress & 0x01) == 0) // ULA Port
            {
                // Bits 0-2: Border Color
                BorderColourIndex = (byte)(portValue & 0x07);

                // Bit 3: MIC Output (ignored for basic tape emulation)
                // Bit 4: Speaker (Beeper)
                BeeperState = (portValue & 0x10) != 0;

            }
            // These checks run whatever the ULA branch did, so an even address that matches a mask
            // both sets the border and pages. 0x7FFD & 0xC002 is 0x4000 and 0x1FFD & 0xF002 is
            // 0x1000, and each alias passes the canonical port number on.
            if ((portAddress & 0xC002) == 0x4000)
            {
                _memory.HandlePaging(0x7FFD, portValue);
            }
            else if ((portAddress & 0xF002) == 0x1000)
            {
                _memory.HandlePaging(0x1FFD, portValue);
            }

            // 0xFFFD selects an AY register and 0xBFFD (masked to 0x8000) writes to it, so a
            // register write needs a select first.
            if ((portAddress & 0xC002) == 0xC000)
            {
                AyChip.SelectRegister(portValue);
            }
            else if ((portAddress & 0xC002) == 0x8000)
            {
                AyChip.WriteRegister(portValue);
            }
        }
    }
}
