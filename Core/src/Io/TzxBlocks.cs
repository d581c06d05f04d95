/*
 * Block types the tape player queues; each has a fixed BlockId.
 */
using System.Collections.Generic;

namespace Core.Io
{
    public abstract class TzxBlock
    {
        public abstract int BlockId { get; }
    }

    public class StandardSpeedBlock : TzxBlock
    {
        public override int BlockId => 0x10;
        /// <summary>
        /// TapManager multiplies this by 3500 to get T-states.
        /// </summary>
        public ushort PauseAfterMs { get; set; }
        /// <summary>
        /// Playback goes by Data.Length.
        /// </summary>
        public ushort DataLength { get; set; }
        public byte[] Data { get; set; } = System.Array.Empty<byte>();
    }

    public class ArchiveInfoBlock : TzxBlock
    {
        public override int BlockId => 0x32;
        public Dictionary<byte, string> Metadata { get; set; } = new Dictionary<byte, string>();
    }
}
