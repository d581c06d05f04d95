using Core.Interfaces;
using System;

namespace Core.Memory
{
    /// <summary>
    /// Maps the 64 KB address space onto four 16 KB slots. Slot 0 is ROM and slots 1–3 are RAM
    /// banks, unless the 0x1FFD special mode turns all four slots into RAM.
    /// </summary>
    public class MemoryBus : IMemory
    {
        // 8 banks of 16KB each.
        // Banks 0-7 map to standard 128K RAM.
        private readonly byte[][] _ramBanks = new byte[8][];

        // 5 banks of 16KB each for ROM (48K, 128K_0, 128K_1, Trainer, Plus2A)
        private readonly byte[][] _romBanks = new byte[5][];

        public byte Port7FFD => _port7FFD;
        public int CurrentRamBankSlot3 => _currentRamBankSlot3;

        private int _currentRamBankSlot3 = 0;
        private byte _port7FFD = 0;
        private byte _port1FFD = 0;
        private bool _pagingDisabled = false;

        // Type 48 is the 48K model (ROM index 4 in our _romBanks array).
        // Type 128 starts at ROM index 0.
        private int _currentRomBank = 4;

        public MemoryBus()
        {
            for (int i = 0; i < 8; i++)
                _ramBanks[i] = new byte[0x4000];

            for (int i = 0; i < 5; i++)
                _romBanks[i] = new byte[0x4000];
        }

        /// <summary>
        /// This also clears the paging lock, which is otherwise set once and only cleared here.
        /// </summary>
        public void ResetPaging(MachineModel model)
        {
            _pagingDisabled = false;
            _port7FFD = 0;
            _port1FFD = 0;
            _currentRamBankSlot3 = 0;

            if (model == MachineModel.Spectrum48K)
            {
                // 48K uses the dedicated 48K ROM slot (Index 4)
                _currentRomBank = 4;
            }
            else
            {
                // 128K models start at ROM index 0
                _currentRomBank = 0;
            }
        }

        public void HandlePaging(ushort port, byte value)
        {
            // If port 0x7FFD bit 5 was set, paging is locked until the machine is reset.
            if (_pagingDisabled || _currentRomBank == 4)
                return;

            if (port == 0x7FFD)
            {
                _port7FFD = value;
                // Bits 0–2 select the bank shown at 0xC000–0xFFFF, so the value is always in the
                // range 0–7.
                _currentRamBankSlot3 = value & 0x07;

                if ((value & 0x20) != 0)
                    _pagingDisabled = true; // Lock after 48K mode request
            }
            else if (port == 0x1FFD)
            {
                _port1FFD = value;
            }

            // Bit 4 of 0x7FFD selects the low ROM bit
            // Bit 2 of 0x1FFD selects the high ROM bit (+2A/+3)
            int rom0Bit = (_port7FFD >> 4) & 0x01;
            int rom1Bit = (_port1FFD >> 2) & 0x01;
            _currentRomBank = (rom1Bit << 1) | rom0Bit;
        }

        private int GetBankForSlot(int slot)
        {
            // Check Special All-RAM configurations (+2A/+3) first!
            if ((_port1FFD & 0x01) != 0)
            {
                int mode = (_port1FFD >> 1) & 0x03;
                switch (mode)
                {
                    case 0: // Banks 0, 1, 2, 3
                        switch (slot) { case 2: return 2; case 1: return 1; case 0: return 0; default: return 3; }

                    case 1: // Banks 4, 5, 6, 7
                        switch (slot) { case 2: return 6; case 1: return 5; case 0: return 4; default: return 7; }

                    case 2: // Banks 4, 5, 6, 3
                        switch (slot) { case 2: return 6; case 1: return 5; case 0: return 4; default: return 3; }

                    case 3: // Banks 4, 7, 6, 3
                        switch (slot) { case 2: return 6; case 1: return 7; case 0: return 4; default: return 3; }
                }
            }

            // Standard 128K paging mappings
            switch (slot)
            {
                case 1: return 5;                   // 0x4000 - 0x7FFF always maps Fixed Bank 5
                case 2: return 2;                   // 0x8000 - 0xBFFF always maps Fixed Bank 2
                case 3: return _currentRamBankSlot3; // 0xC000 - 0xFFFF maps switched bank (0-7)
                // Returning -1 tells Read and Write to use ROM instead of a RAM bank.
                default: return -1;                 // Slot 0 (0x0000 - 0x3FFF) reserved for ROM
            }
        }

        /// <summary>
        /// This returns the live bank array, so copying into it changes RAM directly without going
        /// through the mapping.
        /// </summary>
        public byte[] GetRamBank(int index) => _ramBanks[index];

        public byte Read(ushort address)
        {
            int slot = address >> 14;
            int offset = address & 0x3FFF;
            int bankIndex = GetBankForSlot(slot);

            if (bankIndex == -1)
            {
                return _romBanks[_currentRomBank][offset];
            }
            else
            {
                return _ramBanks[bankIndex][offset];
            }
        }

        public void Write(ushort address, byte value)
        {
            int slot = address >> 14;
            int offset = address & 0x3FFF;
            int bankIndex = GetBankForSlot(slot);

            if (bankIndex != -1)
            {
                _ramBanks[bankIndex][offset] = value;
            }
            // Writes to ROM are ignored
        }

        public byte[] GetVideoRam()
        {
            // Bit 3 of 0x7FFD clear: Bank 5, set: Bank 7
            return (_port7FFD & 0x08) == 0 ? _ramBanks[5] : _ramBanks[7];
        }

        public void LoadRom(byte[] romData, int bankIndex)
        {
            // At most 16 KB is copied. A shorter image leaves the rest of the bank unchanged.
            Array.Copy(romData, 0, _romBanks[bankIndex], 0, Math.Min(romData.Length, 0x4000));
        }

        public void CleanRAMData()
        {
            // Zero-filled memory (Clean):
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 0x4000; j++)
                {
                    _ramBanks[i][j] = 0;
                }
            }
        }

        public void CrapRAMData()
        {
            // Random-filled memory (Crap):
            Random rnd = new Random();

            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 0x4000; j++)
                {
                    // The upper bound of Random.Next is exclusive, so the values fall in 0–254.
                    _ramBanks[i][j] = (byte)rnd.Next(0, 255);
                }
            }
        }
    }
}
