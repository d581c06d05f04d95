/*
 * Tests for the tape deck and the TZX parser. A booted machine loads the bundled program, the
 * parser reads TZX headers and every supported block kind from hand-built bytes, and the deck's
 * ear pulses are measured one T-state at a time for TAP and TZX blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Io;
using Xunit;

namespace Tests
{
    public class TapeTests
    {
        [Theory]
        [InlineData("Desktop.ROMS.TAP.Hello.TAP", true)]
        [InlineData("Desktop.ROMS.TAP.Hello.TAP", false)]
        [InlineData("Desktop.ROMS.TZX.Hello.TZX", true)]
        public void BundledProgramLoadsAndRuns(string resource, bool fastLoad)
        {
            var machine = Spectrum.Boot();
            byte[] data = Spectrum.Resource(resource);
            // TZX files go through the parser and reach the deck as blocks; TAP bytes are loaded
            // as they are.
            if (resource.EndsWith(".TZX")) machine.TapeDeck.LoadTzxData(TzxParser.Parse(data));
            else machine.TapeDeck.LoadTapData(data);
            machine.EnableFastLoad = fastLoad;
            // Without fast load, the tape must be playing for the ROM to read it in real time.
            if (!fastLoad) machine.TapeDeck.Play();

            Spectrum.Type(machine, "load \"\"\n");
            // High speed is turned on only after typing, since keys are typed at normal speed.
            machine.HighSpeedMode = true;
            Spectrum.WaitFor(() => Spectrum.ScreenText(machine).Contains("Hello, Spectrum!"), () => machine.TotalFrameCount);
            machine.Stop();
        }

        /// <summary>
        /// Prepends the ten-byte TZX header, the signature text, 0x1A and two version bytes, before
        /// the first block.
        /// </summary>
        private static byte[] Tzx(params byte[] blocks) =>
            new byte[] { (byte)'Z', (byte)'X', (byte)'T', (byte)'a', (byte)'p', (byte)'e', (byte)'!', 0x1A, 1, 20 }.Concat(blocks).ToArray();

        [Fact]
        public void TzxParserReadsEachBlockKind()
        {
            // Multi-byte fields are little-endian. In the first block, 0xE8, 0x03 is the 1000 ms
            // pause and 0x02, 0x00 the data length 2. The turbo block's pilot 0x78, 0x08 is 2168,
            // and its three-byte length is 1. The pure data block's length 0x02, 0x00, 0x00 is 2.
            // The archive block has length 8 and two entries of the same type.
            var blocks = TzxParser.Parse(Tzx(
                0x10, 0xE8, 0x03, 0x02, 0x00, 0xFF, 0xAA,
                0x11, 0x78, 0x08, 0x9B, 0x02, 0xDF, 0x02, 0x57, 0x03, 0xAE, 0x06, 0x7F, 0x1F, 6, 0x00, 0x00, 0x01, 0x00, 0x00, 0x42,
                0x12, 0x10, 0x00, 0x03, 0x00,
                0x13, 0x02, 0x2C, 0x01, 0x90, 0x01,
                0x14, 0xF4, 0x01, 0xE8, 0x03, 3, 0x01, 0x00, 0x02, 0x00, 0x00, 0x80, 0xE0,
                0x20, 0x00, 0x00,
                0x21, 2, (byte)'G', (byte)'1', 0x22,
                0x30, 2, (byte)'h', (byte)'i',
                0x32, 8, 0, 2, 0x00, 1, (byte)'T', 0x00, 1, (byte)'U'));

            // 0x22 has no body, so the group end follows the group name directly.
            Assert.Equal(new[] { 0x10, 0x11, 0x12, 0x13, 0x14, 0x20, 0x21, 0x22, 0x30, 0x32 }, blocks.Select(b => b.BlockId));
            var standard = (StandardSpeedBlock)blocks[0];
            Assert.Equal(1000, standard.PauseAfterMs);
            Assert.Equal(new byte[] { 0xFF, 0xAA }, standard.Data);
            var turbo = (TurboSpeedBlock)blocks[1];
            Assert.Equal((2168, 667, 735, 855, 1710, 8063, 6, 1), (turbo.PilotPulseLength, turbo.SyncFirstPulseLength, turbo.SyncSecondPulseLength,
                turbo.ZeroBitPulseLength, turbo.OneBitPulseLength, turbo.PilotToneLength, turbo.UsedBitsInLastByte, turbo.DataLength));
            Assert.Equal(new byte[] { 0x42 }, turbo.Data);
            Assert.Equal((16, 3), (((TurboSpeedBlock.PureToneBlock)blocks[2]).PulseLength, ((TurboSpeedBlock.PureToneBlock)blocks[2]).PulseCount));
            Assert.Equal(new ushort[] { 300, 400 }, ((TurboSpeedBlock.PulseSequenceBlock)blocks[3]).Pulses);
            var pure = (TurboSpeedBlock.PureDataBlock)blocks[4];
            Assert.Equal((500, 1000, 3, 1, 2), (pure.ZeroBitPulseLength, pure.OneBitPulseLength, pure.UsedBitsInLastByte, pure.PauseAfterMs, pure.DataLength));
            Assert.Equal("G1", ((TurboSpeedBlock.GroupStartBlock)blocks[6]).GroupName);
            Assert.Equal("hi", ((TurboSpeedBlock.TextDescriptionBlock)blocks[8]).Description);
            Assert.Equal("U", ((ArchiveInfoBlock)blocks[9]).Metadata[0]); // a repeated type keeps the last text
        }

        [Fact]
        public void TzxParserRefusesABadSignatureAndAnUnsupportedBlock()
        {
            var bad = Tzx();
            // Byte 6 is the last character of the signature.
            bad[6] = (byte)'?';
            Assert.Equal("Invalid TZX Signature! Is this a real TZX file?", Assert.Throws<Exception>(() => TzxParser.Parse(bad)).Message);
            // The zero-length text block is read first, then the unsupported 0x15 stops the parse
            // with its id in the message.
            Assert.Contains("0x15", Assert.Throws<NotImplementedException>(() => TzxParser.Parse(Tzx(0x30, 0, 0x15, 0))).Message);
        }

        // Pulse lengths in T-states, one Update(1) at a time, until no edge comes for 4,000,000 T-states.
        private static List<int> Pulses(TapManager deck)
        {
            var pulses = new List<int>();
            bool level = deck.EarBit;
            // since counts Update calls from the previous edge, including the one that flips the
            // level, so an edge on the third call adds 3. The loop ends once 4,000,000 calls pass
            // without an edge.
            for (int since = 1; since < 4_000_000; since++)
            {
                deck.Update(1);
                if (deck.EarBit == level) continue;
                level = deck.EarBit;
                pulses.Add(since);
                since = 0;
            }
            return pulses;
        }

        private static IEnumerable<int> Repeat(int length, int count) => Enumerable.Repeat(length, count);

        [Fact]
        public void StandardBlocksPlayPilotSyncBitsAndPause()
        {
            var deck = new TapManager();
            // Two TAP blocks, each a two-byte little-endian length followed by its bytes: flag
            // 0x00 with 0x01, then flag 0xFF alone.
            deck.LoadTapData(new byte[] { 2, 0, 0x00, 0x01, 1, 0, 0xFF });
            deck.Play();

            // Flag 0x00 gets a pilot of 8063 pulses and flag 0xFF one of 3223. The first block's
            // 16 bits are fifteen zeros and a one, two pulses per bit: 30 of 855 and 2 of 1710.
            // 0xFF gives 16 pulses of 1710. Each block ends with a one-second pause of 3,500,000
            // T-states.
            var expected = Repeat(2168, 8063).Concat(new[] { 667, 735 }).Concat(Repeat(855, 30)).Concat(Repeat(1710, 2)).Concat(new[] { 3_500_000 })
                .Concat(Repeat(2168, 3223)).Concat(new[] { 667, 735 }).Concat(Repeat(1710, 16)).Concat(new[] { 3_500_000 });
            Assert.Equal(expected, Pulses(deck));
            // After the last pause the deck has no blocks left.
            Assert.False(deck.HasBlocks);
        }

        [Fact]
        public void TzxToneSequencePauseAndUsedBits()
        {
            var deck = new TapManager();
            deck.LoadTzxData(new List<TzxBlock>
            {
                new TurboSpeedBlock.PureToneBlock { PulseLength = 100, PulseCount = 2 },
                new TurboSpeedBlock.PulseSequenceBlock { PulseCount = 2, Pulses = new ushort[] { 300, 400 } },
                new TurboSpeedBlock.PauseBlock { PauseDurationMs = 0 },
                new TurboSpeedBlock.PureDataBlock { ZeroBitPulseLength = 500, OneBitPulseLength = 1000, UsedBitsInLastByte = 3, PauseAfterMs = 1, Data = new byte[] { 0x80, 0xE0 } }
            });
            deck.Play();
            // The pause of 0 ends the train here, before the data block.
            Assert.Equal(new[] { 100, 100, 300, 400 }, Pulses(deck));

            // The pause of 0 stopped the tape; Play goes on with the next block.
            Assert.True(deck.HasBlocks);
            deck.Play();
            // 0x80 gives a one and then seven zeros (2 pulses of 1000, 14 of 500). Only the top 3
            // bits of 0xE0 are used, three ones (6 of 1000). The 1 ms pause is 3500 T-states.
            Assert.Equal(Repeat(1000, 2).Concat(Repeat(500, 14)).Concat(Repeat(1000, 6)).Concat(new[] { 3500 }), Pulses(deck));
        }
    }
}
