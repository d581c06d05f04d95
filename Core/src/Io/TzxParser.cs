/*
 * Turns a TZX tape image held in a byte array into a list of block objects, one per block, in file
 * order. Parse checks the 8-byte signature and reads past the two version bytes. It then loops,
 * reading a one-byte block ID and switching to a case that reads that block's little-endian fields
 * through a BinaryReader and adds the matching object. The block classes only carry the parsed
 * values plus their ID. An ID with no case throws, so the caller gets either every block or an
 * exception.
 */
using Console = System.Console;

// TZX Parser and Block Definitions

namespace Core.Io;

/// <summary>
/// Fields of a turbo-speed data block (ID 0x11), assigned by Parse in the same order the bytes
/// appear in the file; the other block types are nested inside it and are reached as
/// TurboSpeedBlock.Name.
/// </summary>
public class TurboSpeedBlock : TzxBlock
{
    public override int BlockId => 0x11;

    public ushort PilotPulseLength { get; set; }
    public ushort SyncFirstPulseLength { get; set; }
    public ushort SyncSecondPulseLength { get; set; }
    public ushort ZeroBitPulseLength { get; set; }
    public ushort OneBitPulseLength { get; set; }
    public ushort PilotToneLength { get; set; }
    /// <summary>
    /// Kept exactly as read; Parse does not trim or mask Data according to this value.
    /// </summary>
    public byte UsedBitsInLastByte { get; set; }
    public ushort PauseAfterMs { get; set; }

    /// <summary>
    /// An int rather than a ushort because the file stores this length in three bytes, which allows
    /// values up to 16,777,215.
    /// </summary>
    public int DataLength { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public class TextDescriptionBlock : TzxBlock
    {
        public override int BlockId => 0x30;
        public string Description { get; set; } = string.Empty;
    }

    public class PauseBlock : TzxBlock
    {
        public override int BlockId => 0x20;
        public ushort PauseDurationMs { get; set; }
    }

    public class GroupStartBlock : TzxBlock
    {
        public override int BlockId => 0x21;
        public string GroupName { get; set; } = string.Empty;
    }

    public class GroupEndBlock : TzxBlock
    {
        public override int BlockId => 0x22;
    }
    
    public class PureToneBlock : TzxBlock
    {
        public override int BlockId => 0x12;
        public ushort PulseLength { get; set; }
        public ushort PulseCount { get; set; }
    }

    public class PulseSequenceBlock : TzxBlock
    {
        public override int BlockId => 0x13;
        /// <summary>
        /// An int so it can hold 256, which the file encodes as a count byte of 0.
        /// </summary>
        public int PulseCount { get; set; }
        public ushort[] Pulses { get; set; } = Array.Empty<ushort>();
    }

    public class PureDataBlock : TzxBlock
    {
        public override int BlockId => 0x14;
        public ushort ZeroBitPulseLength { get; set; }
        public ushort OneBitPulseLength { get; set; }
        public byte UsedBitsInLastByte { get; set; }
        public ushort PauseAfterMs { get; set; }
        public int DataLength { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }
}

public class TzxParser
{
    /// <summary>
    /// Reads strictly sequentially, so each case must consume exactly the bytes of its block;
    /// reading one byte too few or too many would make the next ReadByte land mid-block and treat
    /// data as a block ID. A fixed-size read past the end throws EndOfStreamException.
    /// </summary>
    public static List<TzxBlock> Parse(byte[] fileBytes)
    {
        var parsedBlocks = new List<TzxBlock>();

        using var ms = new MemoryStream(fileBytes);
        using var reader = new BinaryReader(ms);

        var signature = reader.ReadBytes(8);
        string sigText = System.Text.Encoding.ASCII.GetString(signature);
        // The eight header bytes must decode through ASCII to exactly this text, ending in the
        // 0x1A byte; any other header stops parsing before any block is read.
        if (sigText != "ZXTape!\x1A")
        {
            throw new Exception("Invalid TZX Signature! Is this a real TZX file?");
        }

        byte versionMajor = reader.ReadByte();
        byte versionMinor = reader.ReadByte();
        

        // The header takes ten bytes, so the first block ID is read at offset 10; the loop ends
        // only when the last block finishes exactly at the end of the array.
        while (ms.Position < ms.Length)
        {
            byte blockId = reader.ReadByte();
         

            switch (blockId)
            {
                case 0x10: // Standard Speed Data (ROM loaders)
                    var stdBlock = new StandardSpeedBlock
                    {
                        PauseAfterMs = reader.ReadUInt16(),
                        DataLength = reader.ReadUInt16()
                    };
                    // ReadBytes returns a shorter array when the stream ends early, so Data.Length
                    // can be smaller than DataLength without an exception.
                    stdBlock.Data = reader.ReadBytes(stdBlock.DataLength);
                    parsedBlocks.Add(stdBlock);
                    break;

                case 0x11: // Turbo Speed Data
                    var turboBlock = new TurboSpeedBlock
                    {
                        PilotPulseLength = reader.ReadUInt16(),
                        SyncFirstPulseLength = reader.ReadUInt16(),
                        SyncSecondPulseLength = reader.ReadUInt16(),
                        ZeroBitPulseLength = reader.ReadUInt16(),
                        OneBitPulseLength = reader.ReadUInt16(),
                        PilotToneLength = reader.ReadUInt16(),
                        UsedBitsInLastByte = reader.ReadByte(),
                        PauseAfterMs = reader.ReadUInt16()
                    };

                    // 3-byte length value in Little-Endian
                    byte lLow = reader.ReadByte();
                    byte lHigh = reader.ReadByte();
                    byte lUpper = reader.ReadByte();
                    // Example: bytes 0x34, 0x12, 0x01 give 0x34 | 0x1200 | 0x10000 = 0x011234,
                    // which is 70,196 data bytes.
                    turboBlock.DataLength = lLow | (lHigh << 8) | (lUpper << 16);
                    
                    turboBlock.Data = reader.ReadBytes(turboBlock.DataLength);
                    parsedBlocks.Add(turboBlock);
                    break;
                
                case 0x12: // Pure Tone
                    parsedBlocks.Add(new TurboSpeedBlock.PureToneBlock
                    {
                        PulseLength = reader.ReadUInt16(),
                        PulseCount = reader.ReadUInt16()
                    });
                    break;

                case 0x13: // Pulse Sequence
                    var pulseSeqBlock = new TurboSpeedBlock.PulseSequenceBlock();
                    byte countVal = reader.ReadByte();
                    // A count byte of 0 stands for 256, so counts run from 1 to 256; each pulse is
                    // two bytes, so a count of 3 consumes 6 more bytes.
                    pulseSeqBlock.PulseCount = countVal == 0 ? 256 : countVal;
                    pulseSeqBlock.Pulses = new ushort[pulseSeqBlock.PulseCount];
                    for (int p = 0; p < pulseSeqBlock.PulseCount; p++)
                        pulseSeqBlock.Pulses[p] = reader.ReadUInt16();
                    parsedBlocks.Add(pulseSeqBlock);
                    break;

                case 0x14: // Pure Data
                    var pureDataBlock = new TurboSpeedBlock.PureDataBlock
                    {
                        ZeroBitPulseLength = reader.ReadUInt16(),
                        OneBitPulseLength = reader.ReadUInt16(),
                        UsedBitsInLastByte = reader.ReadByte(),
                        PauseAfterMs = reader.ReadUInt16()
                    };
                    byte pdLow = reader.ReadByte();
                    byte pdHigh = reader.ReadByte();
                    byte pdUpper = reader.ReadByte();
                    // Same three-byte little-endian length as the turbo block, so this length can
                    // also exceed 65,535.
                    pureDataBlock.DataLength = pdLow | (pdHigh << 8) | (pdUpper << 16);
                    pureDataBlock.Data = reader.ReadBytes(pureDataBlock.DataLength);
                    parsedBlocks.Add(pureDataBlock);
                    break;
                
                case 0x20: // Pause / Stop the Tape
                    parsedBlocks.Add(new TurboSpeedBlock.PauseBlock
                    {
                        PauseDurationMs = reader.ReadUInt16()
                    });
                    break;

                case 0x21: // Group Start
                    byte gNameLen = reader.ReadByte();
                    // The one-byte length limits the name to 255 bytes; ASCII decoding turns any
                    // byte above 0x7F into '?'.
                    string gName = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(gNameLen));
                    parsedBlocks.Add(new TurboSpeedBlock.GroupStartBlock { GroupName = gName });
                    break;

                case 0x22: // Group End
                    parsedBlocks.Add(new TurboSpeedBlock.GroupEndBlock());
                    break;

                case 0x30: // Text Description
                    byte tLen = reader.ReadByte();
                    string tText = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(tLen));
                    parsedBlocks.Add(new TurboSpeedBlock.TextDescriptionBlock { Description = tText });
                    break;

                case 0x32: // Archive Info
                    var archiveBlock = new ArchiveInfoBlock();
                    // The two-byte block length is consumed but not used to skip ahead; the reader
                    // position follows the per-string counts read in the loop below.
                    ushort totalLength = reader.ReadUInt16();
                    byte numStrings = reader.ReadByte();
                    for (int i = 0; i < numStrings; i++)
                    {
                        byte type = reader.ReadByte();
                        byte len = reader.ReadByte();
                        string text = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(len));
                        // A repeated type byte overwrites the earlier entry, so the last string
                        // with a given type is the one kept.
                        archiveBlock.Metadata[type] = text;
                    }
                    parsedBlocks.Add(archiveBlock);
                    break;

                default:
                    // No case knows how many bytes an unlisted block occupies, so parsing cannot
                    // skip it and stops here for the whole file.
                    throw new NotImplementedException($"TZX Block ID 0x{blockId:X2} is not supported yet!");
            }
        }

        return parsedBlocks;
    }
}
