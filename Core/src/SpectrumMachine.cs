using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.Cpu;
using Core.Interfaces;
using Core.Io;
using Core.Memory;

namespace Core
{
    /// <summary>
    /// Owns the whole machine graph and runs it on one background emulation thread. Model changes
    /// and resets are only flagged from other threads and carried out inside that loop.
    /// </summary>
    public class SpectrumMachine
    {
        public MachineModel CurrentModel { get; private set; }

        public Z80 Cpu { get; private set; }
        public MemoryBus Memory { get; private set; }
        public IO_Bus IoBus { get; private set; }
        public ULA Ula { get; private set; }

        public TapManager TapeDeck { get; private set; }
        public TzxParser? TzxParser { get; set; }

        // Configuration & Flags
        public bool HighSpeedMode { get; set; }
        public bool EnableFastLoad { get; set; }
        public ushort? Breakpoint { get; set; }

        private readonly IAudioDevice _beeper;
        private bool _isRunning;
        private bool _isPaused;
        private volatile bool _pendingReset = false;

        public long TotalFrameCount { get; private set; }
        public double FramesPerSecond { get; private set; }
        public double FrameTime { get; private set; }

        public event Action<int[]>? OnFrameReady;
        public event Action<double, bool>? OnStatsUpdated; // The bool says whether the tape has blocks
        public event Action<string>? OnMachineCrashed;

        /// <summary>
        /// Selecting the model that is already current leaves the flag unset, so no reset happens.
        /// Any other model only flags a reset, which the emulation loop performs before its next
        /// step.
        /// </summary>
        public void SetMachineModel(MachineModel newModel)
        {
            // Optimization: If they selected the exact same model, do nothing.
            if (CurrentModel == newModel) return;

            CurrentModel = newModel;

            // DEFER THE HARDWARE RESET
            // Instead of calling Cpu.Reset() here, we just raise the flag.
            // The running emulation thread will safely catch this on the next loop iteration.
            _pendingReset = true;
        }

        /// <summary>
        /// Construction order matters: the memory and the tape deck must exist before the IO bus,
        /// and the IO bus before the ULA and the CPU, because each takes the earlier parts as
        /// arguments.
        /// </summary>
        public SpectrumMachine(IAudioDevice beeperDevice)
        {
            _beeper = beeperDevice;

            // 1. Build the Hardware Graph
            Memory = new MemoryBus();
            TapeDeck = new TapManager();

            // IO_Bus takes the tape recorder as its "tapManager"
            IoBus = new IO_Bus(TapeDeck, Memory);

            // ULA takes the IO_Bus as its "ioBus"
            Ula = new ULA(Memory, IoBus);

            // 2. Fill memory with garbage to randomize uninitialized RAM!
            Memory.CrapRAMData();

            // 3. Create the CPU and plug it directly into the Memory/IO graph
            Cpu = new Z80(Memory, IoBus);

            // 4. Link the Contention Logic!
            Cpu.WaitStateCallback = (address, stateCounter) => Ula.GetContentionDelay(address, stateCounter);
        }

        public void LoadRom(byte[] romData, int bankIndex)
        {
            Memory.LoadRom(romData, bankIndex);
        }

        /// <summary>
        /// A second call while the loop is already running does nothing, so only one emulation task
        /// ever drives the CPU.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            _isPaused = false;
            Task.Run(EmulationLoop);
        }

        public void Pause() => _isPaused = true;
        public void Resume() => _isPaused = false;

        public void Reset()
        {
            _pendingReset = true; // Raise the safe reset flag
        }
        /// <summary>
        /// The loop checks this flag once per instruction and then ends its task. Calling Start
        /// again launches a new loop.
        /// </summary>
        public void Stop() => _isRunning = false;

        /// <summary>
        /// Runs one instruction per iteration. It then advances the tape, takes audio samples,
        /// emits scanlines every 224 T-states and frames every 312 scanlines (312 * 224 = 69888
        /// T-states). Any exception pauses the machine and reports the message instead of ending
        /// the process.
        /// </summary>
        private void EmulationLoop()
        {
            try
            {
                // CPU math requires exact, independent tracking of frame length.
                // 48K machines take 69888 T-States per frame.
                long nextFrameTStates = Cpu.TotalTStates + 69888;

                var sw = Stopwatch.StartNew();
                var frameSw = Stopwatch.StartNew();

                long currentScanline = 0;
                long sampleCount = 0;
                double sumFrameTimeMs = 0;

                bool wasHighSpeed = false;

                while (_isRunning)
                {
                    // Safely execute the reset in the same thread as the CPU steps
                    if (_pendingReset)
                    {
                        Cpu.Reset(); // Clears PC, SP, Registers, Total T-States to 0
                        Memory.CrapRAMData();
                        Memory.ResetPaging(CurrentModel); // Ensures 48K machines boot to the 48K ROM!
                        TotalFrameCount = 0;

                        // Reset all local tracking variables so the loop cleanly restarts!
                        currentScanline = 0;
                        sampleCount = 0;
                        // Cpu.Reset brings TotalTStates back to 0, so the first frame boundary is
                        // set absolutely rather than relative to the old count.
                        nextFrameTStates = 69888;

                        sw.Restart();
                        TapeDeck.Stop();

                        _pendingReset = false;
                    }
                    // While paused, the stopwatch restarts and the scanline count keeps only its
                    // line within the frame. On resume the 20 ms pacing then measures from zero
                    // instead of sleeping off, or catching up on, the paused time.
                    if (_isPaused)
                    {
                        sw.Restart(); // Prime the clock so it doesn't spin upon resume
                        currentScanline %= 312;
                        Thread.Sleep(10);
                        continue;
                    }

                    // The check comes before the step, so the instruction at the breakpoint has
                    // not yet run when the machine pauses. On resume the PC still matches, so the
                    // machine pauses again unless Breakpoint is cleared or changed first.
                    if (Breakpoint.HasValue && Cpu.PC == Breakpoint.Value)
                    {
                        _isPaused = true; // The Breakpoint was hit!
                        continue; // Skip instruction execution and wait while paused
                    }

                    // TotalTStates is snapshotted before the fast-load hook and the step, so the
                    // extra 100 T-states added below are also fed to the tape deck.
                    long tStatesBefore = Cpu.TotalTStates;

                    // Instant load intercept
                    if (EnableFastLoad && Cpu.PC == 0x556 && TapeDeck.HasBlocks)
                    {
                        // Fire the macro precisely when the CPU hits the ROM's LD-BYTES entry point!
                        HandleInstantTapeLoad();

                        // Compensate for the max 55,000 half-wave pulses the Spectrum ROM
                        // believes it successfully counted during its triple-speed phase search!
                        Cpu.TotalTStates += 100;
                    }

                    Cpu.Step();
                    // The tape deck consumes this delta, which includes contention wait states and
                    // any fast-load bonus.
                    int tStates = (int)(Cpu.TotalTStates - tStatesBefore);

                    // Pump the Tape Player independently
                    TapeDeck.Update(tStates);

                    if (HighSpeedMode)
                    {
                        wasHighSpeed = true;
                    }
                    else
                    {
                        // Runs once, on the first instruction after leaving high speed. It rebases
                        // every pacing clock to the current T-state count so that the time skipped
                        // at high speed is not paid back.
                        if (wasHighSpeed)
                        {
                            // Emulator just returned to 1x normal speed! 
                            // Prime the clocks so it doesn't catch up or panic!
                            sw.Restart();
                            frameSw.Restart();
                            currentScanline %= 312;
                            // The counter is in samples: the current T-state count
                            // divided by 79.365 T-states per sample gives the sample index that
                            // matches "now".
                            sampleCount = (long)(Cpu.TotalTStates / 79.365);
                            wasHighSpeed = false;
                        }
                    }

                    // Audio Sampling (3.5 MHz / 44.1 kHz = 79.365 T-States per sample)
                    // MUST be skipped entirely during High Speed mode, otherwise the 
                    // device buffer gets flooded and .NET throws an ObjectDisposedException on shutdown!
                    if (!HighSpeedMode)
                    {
                        // Catches up on all the samples that are due. One instruction of up to
                        // about 23 T-states usually yields zero or one sample, and a large delta,
                        // such as the fast-load bonus, yields several.
                        while (Cpu.TotalTStates >= (long)(sampleCount * 79.365))
                        {
                            // Read direct pin states from the IO_Bus!
                            bool mixedSpeakerBit = IoBus.BeeperState ^ TapeDeck.EarBit;

                            var ay = IoBus.AyChip;

                            _beeper.AddSample(mixedSpeakerBit,
                                ay.FreqA, ay.VolA,
                                ay.FreqB, ay.VolB,
                                ay.FreqC, ay.VolC);

                            sampleCount++;
                        }
                    }

                    // FRAME RENDERING & VSYNC
                    if (Cpu.TotalTStates >= nextFrameTStates)
                    {
                        // To keep high-speed tape loading at maximum throughput, we only 
                        // actually draw and rasterize every 10th frame. 
                        // The rest run purely in T-States with zero rendering overhead!
                        if (!HighSpeedMode || TotalFrameCount % 10 == 0)
                        {
                            // Fire exactly one hardware scanline per 224 T-State cycle!
                            // This painlessly updates the Border color changes mid-screen!
                            Ula.RenderScanline((int)currentScanline % 312);
                        }

                        // The ULA happens at a constant hardware frequency.
                        // Even at 100x tape loading speed, the display stays exact!
                        nextFrameTStates += 224;

                        currentScanline++;
                        // Every 312th scanline ends a frame: the interrupt is raised, the frame
                        // buffer is committed and the frame count advances.
                        if (currentScanline % 312 == 0)
                        {
                            Cpu.RequestInterrupt();

                            Ula.CommitFrame();
                            TotalFrameCount++;

                            // Throttle frame transfers to every 10th frame in High Speed!
                            // We don't need to push images to the UI if nobody can see the frames!
                            if (!HighSpeedMode || TotalFrameCount % 10 == 0)
                            {
                                OnFrameReady?.Invoke(Ula.FrontBuffer); // Sends an array of DWORDs
                            }

                            // 20ms Clock Lock (No Drifting!)
                            if (!HighSpeedMode)
                            {
                                // Calculate exactly where we want to be in absolute milliseconds!
                                long targetMs = (currentScanline / 312) * 20;
                                long elapsedMs = sw.ElapsedMilliseconds;

                                // Sleep off the remaining time to let the host generate audio!
                                if (elapsedMs < targetMs)
                                {
                                    Thread.Sleep((int)(targetMs - elapsedMs));
                                }
                            }

                            // Update UI stats every 50 frames
                            sumFrameTimeMs += frameSw.Elapsed.TotalMilliseconds;
                            if (TotalFrameCount % 50 == 0)
                            {
                                // Fifty frames averaging 20 ms give FrameTime 20 and
                                // FramesPerSecond 50.
                                double avgMs = sumFrameTimeMs / 50.0;
                                FramesPerSecond = 1000.0 / avgMs;
                                FrameTime = avgMs;

                                // Query the TapeDeck state directly!
                                bool isTapeActive = TapeDeck.HasBlocks;
                                OnStatsUpdated?.Invoke(FramesPerSecond, isTapeActive);

                                // Reset frame timer for the next 50 frames
                                sumFrameTimeMs = 0;
                            }
                            frameSw.Restart();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Pausing leaves _isRunning set, so Start cannot launch a second loop. This one
                // has ended, so a new one takes over and spins in its paused branch until Resume.
                _isPaused = true;
                Task.Run(EmulationLoop);
                OnMachineCrashed?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Teleports the next TZX block directly into RAM without playing audio.
        /// Emulates the ROM's LD-BYTES routine by checking the flag, fixing IX+DE counters,
        /// clearing carry on mismatches, and returning to the caller from the stack.
        /// </summary>
        private void HandleInstantTapeLoad()
        {
            byte[]? blockData = TapeDeck.GetNextBlock();
            // With no block available the hook does nothing, and the ROM routine then runs against
            // the tape signal.
            if (blockData == null) return;

            // 1. Read the expected flag from the A register
            byte expectedFlag = Cpu.AF.High;

            // 2. Verify Flag Byte matches!
            if (blockData[0] != expectedFlag)
            {
                // Instantly return with Carry=0 to trigger the ROM's Error branch!
                Cpu.AF.Low &= 0xFE; // Clear Carry bit
                ForceRet();
                return;
            }

            int requestedLength = Cpu.DE.Word;
            // The copy is limited both by the DE count requested by the caller and by the payload
            // bytes after the flag. DE is left holding the shortfall. For example, with DE=6912
            // and a 100-byte block, 99 bytes are copied and DE ends at 6813.
            int copyLength = Math.Min(requestedLength, blockData.Length - 1);

            // 3. Copy the actual data bytes (skipping byte 0 which is the flag itself)
            for (int i = 0; i < copyLength; i++)
            {
                // Each write goes through the memory bus, so bank mapping applies and bytes aimed
                // at ROM addresses are dropped. IX + i wraps at 0xFFFF through the ushort cast.
                Memory.Write((ushort)(Cpu.IX.Word + i), blockData[i + 1]);
            }

            Cpu.IX.Word = (ushort)(Cpu.IX.Word + copyLength);
            Cpu.DE.Word = (ushort)(requestedLength - copyLength);
            Cpu.HL.Word = 0; // Parity increment drops to 0

            // 4. Set Success Flags! Carry (0x01) and Z (0x40) = 0x41
            Cpu.AF.Word = 0x41;

            // 5. Trigger synthetic return!
            ForceRet();
        }

        /// <summary>
        /// Mirrors a Z80 RET by reading the low byte and then the high byte, with SP wrapping at 16
        /// bits. It costs no T-states.
        /// </summary>
        private void ForceRet()
        {
            // Manually pop the 16-bit PC off the active stack pointer
            byte low = Memory.Read(Cpu.SP);
            Cpu.SP++;
            byte high = Memory.Read(Cpu.SP);
            Cpu.SP++;

            Cpu.PC = (ushort)((high << 8) | low);
        }


        /// <summary>
        /// Writes a .SNA file. The 27-byte header is followed by 49152 bytes of RAM, so a 48K
        /// snapshot is 27 + 49152 = 49179 bytes. For 128K, 4 more bytes and five further 16 KB
        /// banks give 131103 bytes, or six banks and 147487 bytes when bank 2 or 5 is paged. The PC
        /// is pushed onto the emulated stack for the duration of the write and the two displaced
        /// bytes are put back afterwards, also when the write fails.
        /// </summary>
        public void SaveSnapshot(string filepath)
        {
            ushort originalSP = Cpu.SP;

            // Save the original bytes we are about to overwrite on the stack!
            byte bakLow = Memory.Read((ushort)(Cpu.SP - 2));
            byte bakHigh = Memory.Read((ushort)(Cpu.SP - 1));

            // The 48K format keeps the PC only on the stack, so the PC is pushed in the same
            // little-endian order that a RET pops. The 128K format keeps it in its trailer.
            if (CurrentModel == MachineModel.Spectrum48K)
            {
                Cpu.SP = (ushort)(Cpu.SP - 2);

                // Patch last active PC
                Memory.Write(Cpu.SP, (byte)(Cpu.PC & 0xFF));
                Memory.Write((ushort)(Cpu.SP + 1), (byte)(Cpu.PC >> 8));
            }

            try
            {
                using (var fs = new FileStream(filepath, FileMode.Create))
                using (var writer = new BinaryWriter(fs))
                {
                    // 0-8: CPU Alternate/Primary Registers
                    writer.Write(Cpu.I);
                    // Register pairs are stored low byte first, in the order the format's offsets 1–18
                    // require.
                    writer.Write(Cpu.HL_Prime.Low); writer.Write(Cpu.HL_Prime.High);
                    writer.Write(Cpu.DE_Prime.Low); writer.Write(Cpu.DE_Prime.High);
                    writer.Write(Cpu.BC_Prime.Low); writer.Write(Cpu.BC_Prime.High);
                    writer.Write(Cpu.AF_Prime.Low); writer.Write(Cpu.AF_Prime.High);
                    writer.Write(Cpu.HL.Low); writer.Write(Cpu.HL.High);
                    writer.Write(Cpu.DE.Low); writer.Write(Cpu.DE.High);
                    writer.Write(Cpu.BC.Low); writer.Write(Cpu.BC.High);
                    writer.Write(Cpu.IY.Low); writer.Write(Cpu.IY.High);
                    writer.Write(Cpu.IX.Low); writer.Write(Cpu.IX.High);

                    // 19: Interrupt Flag Register (Bit 2 = IFF2)
                    writer.Write((byte)(Cpu.IFF2 ? 0x04 : 0x00));

                    // 20: R Register
                    writer.Write(Cpu.R);

                    // 21-25: Back to Primary Registers
                    writer.Write(Cpu.AF.Low); writer.Write(Cpu.AF.High);
                    // For 48K this SP is the lowered one, pointing at the pushed PC, so a loader pops
                    // the PC and ends with the original SP.
                    writer.Write((byte)(Cpu.SP & 0xFF));
                    writer.Write((byte)(Cpu.SP >> 8));
                    writer.Write((byte)Cpu.InterruptMode);

                    // 26: Border Color
                    writer.Write(IoBus.BorderColourIndex);

                    // 27+: 48K View
                    if (CurrentModel == MachineModel.Spectrum48K)
                    {
                        // All 48 KB are read through the bus, so they follow the current mapping of
                        // slots 1–3.
                        for (int i = 0x4000; i <= 0xFFFF; i++)
                        {
                            writer.Write(Memory.Read((ushort)i));
                        }
                    }
                    // --- 131,103 (or 147,487) byte 128K .SNA Format ---
                    else
                    {
                        // Bank order matters: banks 5, 2 and the paged bank come first, then the
                        // 4-byte trailer, then the remaining banks in ascending order. LoadSnapshot
                        // reads them back in the same order.
                        int currentVisibleBank = Memory.CurrentRamBankSlot3;

                        // 0x4000 - 0x7FFF (Bank 5)
                        writer.Write(Memory.GetRamBank(5));

                        // 0x8000 - 0xBFFF (Bank 2)
                        writer.Write(Memory.GetRamBank(2));

                        // 0xC000 - 0xFFFF (Currently Mapped Bank)
                        writer.Write(Memory.GetRamBank(currentVisibleBank));

                        // Write PC again in 128K mode according to spec, followed by 0x7FFD value and Disk motor byte(0)
                        writer.Write((byte)(Cpu.PC & 0xFF));
                        writer.Write((byte)(Cpu.PC >> 8));
                        writer.Write(Memory.Port7FFD);
                        writer.Write((byte)0);

                        // Write the remaining banks in numerical sequential order (skipping Bank 5, 2, and the active visible bank)
                        for (int b = 0; b < 8; b++)
                        {
                            if (b != 5 && b != 2 && b != currentVisibleBank)
                            {
                                writer.Write(Memory.GetRamBank(b));
                            }
                        }
                    }
                }
            }
            finally
            {
                // Restore original bytes to the virtual computer memory space
                Cpu.SP = originalSP;
                Memory.Write((ushort)(originalSP - 2), bakLow);
                Memory.Write((ushort)(originalSP - 1), bakHigh);
            }
        }

        /// <summary>
        /// Only the three .SNA sizes are accepted, 49179, 131103 and 147487 bytes. The header offsets
        /// below follow the layout written by SaveSnapshot.
        /// </summary>
        public void LoadSnapshot(byte[] snaData)
        {
            // A 128K file whose paged bank is 2 or 5 holds that bank twice and is 16 KB longer.
            bool is128KSnap = snaData.Length == 131103 || snaData.Length == 147487;
            if (snaData.Length != 49179 && !is128KSnap)
            {
                throw new Exception($"Invalid SNA File Size! Got {snaData.Length} bytes.");
            }

            // 1. Switch Machine Model to match the file format perfectly!
            SetMachineModel(is128KSnap ? MachineModel.SpectrumPlus2A : MachineModel.Spectrum48K);
            // The change takes effect now: the deferred reset would wipe the RAM and registers
            // loaded below, and 48K paging would ignore the 128K paging byte.
            _pendingReset = false;
            Memory.ResetPaging(CurrentModel);

            // 2. Restore CPU
            Cpu.I = snaData[0x00];

            Cpu.HL_Prime.Word = (ushort)(snaData[0x01] | (snaData[0x02] << 8));
            Cpu.DE_Prime.Word = (ushort)(snaData[0x03] | (snaData[0x04] << 8));
            Cpu.BC_Prime.Word = (ushort)(snaData[0x05] | (snaData[0x06] << 8));
            Cpu.AF_Prime.Word = (ushort)(snaData[0x07] | (snaData[0x08] << 8));

            Cpu.HL.Word = (ushort)(snaData[0x09] | (snaData[0x0A] << 8));
            Cpu.DE.Word = (ushort)(snaData[0x0B] | (snaData[0x0C] << 8));
            Cpu.BC.Word = (ushort)(snaData[0x0D] | (snaData[0x0E] << 8));

            Cpu.IY.Word = (ushort)(snaData[0x0F] | (snaData[0x10] << 8));
            Cpu.IX.Word = (ushort)(snaData[0x11] | (snaData[0x12] << 8));

            // Set the interrupt flag state through EI / DI
            bool iff2 = (snaData[0x13] & 0x04) != 0;
            // IFF2 is set by executing EI or DI rather than by writing it directly, so the CPU's
            // own handling of those opcodes applies.
            if (iff2) { Cpu.ExecuteOpcode(0xFB); } else { Cpu.ExecuteOpcode(0xF3); }

            Cpu.R = snaData[0x14];

            Cpu.AF.Word = (ushort)(snaData[0x15] | (snaData[0x16] << 8));
            Cpu.SP = (ushort)(snaData[0x17] | (snaData[0x18] << 8));

            // Set Interrupt Mode
            byte interruptMode = snaData[0x19];
            // Mode values other than 0–2 leave the interrupt mode unchanged.
            if (interruptMode <= 2) Cpu.InterruptMode = interruptMode;

            // 3. Restore Border and Memory
            IoBus.BorderColourIndex = snaData[0x1A];

            // 48K SNA Format (49179 bytes)
            // This format stores a pure 48K memory dump at 0x4000+. It does NOT contain 
            // the PC or bank values; the PC is popped from the restored stack.
            if (!is128KSnap)
            {
                for (int i = 0; i < 0xC000; i++)
                {
                    // Goes through Memory.Write, so the bytes land in whatever banks are mapped at
                    // that moment.
                    Memory.Write((ushort)(0x4000 + i), snaData[0x1B + i]);
                }


                // Reconstruct PC by popping from the stack pointers
                byte lowPC = Memory.Read(Cpu.SP);
                Cpu.SP++;
                byte highPC = Memory.Read(Cpu.SP);
                Cpu.SP++;
                Cpu.PC = (ushort)((highPC << 8) | lowPC);
            }
            // 128K SNA Format (131103 or 147487 bytes)                        
            // RAM banks are copied straight into the physical bank buffers.
            else
            {
                // Restore True PC
                Cpu.PC = (ushort)(snaData[0x1B + 49152] | (snaData[0x1B + 49152 + 1] << 8));

                // Read the saved 0x7FFD paging byte
                byte hardwarePortByte = snaData[0x1B + 49152 + 2];

                // SET THE HARDWARE PORT STATES UNDER OUR MEMORY BUS
                IoBus.WritePort(0x1FFD, 4);
                IoBus.WritePort(0x7FFD, hardwarePortByte);

                // Determine remaining visible banks that need cycling
                int visibleRamBank = hardwarePortByte & 0x07;

                // 0x4000, 0x8000, and visible bank
                System.Array.Copy(snaData, 27, Memory.GetRamBank(5), 0, 0x4000); // Bank 5
                System.Array.Copy(snaData, 0x401B, Memory.GetRamBank(2), 0, 0x4000); // Bank 2
                // The file offsets are 27, 27 + 16384 = 0x401B and 27 + 32768 = 0x801B. The third
                // block goes to the bank named by bits 0–2 of the paging byte.
                System.Array.Copy(snaData, 0x801B, Memory.GetRamBank(visibleRamBank), 0, 0x4000); // Visible Bank

                // Lay down all other un-restored banks sequentially
                int fileCursor = 49183; // CPU State + Headers

                for (int b = 0; b < 8; b++)
                {
                    if (b != 5 && b != 2 && b != visibleRamBank)
                    {
                        // Write bank directly into physical RAM buffer vector!
                        // We bypass Memory.Write() entirely to avoid changing visible hardware states!
                        System.Array.Copy(snaData, fileCursor, Memory.GetRamBank(b), 0, 0x4000);
                        fileCursor += 0x4000;
                    }
                }
            }
        }
    }
}
