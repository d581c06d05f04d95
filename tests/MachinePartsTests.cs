/*
 * Unit tests that build the memory bus, I/O bus and ULA directly, with no CPU or running machine.
 * They check screen drawing, port decoding and +2A paging by writing ports and memory and reading
 * back the results. Each test builds its own parts, so nothing is shared between tests.
 */
using Core;
using Core.Io;
using Core.Memory;
using Xunit;

namespace Tests
{
    public class MachinePartsTests
    {
        [Fact]
        public void UlaDrawsBorderPaperInkBrightAndFlash()
        {
            var memory = new MemoryBus();
            var io = new IO_Bus(new TapManager(), memory);
            var ula = new ULA(memory, io);
            // Port 0xFE value 2 sets the border colour index.
            io.Write(0x00FE, 0x02);
            // 0x80 sets only the leftmost pixel of the first cell, so pixel 32 is ink and pixel 33
            // is paper.
            memory.Write(0x4000, 0x80);
            memory.Write(0x5800, 0x80 | 0x40 | (1 << 3) | 6); // flash, bright, blue paper, yellow ink

            // Scanline 32 fills framebuffer row 0 and scanline 64 fills row 32, the first row with
            // display: 32 border pixels, then the cells.
            ula.RenderScanline(32);
            ula.RenderScanline(64);
            int line = (64 - 32) * ULA.ScreenWidth;
            Assert.Equal(unchecked((int)0xFFD70000), ula.FrameBuffer[0]);
            Assert.Equal(unchecked((int)0xFFD70000), ula.FrameBuffer[line + 31]);
            // Bright yellow ink at the set pixel, with bright blue paper beside it.
            Assert.Equal(unchecked((int)0xFFFFFF00), ula.FrameBuffer[line + 32]);
            Assert.Equal(unchecked((int)0xFF0000FF), ula.FrameBuffer[line + 33]);

            // After 15 more renders the flash has swapped ink and paper, so the set pixel shows
            // the paper colour.
            for (int frame = 0; frame < 15; frame++) ula.RenderScanline(64);
            Assert.Equal(unchecked((int)0xFF0000FF), ula.FrameBuffer[line + 32]);
        }

        [Fact]
        public void PortsDecodeKeyboardRowsEarKempstonAndAy()
        {
            var tape = new TapManager();
            var io = new IO_Bus(tape, new MemoryBus());
            io.KeyboardRows[0] = 0xFE;
            io.KeyboardRows[7] = 0xFD;
            io.KempstonState = 0x11;

            // A clear bit in the high address byte selects a row: 0xFE selects row 0, 0xFD row 1,
            // and 0x7E rows 0 and 7 at once, ANDed (0xFE & 0xFD = 0xFC). All three reads carry the
            // same upper bits, 0xA0, above the five key bits.
            Assert.Equal(0xBE, io.Read(0xFEFE));
            Assert.Equal(0xBC, io.Read(0x7EFE)); // both half-rows selected
            Assert.Equal(0xBF, io.Read(0xFDFE));
            Assert.Equal(0x11, io.Read(0x001F));

            // 0xFFFD selects an AY register and 0xBFFD writes it: volume A is set to 15, then tone
            // period A to 0x01FE = 510.
            io.Write(0xFFFD, 0x08);
            io.Write(0xBFFD, 0x0F);
            io.Write(0xFFFD, 0x00);
            io.Write(0xBFFD, 0xFE);
            io.Write(0xFFFD, 0x01);
            io.Write(0xBFFD, 0x01);
            io.Write(0xFFFD, 0x08);
            Assert.Equal(0x0F, io.Read(0xFFFD));
            Assert.Equal(1.0f, io.AyChip.VolA);
            // Full volume 15 reads as 1.0, and the frequency is clock / 16 / period: 1,773,400 /
            // 16 / 510 ≈ 217.3 Hz.
            Assert.Equal(1773400f / 16f / 510f, io.AyChip.FreqA, 3);
        }

        [Fact]
        public void PagingOnThePlus2AAndNoneOn48K()
        {
            var memory = new MemoryBus();
            var io = new IO_Bus(new TapManager(), memory);
            // Each ROM slot holds the single marker byte 0xA0 + slot, so a read at address 0 shows
            // which ROM is paged in.
            for (int rom = 0; rom < 5; rom++) memory.LoadRom(new[] { (byte)(0xA0 + rom) }, rom);

            io.Write(0x7FFD, 0x13);
            Assert.Equal(0xA4, memory.Read(0)); // 48K: paging ignored

            memory.ResetPaging(MachineModel.SpectrumPlus2A);
            Assert.Equal(0xA0, memory.Read(0));
            io.Write(0x7FFD, 0x1B); // bank 3 at C000, ROM bit 0, shadow screen
            io.Write(0x1FFD, 0x04); // ROM bit 1
            memory.Write(0xC000, 0x33);
            Assert.Equal(0x33, memory.GetRamBank(3)[0]);
            // ROM 3 comes from bit 4 of 0x7FFD as its low bit and bit 2 of 0x1FFD as its high bit;
            // the shadow-screen bit makes bank 7 the video RAM.
            Assert.Equal(0xA3, memory.Read(0));
            Assert.Same(memory.GetRamBank(7), memory.GetVideoRam());

            io.Write(0x1FFD, 0x07); // all RAM: banks 4, 7, 6, 3
            // Bank 3 stays at 0xC000 and bank 4 now sits at 0x0000, so writes at address 0 reach
            // RAM.
            Assert.Equal(0x33, memory.Read(0xC000));
            memory.Write(0x0000, 0x44);
            Assert.Equal(0x44, memory.GetRamBank(4)[0]);

            io.Write(0x1FFD, 0x00);
            // The lock write itself pages bank 0, and the later write of 1 is ignored.
            io.Write(0x7FFD, 0x20); // lock
            io.Write(0x7FFD, 0x01);
            Assert.Equal(0, memory.CurrentRamBankSlot3);
        }
    }
}
