/*
 * Overlays Low and High bytes on one 16-bit Word, sharing the same storage.
 */
using System.Runtime.InteropServices;

namespace Core.Cpu
{
    [StructLayout(LayoutKind.Explicit)]
    public struct RegisterPair
    {
        [FieldOffset(0)] public ushort Word;
        [FieldOffset(0)] public byte Low;
        [FieldOffset(1)] public byte High;
    }
}
