/*
 * Helpers for driving emulated machines from tests without a window: a silent audio device,
 * booting a machine with its ROMs, frame-paced waits, typing through the keyboard rows and reading
 * the screen back as text. Every wait polls a condition every 5 ms against a wall-clock deadline,
 * and takes a frame counter only to report progress on timeout. Type is generic over how a key is
 * pressed, so the same timing serves a bare machine, through SetKey, and the desktop form, through
 * its key events.
 */
using System;
using System.Text;
using System.Threading;
using Core;
using Core.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Discards every sample, so machines built in tests need no sound output.
    /// </summary>
    public class SilentAudio : IAudioDevice
    {
        public void AddSample(bool isHigh, float freqA, float volA, float freqB, float volB, float freqC, float volC) { }
    }

    /// <summary>
    /// Drives a machine as a user would: keys through the keyboard rows, text read off the screen
    /// with the ROM's own character set.
    /// </summary>
    public static class Spectrum
    {
        /// <summary>
        /// Keyboard rows by index, each character's position being its bit in that row; '^' stands
        /// for CAPS SHIFT and '$' for SYMBOL SHIFT.
        /// </summary>
        private static readonly string[] Rows = { "^zxcv", "asdfg", "qwert", "12345", "09876", "poiuy", "\nlkjh", " $mnb" };
        /// <summary>
        /// Pairs of a symbol and the key that gives it with SYMBOL SHIFT. '+' at even index 0 is
        /// typed as 'k' with '$' held, while letters at odd positions are typed as themselves.
        /// </summary>
        private const string Symbols = "+k-j\"p.m,n;o:z=l*b/v";

        public static SpectrumMachine Boot(MachineModel model = MachineModel.Spectrum48K)
        {
            var machine = new SpectrumMachine(new SilentAudio());
            // The four ROMs go into slots 0 to 3 and the 48K ROM into slot 4; the paging tests
            // show a 48K machine reads slot 4 and the +2A slots 0 to 3.
            machine.LoadRom(RomLoader.Load("plus3-0.rom"), 0);
            machine.LoadRom(RomLoader.Load("plus3-1.rom"), 1);
            machine.LoadRom(RomLoader.Load("plus3-2.rom"), 2);
            machine.LoadRom(RomLoader.Load("plus3-3.rom"), 3);
            machine.LoadRom(RomLoader.Load("48.rom"), 4);
            machine.SetMachineModel(model);
            // Boots at high speed to reach the prompt quickly.
            machine.HighSpeedMode = true;
            machine.Start();
            WaitFor(() => ScreenText(machine).Contains("1981"), () => machine.TotalFrameCount);
            // Keys are typed at normal speed: held too long, a key repeats.
            machine.HighSpeedMode = false;
            return machine;
        }

        public static void WaitFrames(Func<long> frames, int count)
        {
            // Counts from the frame count at the call: a count of 3 at frame 100 waits until frame
            // 103 or later.
            long target = frames() + count;
            WaitFor(() => frames() >= target, frames);
        }

        /// <summary>
        /// Waits up to 60 seconds for the condition while frames keep coming.
        /// </summary>
        public static void WaitFor(Func<bool> condition, Func<long> frames)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                // frames is read only for this message; the wait never checks that frames advance.
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"still waiting after frame {frames()}");
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Each key is held for 3 frames and released for 6, since the ROM takes the same key again
        /// only after 5 frames up; press(key, true) holds it down.
        /// </summary>
        public static void Type(string text, Action<char, bool> press, Func<long> frames)
        {
            foreach (char c in text)
            {
                // Only even indexes are symbols; an odd index is the plain letter of a pair and
                // falls through to typing c itself.
                int symbol = Symbols.IndexOf(c);
                char key = symbol >= 0 && symbol % 2 == 0 ? Symbols[symbol + 1] : c;
                // SYMBOL SHIFT goes down before the key and comes up after it, so the ROM never
                // sees the key alone.
                if (symbol >= 0 && symbol % 2 == 0) press('$', true);
                press(key, true);
                WaitFrames(frames, 3);
                press(key, false);
                if (symbol >= 0 && symbol % 2 == 0) press('$', false);
                WaitFrames(frames, 6);
            }
        }

        public static void Type(SpectrumMachine machine, string text) =>
            Type(text, (key, down) => SetKey(machine, key, down), () => machine.TotalFrameCount);

        public static void SetKey(SpectrumMachine machine, char key, bool down)
        {
            // The first row holding the key wins. Clearing its bit presses the key, since a held
            // key reads as 0, and setting the bit releases it.
            for (int row = 0; row < 8; row++)
            {
                int column = Rows[row].IndexOf(key);
                if (column < 0) continue;
                if (down) machine.IoBus.KeyboardRows[row] &= (byte)~(1 << column);
                else machine.IoBus.KeyboardRows[row] |= (byte)(1 << column);
                return;
            }
            // Characters outside the table, upper-case letters among them, throw.
            throw new ArgumentException($"no key {key}");
        }

        /// <summary>
        /// The 24 text lines of the screen; a cell that matches no character reads as '~'.
        /// </summary>
        public static string ScreenText(SpectrumMachine machine)
        {
            var memory = machine.Memory;
            // The two bytes at 23606 form a little-endian address. Glyph c's eight rows are read
            // from chars + c * 8, so the space (c = 32) starts 256 bytes past that address.
            int chars = memory.Read(23606) | (memory.Read(23607) << 8);
            var text = new StringBuilder();
            for (int row = 0; row < 24; row++)
            {
                var line = new StringBuilder();
                for (int column = 0; column < 32; column++)
                {
                    char found = '~';
                    // Tries characters 32 to 127 in order and stops at the first whose eight rows
                    // all equal the cell's; a cell that matches none stays '~'.
                    for (int c = 32; c < 128 && found == '~'; c++)
                    {
                        bool same = true;
                        for (int k = 0; k < 8 && same; k++)
                        {
                            int address = 0x4000 | ((row & 0x18) << 8) | (k << 8) | ((row & 7) << 5) | column;
                            same = memory.Read((ushort)address) == memory.Read((ushort)(chars + c * 8 + k));
                        }
                        if (same) found = (char)c;
                    }
                    line.Append(found);
                }
                // Trailing blanks are trimmed, so Contains and StartsWith checks need no padding.
                text.AppendLine(line.ToString().TrimEnd());
            }
            return text.ToString();
        }

        public static byte[] Resource(string name)
        {
            // Resources are looked up in the desktop assembly; an unknown name gives a null stream
            // and the copy then throws.
            using (var stream = typeof(Desktop.Form1).Assembly.GetManifestResourceStream(name))
            using (var copy = new System.IO.MemoryStream())
            {
                stream!.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
