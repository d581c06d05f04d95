using System;
using System.Collections.Generic;
using Core;
using Core.Cpu;
using Core.Interfaces;
using Xunit;

namespace Tests
{
    public class CpuTests
    {
        private class FlatMemory : IMemory
        {
            public readonly byte[] Bytes = new byte[0x10000];
            public byte Read(ushort address) => Bytes[address];
            public void Write(ushort address, byte value) => Bytes[address] = value;
            public void CleanRAMData() => Array.Clear(Bytes, 0, Bytes.Length);
        }

        private class Ports : IIoBus
        {
            public readonly List<ushort> Reads = new List<ushort>();
            public readonly List<(ushort Port, byte Value)> Writes = new List<(ushort, byte)>();
            public byte Read(ushort port) { Reads.Add(port); return 0x5A; }
            public void Write(ushort port, byte value) => Writes.Add((port, value));
        }

        private readonly FlatMemory _memory = new FlatMemory();
        private readonly Ports _ports = new Ports();

        private Z80 Load(params byte[] program)
        {
            Array.Copy(program, _memory.Bytes, program.Length);
            return new Z80(_memory, _ports);
        }

        private static void Run(Z80 cpu, int instructions)
        {
            for (int i = 0; i < instructions; i++) cpu.Step();
        }

        // The T-states of one Step.
        private static long Timed(Z80 cpu)
        {
            long before = cpu.TotalTStates;
            cpu.Step();
            return cpu.TotalTStates - before;
        }

        [Fact]
        public void The48KRomBootsAndBasicComputes()
        {
            var machine = Spectrum.Boot();
            Spectrum.Type(machine, "print 2+2, sqr 2, 7/3\n");
            Spectrum.WaitFor(() => Spectrum.ScreenText(machine).Contains("OK"), () => machine.TotalFrameCount);
            machine.Stop();

            var lines = Spectrum.ScreenText(machine).Split('\n');
            Assert.Equal(new[] { "4", "1.4142136", "2.3333333" }, (lines[0] + " " + lines[1]).Split(new[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void EightBitArithmeticSetsHalfCarryOverflowAndDaa()
        {
            var cpu = Load(
                0x3E, 0x7F, 0xC6, 0x01,   // LD A,7F; ADD A,1
                0xD6, 0x01,               // SUB 1
                0x3E, 0x15, 0xC6, 0x27, 0x27, // LD A,15; ADD A,27; DAA
                0xD6, 0x15, 0x27,         // SUB 15; DAA
                0x3E, 0x10, 0xFE, 0x28,   // LD A,10; CP 28
                0x3C, 0x3D, 0xAF, 0x37, 0x3F, 0x88); // INC A; DEC A; XOR A; SCF; CCF; ADC A,B

            Run(cpu, 2);
            Assert.Equal(0x80, cpu.AF.High);
            Assert.Equal(0x94, cpu.AF.Low); // S H P/V
            cpu.Step();
            Assert.Equal(0x7F, cpu.AF.High);
            Assert.Equal(0x3E, cpu.AF.Low); // 5 H 3 P/V N
            Run(cpu, 3);
            Assert.Equal(0x42, cpu.AF.High);
            Assert.Equal(0, cpu.AF.Low & 0x01);
            Run(cpu, 2);
            Assert.Equal(0x27, cpu.AF.High);
            Assert.Equal("P/V N", cpu.GetFlagsString()); // H only where the low nibble was below 6
            Run(cpu, 2);
            Assert.Equal(0x10, cpu.AF.High);
            Assert.Equal(0xBB, cpu.AF.Low); // S H N C, and 5 and 3 from the operand
            cpu.Step();
            Assert.Equal(0x11, cpu.AF.High);
            Assert.Equal(0x01, cpu.AF.Low & 0x01); // INC keeps the carry
            cpu.Step();
            Assert.Equal(0x10, cpu.AF.High);
            Run(cpu, 3);
            Assert.Equal("Z H P/V", cpu.GetFlagsString()); // CCF moved the carry into H
            cpu.Step();
            Assert.Equal(0x00, cpu.AF.High); // so ADC adds no carry
            Assert.Equal("Z", cpu.GetFlagsString());
        }

        [Fact]
        public void SixteenBitAddAdcSbcFlags()
        {
            var cpu = Load(
                0x21, 0xFF, 0x8F, 0x11, 0x01, 0x70, 0x19, // LD HL,8FFF; LD DE,7001; ADD HL,DE
                0x21, 0x00, 0x7F, 0x37, 0xED, 0x5A,       // LD HL,7F00; SCF; ADC HL,DE
                0x21, 0x01, 0x70, 0xB7, 0xED, 0x52);      // LD HL,7001; OR A; SBC HL,DE

            Run(cpu, 3);
            Assert.Equal(0x0000, cpu.HL.Word);
            Assert.Equal(FlagsOf("H C"), cpu.AF.Low & 0xD7);
            Run(cpu, 3);
            Assert.Equal(0xEF02, cpu.HL.Word);
            Assert.Equal(FlagsOf("S P/V"), cpu.AF.Low & 0xD7);
            Run(cpu, 3);
            Assert.Equal(0x0000, cpu.HL.Word);
            Assert.Equal(FlagsOf("Z N"), cpu.AF.Low & 0xD7);
        }

        [Fact]
        public void RotatesAndShifts()
        {
            var cpu = Load(
                0x3E, 0x81, 0x07,         // LD A,81; RLCA -> 03, C
                0x1F,                     // RRA -> 81, C
                0x06, 0x82, 0xCB, 0x28,   // LD B,82; SRA B -> C1, no C
                0xCB, 0x30,               // SLL B -> 83, C
                0x21, 0x00, 0x90, 0x36, 0x34, 0x3E, 0x12, 0xED, 0x6F); // LD HL,9000; LD (HL),34; LD A,12; RLD

            Run(cpu, 2);
            Assert.Equal(0x03, cpu.AF.High);
            Assert.Equal(0x01, cpu.AF.Low & 0x01);
            cpu.Step();
            Assert.Equal(0x81, cpu.AF.High);
            Run(cpu, 2);
            Assert.Equal(0xC1, cpu.BC.High);
            Assert.Equal(0x00, cpu.AF.Low & 0x01);
            cpu.Step();
            Assert.Equal(0x83, cpu.BC.High);
            Assert.Equal(0x01, cpu.AF.Low & 0x01);
            Run(cpu, 4);
            Assert.Equal(0x13, cpu.AF.High);
            Assert.Equal(0x42, _memory.Bytes[0x9000]);
        }

        [Fact]
        public void BitSetResOnIndexedAddressWithNegativeDisplacement()
        {
            var cpu = Load(
                0xDD, 0x21, 0x10, 0x80,   // LD IX,8010
                0xDD, 0xCB, 0xF0, 0xDE,   // SET 3,(IX-16)
                0xDD, 0xCB, 0xF0, 0x5E,   // BIT 3,(IX-16)
                0xDD, 0xCB, 0xF0, 0x66,   // BIT 4,(IX-16)
                0xDD, 0xCB, 0xF0, 0x98);  // RES 3,(IX-16),B
            _memory.Bytes[0x8000] = 0x81;

            cpu.Step();
            Assert.Equal(23, Timed(cpu));
            Assert.Equal(0x89, _memory.Bytes[0x8000]);
            Assert.Equal(20, Timed(cpu));
            Assert.Equal(0, cpu.AF.Low & 0x40);
            cpu.Step();
            Assert.Equal(0x40, cpu.AF.Low & 0x40);
            cpu.Step();
            Assert.Equal(0x81, _memory.Bytes[0x8000]);
            Assert.Equal(0x81, cpu.BC.High);
        }

        [Fact]
        public void BlockTransfersAndComparesRepeatOneIterationPerStep()
        {
            var cpu = Load(
                0x21, 0x00, 0x90, 0x11, 0x00, 0xA0, 0x01, 0x03, 0x00, 0xED, 0xB0, // LDIR 3 bytes 9000 -> A000
                0x21, 0x00, 0x90, 0x01, 0x10, 0x00, 0x3E, 0x22, 0xED, 0xB1);      // CPIR for 22
            _memory.Bytes[0x9000] = 0x11;
            _memory.Bytes[0x9001] = 0x22;
            _memory.Bytes[0x9002] = 0x33;

            Run(cpu, 3);
            Assert.Equal(new long[] { 21, 21, 16 }, new[] { Timed(cpu), Timed(cpu), Timed(cpu) });
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33 }, new[] { _memory.Bytes[0xA000], _memory.Bytes[0xA001], _memory.Bytes[0xA002] });
            Assert.Equal(0, cpu.BC.Word);
            Assert.Equal(0, cpu.AF.Low & 0x04);

            Run(cpu, 3);
            Run(cpu, 2);
            Assert.Equal(0x9002, cpu.HL.Word);
            Assert.Equal(0x000E, cpu.BC.Word);
            Assert.Equal(0x44, cpu.AF.Low & 0x44); // Z on the match, P/V while BC is not 0
            Assert.Equal(0x0015, cpu.PC);
        }

        [Fact]
        public void PortAddressing()
        {
            var cpu = Load(
                0x3E, 0x12, 0xDB, 0xFE,   // LD A,12; IN A,(FE)
                0x3E, 0x7F, 0xD3, 0xFD,   // LD A,7F; OUT (FD),A
                0x01, 0xFE, 0xBF, 0xED, 0x50, // LD BC,BFFE; IN D,(C)
                0x1E, 0x99, 0xED, 0x59);  // LD E,99; OUT (C),E

            Run(cpu, 2);
            Assert.Equal(0x5A, cpu.AF.High);
            Run(cpu, 4);
            Assert.Equal(0x5A, cpu.DE.High);
            Run(cpu, 2);
            Assert.Equal(new ushort[] { 0x12FE, 0xBFFE }, _ports.Reads);
            Assert.Equal(new[] { ((ushort)0x7FFD, (byte)0x7F), ((ushort)0xBFFE, (byte)0x99) }, _ports.Writes);
        }

        [Fact]
        public void InterruptsWithHaltEiDelayAndVectors()
        {
            var cpu = Load(
                0x31, 0x00, 0xF0, 0xED, 0x56, 0xFB, 0x76, // LD SP,F000; IM 1; EI; HALT
                0x00, 0xFB, 0x00);                        // 0007: NOP; EI; NOP
            Run(cpu, 4);
            Assert.Equal(6, cpu.PC);
            Assert.Equal(4, Timed(cpu)); // HALT repeats as a NOP
            Assert.Equal(6, cpu.PC);
            cpu.RequestInterrupt();
            Assert.Equal(13, Timed(cpu));
            Assert.Equal(0x0038, cpu.PC);
            Assert.Equal(0x07, _memory.Bytes[0xEFFE]); // returns past the HALT
            Assert.False(cpu.IFF1);

            // The instruction after EI runs before a pending interrupt is taken.
            cpu.PC = 0x0008;
            cpu.Step();
            cpu.RequestInterrupt();
            cpu.Step();
            Assert.Equal(0x000A, cpu.PC);
            cpu.Step();
            Assert.Equal(0x0038, cpu.PC);

            // IM 2 through the vector at I*256+FF
            cpu.PC = 0x0007;
            cpu.IFF1 = true;
            cpu.InterruptMode = 2;
            cpu.I = 0x80;
            _memory.Bytes[0x80FF] = 0x34;
            _memory.Bytes[0x8100] = 0x12;
            cpu.RequestInterrupt();
            Assert.Equal(19, Timed(cpu));
            Assert.Equal(0x1234, cpu.PC);

            // A request that waits more than 32 T-states with interrupts off is lost.
            cpu.PC = 0x0007;
            cpu.RequestInterrupt();
            for (int i = 0; i < 9; i++) cpu.ExecuteOpcode(0x00);
            cpu.TotalTStates += 36;
            Run(cpu, 3);
            Assert.Equal(0x000A, cpu.PC);
        }

        [Fact]
        public void TStatesOfInstructionFormsWithContention()
        {
            var cpu = Load(
                0xDD, 0x46, 0x05,         // LD B,(IX+5)
                0x18, 0x00,               // JR +0
                0x28, 0x00,               // JR Z (not taken)
                0xCD, 0x0A, 0x00,         // CALL 000A
                0x3A, 0x00, 0x40);        // 000A: LD A,(4000)
            cpu.SP = 0xF000;
            cpu.AF.Low = 0;
            cpu.WaitStateCallback = (address, tStates) => address >= 0x4000 && address < 0x8000 ? 6 : 0;

            Assert.Equal(19, Timed(cpu));
            Assert.Equal(12, Timed(cpu));
            Assert.Equal(7, Timed(cpu));
            Assert.Equal(17, Timed(cpu));
            Assert.Equal(13 + 6, Timed(cpu));
        }

        private static int FlagsOf(string names)
        {
            int flags = 0;
            foreach (var name in names.Split(' '))
            {
                flags |= name switch { "S" => 0x80, "Z" => 0x40, "H" => 0x10, "P/V" => 0x04, "N" => 0x02, _ => 0x01 };
            }
            return flags;
        }
    }
}
