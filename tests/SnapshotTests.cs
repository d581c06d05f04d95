/*
 * Round-trip tests for .sna snapshots. A machine of one model runs a BASIC loop and is paused and
 * saved; a machine of the other model loads the file. It must switch to the saved model with the
 * same registers and memory, and then keep running the loop. A last test checks that a file of the
 * wrong size is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Core;
using Core.Cpu;
using Xunit;

namespace Tests
{
    public class SnapshotTests
    {
        /// <summary>
        /// Puts every register, both interrupt flags and the mode into one string, so one assert
        /// shows all of them on a mismatch.
        /// </summary>
        private static string Registers(Z80 cpu) =>
            $"{cpu.AF.Word:X4} {cpu.BC.Word:X4} {cpu.DE.Word:X4} {cpu.HL.Word:X4} {cpu.IX.Word:X4} {cpu.IY.Word:X4} " +
            $"{cpu.AF_Prime.Word:X4} {cpu.BC_Prime.Word:X4} {cpu.DE_Prime.Word:X4} {cpu.HL_Prime.Word:X4} " +
            $"SP {cpu.SP:X4} PC {cpu.PC:X4} I {cpu.I:X2} R {cpu.R:X2} IFF {cpu.IFF1}/{cpu.IFF2} IM {cpu.InterruptMode}";

        private static void PauseAndSettle(SpectrumMachine machine)
        {
            machine.Pause();
            // Lets the machine thread come to rest before its state is saved, read or replaced.
            Thread.Sleep(100);
        }

        [Theory]
        [InlineData(MachineModel.Spectrum48K, MachineModel.SpectrumPlus2A, "")]
        [InlineData(MachineModel.SpectrumPlus2A, MachineModel.Spectrum48K, "")]
        // Bank 5 paged at 0xC000 too, with BASIC's stack moved below it: the file holds it twice.
        [InlineData(MachineModel.SpectrumPlus2A, MachineModel.Spectrum48K, "clear 32767: out 32765,21: ")]
        public void SnapshotSavedFromOneModelResumesInTheOther(MachineModel saved, MachineModel loader, string paging)
        {
            var source = Spectrum.Boot(saved);
            // 9e9 iterations keep the loop running far longer than the test, so the CPU is inside
            // it when the snapshot is taken.
            Spectrum.Type(source, paging + "for i=1 to 9e9: next i\n");
            // out 32765,21 writes port 0x7FFD with 21 = 0x15, which has bank 5 in its low three
            // bits; waiting for slot 3 to hold bank 5 makes sure the paging is in place before
            // saving.
            if (paging != "") Spectrum.WaitFor(() => source.Memory.CurrentRamBankSlot3 == 5, () => source.TotalFrameCount);
            PauseAndSettle(source);
            string file = Path.GetTempFileName();
            source.SaveSnapshot(file);
            source.Stop();
            // Registers and a copy of every bank, taken after Stop, are the reference for the
            // loaded machine.
            string registers = Registers(source.Cpu);
            var banks = Enumerable.Range(0, 8).Select(b => (byte[])source.Memory.GetRamBank(b).Clone()).ToArray();

            var target = Spectrum.Boot(loader);
            PauseAndSettle(target);
            // The target is paused, so its own frames cannot change state between loading and
            // comparing.
            target.LoadSnapshot(File.ReadAllBytes(file));

            Assert.Equal(saved, target.CurrentModel);
            Assert.Equal(registers, Registers(target.Cpu));
            if (saved == MachineModel.Spectrum48K)
            {
                // The 48K file carries the PC on the stack, in the two bytes below SP.
                for (int address = 0x4000; address <= 0xFFFF; address++)
                {
                    // The cast wraps, so with SP at 0 or 1 the skipped bytes are 0xFFFE and
                    // 0xFFFF.
                    if (address == (ushort)(source.Cpu.SP - 2) || address == (ushort)(source.Cpu.SP - 1)) continue;
                    // The 48K layout puts bank 5 at 0x4000, bank 2 at 0x8000 and bank 0 at 0xC000;
                    // address & 0x3FFF is the offset inside the bank.
                    int bank = address < 0x8000 ? 5 : address < 0xC000 ? 2 : 0;
                    Assert.Equal(banks[bank][address & 0x3FFF], target.Memory.Read((ushort)address));
                }
            }
            else
            {
                // The 128K file also restores the paging register, and every bank must match byte
                // for byte.
                Assert.Equal(source.Memory.Port7FFD, target.Memory.Port7FFD);
                for (int b = 0; b < 8; b++) Assert.True(banks[b].SequenceEqual(target.Memory.GetRamBank(b)), $"bank {b}");
            }

            // The BASIC loop carries on: BREAK stops it inside the program.
            target.Resume();
            Spectrum.WaitFrames(() => target.TotalFrameCount, 10);
            // CAPS SHIFT ('^') and SPACE (' ') held together make BREAK, and both stay down until
            // the message shows.
            Spectrum.SetKey(target, '^', true);
            Spectrum.SetKey(target, ' ', true);
            Spectrum.WaitFor(() => Spectrum.ScreenText(target).Contains("BREAK into program"), () => target.TotalFrameCount);
            target.Stop();
        }

        [Fact]
        public void AFileOfAnotherSizeIsRefused()
        {
            var machine = new SpectrumMachine(new SilentAudio());
            // 49,180 bytes is one more than a 48K file's 27-byte header plus 49,152 bytes of RAM.
            // Assert.Throws requires the exact type Exception, not a subclass.
            var error = Assert.Throws<Exception>(() => machine.LoadSnapshot(new byte[49180]));
            Assert.Equal("Invalid SNA File Size! Got 49180 bytes.", error.Message);
        }
    }
}
