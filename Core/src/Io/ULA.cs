using Core.Memory;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Core.Io;

// "ULA Rendering and Contention Delay Engine"
public class ULA
{
    private readonly MemoryBus _memoryBus;
    private readonly IO_Bus _ioBus;

    // 32 * 8 = 256 pixels wide
    // 24 * 8 = 192 pixels tall
                    
    // Aligned with the classic 320x256 ZX Spectrum screen geometry
    public const int ScreenWidth = 320;
    public const int ScreenHeight = 256;

    // Frame buffer (320x256 ARGB)
    public int[] FrameBuffer { get; private set; } = new int[ScreenWidth * ScreenHeight];

    public int[] FrontBuffer { get; private set; } = new int[ScreenWidth * ScreenHeight];
    
    // Colour palette
    private readonly int[] SpectrumColours =
    {
        unchecked((int)0xFF000000), unchecked((int)0xFF0000D7), unchecked((int)0xFFD70000), unchecked((int)0xFFD700D7), // Normal
        unchecked((int)0xFF00D700), unchecked((int)0xFF00D7D7), unchecked((int)0xFFD7D700), unchecked((int)0xFFD7D7D7),
        unchecked((int)0xFF000000), unchecked((int)0xFF0000FF), unchecked((int)0xFFFF0000), unchecked((int)0xFFFF00FF), // Bright
        unchecked((int)0xFF00FF00), unchecked((int)0xFF00FFFF), unchecked((int)0xFFFFFF00), unchecked((int)0xFFFFFFFF)
    };

    public ULA(MemoryBus memoryBus, IO_Bus ioBus)
    {
        _memoryBus = memoryBus;
        _ioBus = ioBus;
        FrameBuffer = new int[ScreenWidth * ScreenHeight];
    }

    private int _ulaFrameCount; // Tracks 50Hz ULA intervals

    public int GetContentionDelay(ushort address, long currentTStates)
    {
        // 0x4000-0x7FFF contains shared video RAM (16KB)
        if (address < 0x4000 || address > 0x7FFF) return 0;

        // 69,888 T-states make one frame (312 lines of 224).
        long tstatesInFrame = currentTStates % 69888;
        
        // 14,336 to 57,343 active display pixel lines
        if (tstatesInFrame < 14336 || tstatesInFrame >= 57344) return 0;

        // The offset within the current 224-T-state line.
        int lineLocalTStates = (int)(tstatesInFrame % 224);
        
        // T-states 14 to 141 of each line form the contended memory window
        if (lineLocalTStates < 14 || lineLocalTStates > 141) return 0;

        // 8-state contention cycle pattern: 6, 5, 4, 3, 2, 1, 0, 0
        int cyclePosition = (lineLocalTStates - 14) % 8;
        return new[] { 6, 5, 4, 3, 2, 1, 0, 0 }[cyclePosition];
    }

    public void RenderScanline(int scanline)
    {
        // Indexed from 0 here, so pixel data starts at 0 and attributes at 0x1800 within this
        // array.
        byte[] videoRam = _memoryBus.GetVideoRam();
        
        // 320x256 Vertical virtual bounds
        if (scanline < 32 || scanline > 287)
        {
            // Safety boundary
            return;
        }

        int canvasRowOffset = scanline - 32;
        // BorderColourIndex selects a normal (non-bright) entry and must be 0 to 15.
        int borderColour = SpectrumColours[_ioBus.BorderColourIndex]; 
        
        // If we are inside the top or bottom border strip, just paint a solid border color line
        if (scanline < 64 || scanline > 255)
        {
            int startIdx = canvasRowOffset * ScreenWidth;
            for (int x = 0; x < ScreenWidth; x++)
            {
                FrameBuffer[startIdx + x] = borderColour;
            }
            return;
        }

        int screenYLine = scanline - 64; // Relative position inside the 192px pixel zone
        
        // Increment animation frame counter once per master frame start
        if (screenYLine == 0) _ulaFrameCount++;
        
        // Flash phase toggles every 16 frames
        bool isFlashActive = (_ulaFrameCount % 32) >= 16;

        // Fill the left border for this canvas line
        int borderStartIdx = canvasRowOffset * ScreenWidth;
        for (int x = 0; x < 32; x++)
        {
            FrameBuffer[borderStartIdx + x] = borderColour;
        }

        // ── ACTUAL ZX SPECTRUM VIDEO RAM INTERLEAVING ALGORITHM ──
        // Pixel address bits: third (2) | pixel row in char (3) | char row in third (3) | column (5)
        
        int thirdIndex = screenYLine / 64;           // 0, 1, or 2
        int charLineIndex = (screenYLine % 64) / 8;  // 0 - 7
        int pixelYInChar = screenYLine % 8;          // 0 - 7

        for (int charX = 0; charX < 32; charX++)
        {
            // Pixel VRAM byte address
            int pixelByteAddr = (thirdIndex << 11) | (pixelYInChar << 8) | (charLineIndex << 5) | charX;
            
            // Attribute VRAM byte address
            int attrBaseOffset = 0x1800; 
            // Attributes are linear, 32 per character row. Line 65 uses 0x1800 + 8 × 32 = 0x1900.
            int attrByteAddr = attrBaseOffset + (screenYLine / 8 * 32) + charX;
            
            byte pixelData = videoRam[pixelByteAddr];
            
            byte attributes = videoRam[attrByteAddr];
            int ink = attributes & 0x07;
            int paper = (attributes >> 3) & 0x07;
            // Bright selects entries 8 to 15 of the palette for both ink and paper.
            int bright = (attributes & 0x40) != 0 ? 8 : 0;
            bool isFlashing = (attributes & 0x80) != 0;

            int inkColor = SpectrumColours[ink + bright];
            int paperColor = SpectrumColours[paper + bright];

            // Authentic Spectrum Hardware Behavior:
            // If FLASH is ON, and this is the 16-frame "Flip State", swap Ink and Paper!
            if (isFlashing && isFlashActive)
            {
                int swap = inkColor;
                inkColor = paperColor;
                paperColor = swap;
            }

            // Unpack 8 horizontal pixels from this byte row
            for (int bit = 0; bit < 8; bit++)
            {
                // Bit 7 is the leftmost pixel.
                bool isInk = (pixelData & (0x80 >> bit)) != 0;
                // Offset by the 32-pixel left border, so the display occupies x = 32 to 287.
                int targetX = 32 + (charX * 8) + bit;
                FrameBuffer[borderStartIdx + targetX] = isInk ? inkColor : paperColor;
            }
        }
        
        // Fill the right border
        for (int x = 288; x < ScreenWidth; x++)
        {
            FrameBuffer[borderStartIdx + x] = borderColour;
        }
    }

    // Copies the back buffer into the front buffer
    public void CommitFrame()
    {
        // Copies the finished frame so readers of FrontBuffer never see a half-drawn frame while
        // the next one is rendered.
        Array.Copy(FrameBuffer, FrontBuffer, FrameBuffer.Length);
    }
}
