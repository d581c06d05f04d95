/*
 * Shows a live view of the emulated machine: register labels, frame statistics, a 640-byte hex
 * dump, five stack words and eight disassembled instructions, all read from the Z80, the memory
 * bus and the main form passed to the constructor. The designer wires a timer (Interval 1), the
 * refresh button and every edit of the address box to UpdateDisplay, which refreshes the labels
 * and then calls the memory, stack and disassembly views in turn. None of the views write to the
 * CPU or memory; the only writes out are btnStep_Click calling Step and the breakpoint button
 * setting or clearing the main form's Breakpoint. The disassembler is a hand-written switch that
 * reads opcode and operand bytes straight from the bus and uses each instruction's length to find
 * the next one.
 */
using Core.Cpu;
using Core.Memory;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Desktop;

public partial class DebuggerForm : Form
{
    /// <summary>
    /// The CPU whose registers, flags, counters and PC are read on every refresh; btnStep_Click is
    /// the only place here that advances it.
    /// </summary>
    private readonly Z80 _cpu;
    /// <summary>
    /// Every byte shown in the hex dump, the stack list and the disassembly comes through this
    /// bus's Read, one address at a time.
    /// </summary>
    private readonly MemoryBus _memoryBus;
    /// <summary>
    /// The main form supplies the frame counters and FPS shown in the labels and receives the
    /// breakpoint address set from this window.
    /// </summary>
    private readonly Form1 _mainForm;

    /// <summary>
    /// All three references must be non-null before the first refresh runs, because UpdateDisplay
    /// dereferences each of them with no null checks.
    /// </summary>
    public DebuggerForm(Z80 cpu, MemoryBus memoryBus, Form1 mainForm)
    {
        // InitializeComponent must run first because it creates every control the rest of the
        // constructor and the update methods touch.
        InitializeComponent();
        _cpu = cpu;
        _memoryBus = memoryBus;
        _mainForm = mainForm;

        // Setting this text changes it from the designer's "Memory Start", which raises
        // TextChanged and so runs btnRefreshMemory_Click and a full UpdateDisplay; that is why the
        // three fields are assigned above this line, since the refresh reads them.
        txtMemoryStart.Text = "0000";
        UpdateDisplay();
        // UpdateDisplay already ends by refreshing the stack and disassembly views, so these two
        // calls repeat that work once more; each view clears its list before filling it, so the
        // result is the same list rather than duplicates.
        UpdateStackView();
        UpdateDisassemblyView();
    }

    /// <summary>
    /// Executes one instruction and refreshes the window. If Step throws, the exception text is
    /// shown in a message box and UpdateDisplay is skipped for that click, leaving the labels as
    /// they were until the next timer tick redraws them.
    /// </summary>
    private void btnStep_Click(object sender, EventArgs e)
    {
        // 1. Tell the CPU to step
        try
        {
            // Step is the only call in this form that changes CPU state; every other method here
            // only reads.
            _cpu.Step();

            // 2. Update our UI to reflect the new state
            UpdateDisplay();
        }
        catch (Exception ex)
        {
            // The box is modal, so the window waits for OK before handling further clicks; the CPU
            // is left in whatever state Step reached before it threw.
            MessageBox.Show(ex.Message, "CPU Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// NumberStyles.HexNumber accepts bare hex digits with optional surrounding white space and no
    /// "0x" prefix, so "8000" gives 0x8000 while "0x8000", an empty box or a value above FFFF such
    /// as "10000" fails to parse. Any failure clears the breakpoint, so emptying the box and
    /// clicking the button is the way to remove it.
    /// </summary>
    private void btnSetBreakpoint_Click(object sender, EventArgs e)
    {
        // We parse the hex string into a 16-bit unsigned integer
        if (ushort.TryParse(txtBreakpoint.Text, NumberStyles.HexNumber, null, out ushort value))
        {
            // The parsed value becomes the main form's breakpoint; how and when it is checked is
            // up to Form1, this form only stores it.
            _mainForm.Breakpoint = value;
        }
        else
        {
            // Storing null rather than keeping the old value means a typo removes the existing
            // breakpoint instead of leaving it in place.
            _mainForm.Breakpoint = null;
        }
    }

    /// <summary>
    /// Also subscribed to txtMemoryStart.TextChanged in the designer, so every keystroke in the
    /// address box triggers a full refresh, not just a click; the sender and event arguments are
    /// ignored.
    /// </summary>
    private void btnRefreshMemory_Click(object sender, EventArgs e)
    {
        UpdateDisplay();
    }

    /// <summary>
    /// The designer enables this timer with a one millisecond interval, so the whole window is
    /// rebuilt on each tick, including clearing and refilling both list boxes and re-decoding eight
    /// instructions.
    /// </summary>
    private void uiUpdateTimer_Tick(object sender, EventArgs e)
    {
        UpdateDisplay();
    }

    /// <summary>
    /// Rebuilds every view from current state in a fixed order: register and flag labels, the
    /// T-state count, the main form's frame statistics, then the memory dump, stack list and
    /// disassembly. Nothing is cached between calls, so the output always reflects state at the
    /// moment of the call.
    /// </summary>
    private void UpdateDisplay()
    {
        // --- Update Registers (AF, BC, DE, HL, IX, IY) ---
        lblAF.Text = $"AF: {_cpu.AF.Word:X4}";
        // The register pairs are read through their Word property and formatted with X4, always
        // four upper-case hex digits with leading zeros, so a pair holding 0x00FF shows as "BC:
        // 00FF".
        lblBC.Text = $"BC: {_cpu.BC.Word:X4}";
        lblDE.Text = $"DE: {_cpu.DE.Word:X4}";
        lblHL.Text = $"HL: {_cpu.HL.Word:X4}";
        // PC and SP are formatted directly rather than through a Word property, but give the same
        // four-digit hex text.
        lblPC.Text = $"PC: {_cpu.PC:X4}";
        lblSP.Text = $"SP: {_cpu.SP:X4}";
        lblIX.Text = $"IX: {_cpu.IX.Word:X4}";
        lblIY.Text = $"IY: {_cpu.IY.Word:X4}";
        // The two interrupt flip-flops and the interrupt mode are shown with default formatting,
        // whatever their types' ToString produces.
        lblIff1.Text = $"IFF1: {_cpu.IFF1}";
        lblIff2.Text = $"IFF2: {_cpu.IFF2}";
        lblIE.Text = $"Interrupt Mode: {_cpu.InterruptMode}";

        // The flag text is built by the CPU's own GetFlagsString; this form only prefixes it.
        lblFlags.Text = "Flags: " + _cpu.GetFlagsString();

        // --- Update T-States Counter ---
        lblTStates.Text = $"T-States: {_cpu.TotalTStates}";

        // The frame total is shown in decimal as the main form reports it.
        lblFrames.Text = $"Frames Rendered: {_mainForm.TotalFrameCount}";
        // FrameTime is converted to float and printed with one decimal place in the current
        // culture, so 19.96 is shown as "20.0ms".
        lblFrameTime.Text = $"Frame Time: {(float)_mainForm.FrameTime:F1}ms";
        // Two decimal places; a rate of 50 shows as "50.00".
        lblFPS.Text = $"FPS: {_mainForm.FramesPerSecond:F2}";

        // The three views run last and each reads the bus or the list boxes independently, so
        // their order only affects drawing, not results.
        UpdateMemoryView();
        UpdateStackView();
        UpdateDisassemblyView();
    }

    /// <summary>
    /// Dumps 40 rows of 16 bytes starting at the hex address typed in txtMemoryStart, 640 bytes in
    /// total, each row prefixed by its four-digit address. The address is re-parsed on every
    /// refresh, so partial typing is shown immediately: typing "4" alone dumps from 0x0004.
    /// </summary>
    private void UpdateMemoryView()
    {
        // Changing this count changes how many rows are built per refresh; each row costs 16 bus
        // reads.
        int linesPerRefresh = 40; // Display 40 lines of Memory at a time

        // --- Update Memory View (Hex Dump) ---
        if (!ushort.TryParse(txtMemoryStart.Text, NumberStyles.HexNumber, null, out ushort startAddress))
        {
            // Handle invalid hex address input gracefully
            txtMemoryView.Text = "Invalid Hex Address!";
            // The placeholder text "Memory Start", an empty box, a "0x" prefix or a value above
            // FFFF all land here and replace the whole dump with the error message.
            return;
        }

        // Each line shows 16 bytes
        System.Text.StringBuilder sb = new();
        // Rows are built into one StringBuilder and assigned to the box once at the end, rather
        // than appending to the RichTextBox row by row.
        for (int i = 0; i < linesPerRefresh; i++)
        {
            // The sum is computed as int and cast back to ushort, so row addresses wrap at the top
            // of memory: starting at 0xFFF8, row 1 is (ushort)(0xFFF8 + 16) = 0x0008, and later
            // rows continue upward from there.
            ushort currentAddress = (ushort)(startAddress + (i * 16));
            sb.Append($"{currentAddress:X4}: ");

            for (int j = 0; j < 16; j++)
            {
                // currentAddress is promoted to int here, so the sum can exceed 0xFFFF and bytes
                // past the top are left out rather than wrapped: starting at 0xFFF8, row 0 shows
                // only the 8 bytes FFF8 to FFFF, while the wrapped rows after it are full.
                if (currentAddress + j <= 0xFFFF)
                {
                    // Each byte is fetched through the bus, so the dump shows whatever the bus
                    // returns for that address, ROM and RAM alike.
                    byte val = _memoryBus.Read((ushort)(currentAddress + j));
                    sb.Append($"{val:X2} ");
                }
            }
            // Every row ends with a line break, including short and wrapped ones.
            sb.AppendLine();
        }
        // Assigning Text replaces the whole content, discarding any edits typed into the view box
        // since the last refresh.
        txtMemoryView.Text = sb.ToString();
    }

    /// <summary>
    /// Lists up to five 16-bit words starting at SP, each shown as "address: value", moving up two
    /// bytes per entry. The list is cleared first so entries never accumulate across refreshes.
    /// </summary>
    private void UpdateStackView()
    {
        // --- Update Stack View ---
        lstStack.Items.Clear();

        // Five words covers ten bytes above SP when none of them run past the end of memory.
        int numberOfItemsToView = 5;

        // SP is copied into an int so that adding 2 can reach 0x10000 and be caught by the check
        // below instead of wrapping to 0x0000.
        int stackPointer = _cpu.SP;

        // When SP is 0xFFFF the first check already fails, so the list holds only "FFFF: [End of
        // Mem]" and no values; a word there would need byte 0x10000.
        for (int i = 0; i < numberOfItemsToView; i++)
        {
            // Prevent crash if stack goes beyond 0xFFFF
            if (stackPointer > 0xFFFE)
            {
                // Once the pointer passes 0xFFFE, a marker is listed and the loop ends. Example:
                // SP 0xFFFA lists 0xFFFA, 0xFFFC and 0xFFFE, then shows the marker at 10000.
                lstStack.Items.Add($"{stackPointer:X4}: [End of Mem]");
                // Leaving the loop here means the marker is always the last line and at most one
                // marker is shown.
                break;
            }

            // Words are stored low byte first: the byte at SP is the low half and the byte at SP +
            // 1 the high half.
            byte lowByte = _memoryBus.Read((ushort)stackPointer);
            byte highByte = _memoryBus.Read((ushort)(stackPointer + 1));
            // With 0x34 at SP and 0x12 at SP + 1, the value is (0x12 << 8) | 0x34 = 0x1234.
            ushort stackValue = (ushort)((highByte << 8) | lowByte);

            // The address column uses the int pointer, always four digits here because the loop
            // only reaches this line while it is at most 0xFFFE.
            lstStack.Items.Add($"{stackPointer:X4}: {stackValue:X4}");

            // The check above keeps the pointer at 0xFFFE or below here, and as an int it does not
            // wrap past 0xFFFF.
            stackPointer += 2;
        }
    }

    /// <summary>
    /// Decodes eight instructions forward from the current PC, reading bytes through the bus, and
    /// lists each as "address: text". Each instruction's byte length decides where the next one
    /// starts, so a wrong length for one opcode misaligns every line after it; the decoding is
    /// purely for display and changes no state.
    /// </summary>
    private void UpdateDisassemblyView()
    {
        // Cleared first so each refresh shows exactly the instructions following the current PC.
        lstDisassembly.Items.Clear();

        // Start disassembling from the current Program Counter
        ushort pc = _cpu.PC;
        // Changing this count changes how many lines are listed; the decoder has no other limit.
        int linesToDisassemble = 8; // Show the next 8 instructions

        // After each line the address advances by length and is cast back to ushort, so decoding
        // wraps at the top of memory: an instruction of length 3 at 0xFFFF is followed by one at
        // 0x0002.
        for (int i = 0; i < linesToDisassemble; i++)
        {
            // Operand reads below also cast pc + 1, pc + 2 and pc + 3 to ushort, so an instruction
            // near 0xFFFF takes its operands from the start of memory.
            byte opcode = _memoryBus.Read(pc);
            string assembly;
            // Any case that does not set length, including the default for unknown opcodes,
            // advances by one byte and tries the next byte as an opcode.
            int length = 1; // Default length is 1 byte (only the opcode)
            // These four locals are declared inside the loop, so each instruction starts with them
            // reset; they are only set by the CB, DD CB and FD CB paths.
            byte cbOpcode = 0;
            int regIndex = 0;
            int cbGroup = 0;
            int cbBitIndicator = 0;
            // Register order follows the 3-bit register field used by the CB decoding: index 6 is
            // the memory operand (HL) and index 7 is A.
            string[] regs = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
            string regName = "";

            // Every path through this switch must assign assembly; C# definite-assignment rules
            // reject the read after the switch otherwise, so a new case without it fails to
            // compile. All sections share one declaration space, which is why each case names its
            // operand local differently.
            switch (opcode)
            {
                // --- Row 0x0X ---
                case 0x00:
                    assembly = "NOP";
                    break;
                case 0x01:
                    // 16-bit operands are little-endian: with bytes 01 00 40 at pc, the low byte
                    // 0x00 at pc + 1 and high byte 0x40 at pc + 2 combine to "LD BC, 0x4000".
                    ushort nn01 = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD BC, 0x{nn01:X4}";
                    // Length 3 counts the opcode plus the two operand bytes, so the next line
                    // starts past the operand.
                    length = 3; break;
                case 0x02:
                    assembly = "LD (BC), A";
                    break;
                case 0x03:
                    assembly = "INC BC";
                    break;
                case 0x08:
                    assembly = "EX AF, AF'";
                    break;
                case 0x0A:
                    assembly = "LD A, (BC)";
                    break;
                case 0x12:
                    assembly = "LD (DE), A";
                    break;
                case 0x13:
                    assembly = "INC DE";
                    break;
                case 0x33:
                    assembly = "INC SP";
                    break;

                case 0x0B:
                    assembly = "DEC BC";
                    break;
                case 0x3B:
                    assembly = "DEC SP";
                    break;

                // --- 0x04 - 0x3C (INC R8) ---
                case 0x04:
                    assembly = "INC B";
                    break;
                case 0x0C:
                    assembly = "INC C";
                    break;
                case 0x14:
                    assembly = "INC D";
                    break;
                case 0x1C:
                    assembly = "INC E";
                    break;
                case 0x24:
                    assembly = "INC H";
                    break;
                case 0x2C:
                    assembly = "INC L";
                    break;
                case 0x34:
                    assembly = "INC (HL)";
                    break;
                case 0x3C:
                    assembly = "INC A";
                    break;

                // --- 0x05 - 0x3D (DEC R8) ---
                case 0x05:
                    assembly = "DEC B";
                    break;
                case 0x0D:
                    assembly = "DEC C";
                    break;
                case 0x15:
                    assembly = "DEC D";
                    break;
                case 0x1D:
                    assembly = "DEC E";
                    break;
                case 0x25:
                    assembly = "DEC H";
                    break;
                case 0x2D:
                    assembly = "DEC L";
                    break;
                case 0x35:
                    assembly = "DEC (HL)";
                    break;
                case 0x3D:
                    assembly = "DEC A";
                    break;

                // --- Row 0x06 - 0x0E (8-bit Load Immediate) ---
                case 0x06:
                    // An 8-bit immediate sits in the single byte after the opcode and is shown as
                    // two hex digits.
                    byte n06 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD B, 0x{n06:X2}";
                    length = 2; break;

                case 0x09:
                    assembly = "ADD HL, BC";
                    break;

                case 0x19:
                    assembly = "ADD HL, DE";
                    break;

                case 0x29:
                    assembly = "ADD HL, HL";
                    break;

                case 0x39:
                    assembly = "ADD HL, SP";
                    break;

                case 0x0E:
                    byte n0E = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD C, 0x{n0E:X2}";
                    length = 2; break;
                case 0x0F:
                    assembly = "RRCA";
                    break;

                // --- Row 0x10 - 0x1E ---
                case 0x10:
                    // The offset byte is reinterpreted as signed, giving a range of -128 to +127.
                    sbyte offset10 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    // The target is relative to the address after the two-byte instruction: at
                    // 0x8000 an offset byte of 0xFE (-2) gives 0x8000 + 2 - 2 = 0x8000, a jump to
                    // itself. The ushort cast wraps results below zero, so at 0x0000 an offset of
                    // 0x80 gives 0xFF82.
                    ushort target10 = (ushort)(pc + 2 + offset10);
                    assembly = $"DJNZ 0x{target10:X4}";
                    length = 2; break;
                case 0x11:
                    // Here the two bytes are formatted separately, high then low; the text matches
                    // what the combined X4 form in the other 16-bit cases would produce.
                    byte nnLow = _memoryBus.Read((ushort)(pc + 1));
                    byte nnHigh = _memoryBus.Read((ushort)(pc + 2));
                    // Combine High and Low to display the 16-bit immediate value
                    assembly = $"LD DE, 0x{nnHigh:X2}{nnLow:X2}";
                    length = 3; break;
                case 0x16:
                    byte n16 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD D, 0x{n16:X2}";
                    length = 2; break;
                case 0x17:
                    assembly = "RLA";
                    length = 1; break;
                case 0x18:
                    sbyte offset18 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    ushort target18 = (ushort)(pc + 2 + offset18); // PC + 2 + displacement
                    assembly = $"JR 0x{target18:X4}";
                    // Same two-byte layout and relative target rule as DJNZ above.
                    length = 2;
                    break;
                case 0x1A:
                    assembly = "LD A, (DE)";
                    break;
                case 0x1B:
                    assembly = "DEC DE";
                    break;
                case 0x1E:
                    byte n1E = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD E, 0x{n1E:X2}";
                    length = 2; break;
                case 0x1F:
                    assembly = "RRA";
                    break;

                // --- Row 0x20 - 0x2E ---
                case 0x20:
                    sbyte offset20 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    ushort target20 = (ushort)(pc + 2 + offset20);
                    assembly = $"JR NZ, 0x{target20:X4}";
                    length = 2; break;
                case 0x21:
                    ushort nn21 = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD HL, 0x{nn21:X4}";
                    length = 3; break;
                case 0x22:
                    ushort nn22 = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD (0x{nn22:X4}), HL";
                    length = 3; break;
                case 0x23:
                    assembly = "INC HL";
                    break;
                case 0x26:
                    byte n26 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD H, 0x{n26:X2}";
                    length = 2; break;
                case 0x27:
                    assembly = "DAA";
                    length = 1; break;
                case 0x28:
                    sbyte offset28 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    ushort target28 = (ushort)(pc + 2 + offset28);
                    assembly = $"JR Z, 0x{target28:X4}";
                    length = 2; break;
                case 0x2A:
                    ushort nn2A = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD HL, (0x{nn2A:X4})";
                    length = 3; break;
                case 0x2B:
                    assembly = "DEC HL";
                    break;
                case 0x2E:
                    byte n2E = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD L, 0x{n2E:X2}";
                    length = 2; break;
                case 0x2F:
                    assembly = "CPL";
                    length = 1; break;

                // --- Row 0x30 - 0x3E ---
                case 0x30:
                    sbyte offset30 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    ushort target30 = (ushort)(pc + 2 + offset30);
                    assembly = $"JR NC, 0x{target30:X4}";
                    length = 2; break;
                case 0x31:
                    // The operand bytes are not read for this opcode, so the text stays "LD SP,
                    // nn"; length 3 still skips them so the next line lands on the following
                    // instruction.
                    assembly = $"LD SP, nn";
                    length = 3; break;
                case 0x32:
                    ushort nn32 = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD (0x{nn32:X4}), A";
                    length = 3; break;
                case 0x36:
                    byte n36 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD (HL), 0x{n36:X2}";
                    length = 2; break;
                case 0x37:
                    assembly = "SCF";
                    break;
                case 0x38:
                    sbyte offset38 = (sbyte)_memoryBus.Read((ushort)(pc + 1));
                    ushort target38 = (ushort)(pc + 2 + offset38);
                    assembly = $"JR C, 0x{target38:X4}";
                    length = 2; break;
                case 0x3A:
                    ushort nn3A = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"LD A, (0x{nn3A:X4})";
                    length = 3; break;
                case 0x3E:
                    byte n3E = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"LD A, 0x{n3E:X2}";
                    length = 2; break;
                case 0x3F:
                    assembly = "CCF";
                    break;
                case 0x40:
                    assembly = "LD B, B";
                    break;
                case 0x41:
                    assembly = "LD B, C";
                    break;
                case 0x42:
                    assembly = "LD B, D";
                    break;
                case 0x43:
                    assembly = "LD B, E";
                    break;
                case 0x44:
                    assembly = "LD B, H";
                    break;
                case 0x45:
                    assembly = "LD B, L";
                    break;
                case 0x46:
                    assembly = "LD B, (HL)";
                    break;
                case 0x47:
                    assembly = "LD B, A";
                    break;
                case 0x48:
                    assembly = "LD C, B";
                    break;
                case 0x49:
                    assembly = "LD C, C";
                    break;
                case 0x4A:
                    assembly = "LD C, D";
                    break;
                case 0x4B:
                    assembly = "LD C, E";
                    break;
                case 0x4C:
                    assembly = "LD C, H";
                    break;
                case 0x4D:
                    assembly = "LD C, L";
                    break;
                case 0x4E:
                    assembly = "LD C, (HL)";
                    break;
                case 0x4F:
                    assembly = "LD C, A";
                    break;
                case 0x50:
                    assembly = "LD D, B";
                    break;
                case 0x51:
                    assembly = "LD D, C";
                    break;
                case 0x52:
                    assembly = "LD D, D";
                    break;
                case 0x53:
                    assembly = "LD D, E";
                    break;
                case 0x54:
                    assembly = "LD D, H";
                    break;
                case 0x55:
                    assembly = "LD D, L";
                    break;
                case 0x56:
                    assembly = "LD D, (HL)";
                    break;
                case 0x57:
                    assembly = "LD D, A";
                    break;
                case 0x58:
                    assembly = "LD E, B";
                    break;
                case 0x59:
                    assembly = "LD E, C";
                    break;
                case 0x5A:
                    assembly = "LD E, D";
                    break;
                case 0x5B:
                    assembly = "LD E, E";
                    break;
                case 0x5C:
                    assembly = "LD E, H";
                    break;
                case 0x5D:
                    assembly = "LD E, L";
                    break;
                case 0x5E:
                    assembly = "LD E, (HL)";
                    break;
                case 0x5F:
                    assembly = "LD E, A";
                    break;
                case 0x60:
                    assembly = "LD H, B";
                    break;
                case 0x61:
                    assembly = "LD H, C";
                    break;
                case 0x62:
                    assembly = "LD H, D";
                    break;
                case 0x63:
                    assembly = "LD H, E";
                    break;
                case 0x64:
                    assembly = "LD H, H";
                    break;
                case 0x65:
                    assembly = "LD H, L";
                    break;
                case 0x66:
                    assembly = "LD H, (HL)";
                    break;
                case 0x67:
                    assembly = "LD H, A";
                    break;
                case 0x68:
                    assembly = "LD L, B";
                    break;
                case 0x69:
                    assembly = "LD L, C";
                    break;
                case 0x6A:
                    assembly = "LD L, D";
                    break;
                case 0x6B:
                    assembly = "LD L, E";
                    break;
                case 0x6C:
                    assembly = "LD L, H";
                    break;
                case 0x6D:
                    assembly = "LD L, L";
                    break;
                case 0x6E:
                    assembly = "LD L, (HL)";
                    break;
                case 0x6F:
                    assembly = "LD L, A";
                    break;
                case 0x70:
                    assembly = "LD (HL), B";
                    break;
                case 0x71:
                    assembly = "LD (HL), C";
                    break;
                case 0x72:
                    assembly = "LD (HL), D";
                    break;
                case 0x73:
                    assembly = "LD (HL), E";
                    break;
                case 0x74:
                    assembly = "LD (HL), H";
                    break;
                case 0x75:
                    assembly = "LD (HL), L";
                    break;

                case 0x77:
                    assembly = "LD (HL), A";
                    break;
                case 0x78:
                    assembly = "LD A, B";
                    break;
                case 0x79:
                    assembly = "LD A, C";
                    break;
                case 0x7A:
                    assembly = "LD A, D";
                    break;
                case 0x7B:
                    assembly = "LD A, E";
                    break;
                case 0x7C:
                    assembly = "LD A, H";
                    break;
                case 0x7D:
                    assembly = "LD A, L";
                    break;
                case 0x7E:
                    assembly = "LD A, (HL)";
                    break;
                case 0x7F:
                    assembly = "LD A, A";
                    break;
                case 0x80:
                    assembly = "ADD A, B";
                    break;
                case 0x81:
                    assembly = "ADD A, C";
                    break;
                case 0x82:
                    assembly = "ADD A, D";
                    break;
                case 0x83:
                    assembly = "ADD A, E";
                    break;
                case 0x84:
                    assembly = "ADD A, H";
                    break;
                case 0x85:
                    assembly = "ADD A, L";
                    break;
                case 0x86:
                    assembly = "ADD A, (HL)";
                    break;
                case 0x87:
                    assembly = "ADD A, A";
                    break;

                case 0x88:
                case 0x89:
                case 0x8A:
                case 0x8B:
                case 0x8C:
                case 0x8D:
                case 0x8E:
                case 0x8F:
                    // 0x88 to 0x8F follow the register order B, C, D, E, H, L, (HL), A, so one
                    // table replaces eight cases.
                    string[] regs88 = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
                    // Subtracting the first opcode gives the table index: 0x8E - 0x88 = 6, which
                    // yields "ADC A, (HL)".
                    assembly = $"ADC A, {regs88[opcode - 0x88]}";
                    length = 1;
                    break;

                case 0x90:
                    assembly = "SUB B";
                    break;
                case 0x91:
                    assembly = "SUB C";
                    break;
                case 0x92:
                    assembly = "SUB D";
                    break;
                case 0x93:
                    assembly = "SUB E";
                    break;
                case 0x94:
                    assembly = "SUB H";
                    break;
                case 0x95:
                    assembly = "SUB L";
                    break;
                case 0x96:
                    assembly = "SUB (HL)";
                    break;
                case 0x97:
                    assembly = "SUB A";
                    break;
                case 0x98:
                    assembly = "SBC A, B";
                    break;
                case 0x99:
                    assembly = "SBC A, C";
                    break;
                case 0x9A:
                    assembly = "SBC A, D";
                    break;
                case 0x9B:
                    assembly = "SBC A, E";
                    break;
                case 0x9C:
                    assembly = "SBC A, H";
                    break;
                case 0x9D:
                    assembly = "SBC A, L";
                    break;
                case 0x9E:
                    assembly = "SBC A, (HL)";
                    break;
                case 0x9F:
                    assembly = "SBC A, A";
                    break;
                case 0xA0:
                    assembly = "AND B";
                    break;
                case 0xA1:
                    assembly = "AND C";
                    break;
                case 0xA2:
                    assembly = "AND D";
                    break;
                case 0xA3:
                    assembly = "AND E";
                    break;
                case 0xA4:
                    assembly = "AND H";
                    break;
                case 0xA5:
                    assembly = "AND L";
                    break;
                case 0xA6:
                    assembly = "AND (HL)";
                    break;
                case 0xA7:
                    assembly = "AND A";
                    break;
                case 0xA8:
                    assembly = "XOR B";
                    break;
                case 0xA9:
                    assembly = "XOR C";
                    break;
                case 0xAA:
                    assembly = "XOR D";
                    break;
                case 0xAB:
                    assembly = "XOR E";
                    break;
                case 0xAC:
                    assembly = "XOR H";
                    break;
                case 0xAD:
                    assembly = "XOR L";
                    break;
                case 0xAE:
                    assembly = "XOR (HL)";
                    break;
                case 0xAF:
                    assembly = "XOR A";
                    break;
                case 0xB0:
                    assembly = "OR B";
                    break;
                case 0xB1:
                    assembly = "OR C";
                    break;
                case 0xB2:
                    assembly = "OR D";
                    break;
                case 0xB3:
                    assembly = "OR E";
                    break;
                case 0xB4:
                    assembly = "OR H";
                    break;
                case 0xB5:
                    assembly = "OR L";
                    break;
                case 0xB6:
                    assembly = "OR (HL)";
                    break;
                case 0xB7:
                    assembly = "OR A";
                    break;
                case 0xB8:
                    assembly = "CP B";
                    break;
                case 0xB9:
                    assembly = "CP C";
                    break;
                case 0xBA:
                    assembly = "CP D";
                    break;
                case 0xBB:
                    assembly = "CP E";
                    break;
                case 0xBC:
                    assembly = "CP H";
                    break;
                case 0xBD:
                    assembly = "CP L";
                    break;
                case 0xBE:
                    assembly = "CP (HL)";
                    break;
                case 0xBF:
                    assembly = "CP A";
                    break;
                case 0xC1:
                    assembly = "POP BC";
                    break;

                // --- Row 0xC2 - 0xFE ---
                case 0xC2:
                case 0xCA:
                case 0xD2:
                case 0xDA:
                case 0xE2:
                case 0xEA:
                case 0xF2:
                case 0xFA:
                    // True 16-bit Absolute Jump
                    ushort jpAbsTarget = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    // The inner switch covers every one of the eight opcodes that reach this
                    // section, so the empty initial value is always replaced.
                    string jpFlag = "";
                    switch (opcode)
                    {
                        case 0xC2:
                            jpFlag = "NZ";
                            break;

                        case 0xCA:
                            jpFlag = "Z";
                            break;

                        case 0xD2:
                            jpFlag = "NC";
                            break;

                        case 0xDA:
                            jpFlag = "C";
                            break;

                        case 0xE2:
                            jpFlag = "PO";
                            break;

                        case 0xEA:
                            jpFlag = "PE";
                            break;

                        case 0xF2:
                            jpFlag = "P";
                            break;

                        case 0xFA:
                            jpFlag = "M";
                            break;
                    }
                    // A conditional jump with opcode 0xCA and operand bytes 00 80 is shown as "JP
                    // Z, 0x8000"; the address uses the same little-endian rule as the other 16-bit
                    // operands.
                    assembly = $"JP {jpFlag}, 0x{jpAbsTarget:X4}";
                    length = 3;
                    break;
                case 0xC0:
                    assembly = "RET NZ";
                    break;
                case 0xE0:
                    assembly = "RET PO";
                    break;
                case 0xE8:
                    assembly = "RET PE";
                    break;
                case 0xF0:
                    assembly = "RET P";
                    break;
                case 0xF8:
                    assembly = "RET M";
                    break;

                case 0xC3:
                    // Low byte first, then high, as for every 16-bit operand here.
                    byte pcLow = _memoryBus.Read((ushort)(pc + 1));
                    byte pcHigh = _memoryBus.Read((ushort)(pc + 2));

                    // Combine low and high to get the absolute jump address
                    assembly = $"JP 0x{pcHigh:X2}{pcLow:X2}";
                    length = 3;
                    break;
                case 0xC4:
                case 0xCC:
                case 0xD4:
                case 0xDC:
                case 0xE4:
                case 0xEC:
                case 0xF4:
                case 0xFC:
                    // Same 16-bit operand layout as the conditional jumps; only the mnemonic and
                    // the condition table differ.
                    ushort nnCall = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    string callFlag = "";
                    switch (opcode)
                    {
                        case 0xC4:
                            callFlag = "NZ";
                            break;

                        case 0xCC:
                            callFlag = "Z";
                            break;

                        case 0xD4:
                            callFlag = "NC";
                            break;

                        case 0xDC:
                            callFlag = "C";
                            break;

                        case 0xE4:
                            callFlag = "PO";
                            break;

                        case 0xEC:
                            callFlag = "PE";
                            break;

                        case 0xF4:
                            callFlag = "P";
                            break;

                        case 0xFC:
                            callFlag = "M";
                            break;
                    }
                    // Output has the form "CALL NZ, 0x1234"; the comma is part of the format, so
                    // the unconditional CALL at 0xCD uses its own case without one.
                    assembly = $"CALL {callFlag}, 0x{nnCall:X4}";
                    length = 3; break;

                case 0xC5:
                    assembly = "PUSH BC";
                    break;
                case 0xC6:
                    byte nC6 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"ADD A, 0x{nC6:X2}";
                    length = 2;
                    break;
                case 0xC7:
                    // Each RST is a single byte with its fixed target shown in the mnemonic, so
                    // length stays 1.
                    assembly = "RST 00h";
                    break;
                case 0xCF:
                    assembly = "RST 08h";
                    break;
                case 0xD7:
                    assembly = "RST 10h";
                    break;
                case 0xDF:
                    assembly = "RST 18h";
                    break;
                case 0xE7:
                    assembly = "RST 20h";
                    break;
                case 0xEF:
                    assembly = "RST 28h";
                    break;
                case 0xF7:
                    assembly = "RST 30h";
                    break;
                case 0xFF:
                    assembly = "RST 38h";
                    break;
                case 0xC8:
                    assembly = "RET Z";
                    break;
                case 0xC9:
                    assembly = "RET";
                    break;
                case 0xCB:
                    // The CB prefix takes its operation from the next byte. For CB 7E: 0x7E >> 6
                    // is 1 (BIT), bits 3 to 5 give 7, and bits 0 to 2 give 6, the (HL) slot, so
                    // the line reads "BIT 7, (HL)".
                    cbOpcode = _memoryBus.Read((ushort)(pc + 1));

                    cbGroup = cbOpcode >> 6;                // Top 2 bits: (Shift/BIT/RES/SET)
                    cbBitIndicator = (cbOpcode >> 3) & 0x07; // Middle 3 bits: Bit Number
                    regIndex = cbOpcode & 0x07;             // Bottom 3 bits: Register (Destination)

                    // Get the target register name
                    regName = regs[regIndex];

                    // Determine the command type
                    if (cbGroup == 0)
                    {
                        // Shifts (RLC, RRC, RL, RR, SLA, SRA, SLL, SRL)
                        string[] shiftNames = { "RLC", "RRC", "RL", "RR", "SLA", "SRA", "SLL", "SRL" };
                        // For shifts the middle three bits select the operation instead of a bit
                        // number: CB 27 gives (0x27 >> 3) & 7 = 4, SLA, with register 7, so "SLA
                        // A".
                        int shiftOp = (cbOpcode >> 3) & 0x07;
                        assembly = $"{shiftNames[shiftOp]} {regName}";
                    }
                    else if (cbGroup == 1)
                    {
                        // BIT b, R (Check bit)
                        assembly = $"BIT {cbBitIndicator}, {regName}";
                    }
                    else if (cbGroup == 2)
                    {
                        // RES b, R (Reset bit)
                        assembly = $"RES {cbBitIndicator}, {regName}";
                    }
                    else if (cbGroup == 3)
                    {
                        // SET b, R (Set bit)
                        assembly = $"SET {cbBitIndicator}, {regName}";
                    }
                    else
                    {
                        // Fallback: If it ever fails (shouldn't happen)
                        assembly = $"CB UNKNOWN (CB {cbOpcode:X2})";
                    }

                    length = 2; // Always 2 bytes total (CB + opcode)
                    break;
                case 0xCD:
                    ushort nnCall2 = (ushort)(_memoryBus.Read((ushort)(pc + 1)) | (_memoryBus.Read((ushort)(pc + 2)) << 8));
                    assembly = $"CALL 0x{nnCall2:X4}";
                    length = 3; break;
                case 0xCE:
                    byte nCE = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"ADC A, 0x{nCE:X2}";
                    length = 2; break;
                case 0xD0:
                    assembly = "RET NC";
                    break;
                case 0xD1:
                    assembly = "POP DE";
                    break;
                case 0xD3:
                    byte nD3 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"OUT (0x{nD3:X2}), A";
                    length = 2; break;
                case 0xD9:
                    assembly = "EXX";
                    break;

                case 0xD5:
                    assembly = "PUSH DE";
                    break;
                case 0xD6:
                    byte nD6 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"SUB 0x{nD6:X2}";
                    length = 2; break;
                case 0xD8:
                    assembly = "RET C";
                    break;
                case 0xDB:
                    byte nDB = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"IN A, (0x{nDB:X2})";
                    length = 2; break;
                case 0xDD:
                    // Check the next byte to see which sub-instruction it is
                    byte ddOpcode = _memoryBus.Read((ushort)(pc + 1));

                    // The DD prefix selects an IX form of the instruction named by the byte after
                    // it; only the second bytes tested below are recognised, each with its own
                    // length.
                    if (ddOpcode == 0x09)
                    {
                        assembly = "ADD IX, BC";
                        length = 2;
                    }
                    else if (ddOpcode == 0x19)
                    {
                        assembly = "ADD IX, DE";
                        length = 2;
                    }
                    else if (ddOpcode == 0x29)
                    {
                        assembly = "ADD IX, IX";
                        length = 2;
                    }
                    else if (ddOpcode == 0x39)
                    {
                        assembly = "ADD IX, SP";
                        length = 2;
                    }
                    else if (ddOpcode == 0x21)
                    {
                        // LD IX, nn (16-bit load)
                        ushort ddNn0 = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                        // The 16-bit operand follows both prefix and opcode, so it is read from pc
                        // + 2 and pc + 3 rather than pc + 1 and pc + 2.
                        assembly = $"LD IX, 0x{ddNn0:X4}";
                        // Four bytes: DD, the opcode and the two operand bytes.
                        length = 4;
                    }
                    else if (ddOpcode == 0x22)
                    {
                        // LD (nn), IX (Store)
                        ushort ddNn1 = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                        assembly = $"LD (0x{ddNn1:X4}), IX";
                        length = 4;
                    }
                    else if (ddOpcode == 0x23)
                    {
                        assembly = "INC IX";
                        length = 2;
                    }
                    else if (ddOpcode == 0x24)
                    {
                        assembly = "INC IXH";
                        length = 2;
                    }
                    else if (ddOpcode == 0x25)
                    {
                        assembly = "DEC IXH";
                        length = 2;
                    }
                    else if (ddOpcode == 0x26)
                    {
                        // The immediate for the IXH and IXL loads is at pc + 2, after the prefix
                        // and opcode, which makes these three bytes long.
                        byte ddN26 = _memoryBus.Read((ushort)(pc + 2));
                        assembly = $"LD IXH, 0x{ddN26:X2}";
                        length = 3;
                    }
                    else if (ddOpcode == 0x2A)
                    { // LD IX, (nn) (Load)
                        ushort ddNn2 = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                        assembly = $"LD IX, (0x{ddNn2:X4})";
                        length = 4;
                    }
                    else if (ddOpcode == 0x2B)
                    {
                        assembly = "DEC IX";
                        length = 2;
                    }
                    else if (ddOpcode == 0x2D)
                    {
                        assembly = "DEC IXL";
                        length = 2;
                    }
                    else if (ddOpcode == 0x2E)
                    {
                        byte ddN2E = _memoryBus.Read((ushort)(pc + 2));
                        assembly = $"LD IXL, 0x{ddN2E:X2}";
                        length = 3;
                    }
                    else if (ddOpcode == 0x34)
                    {
                        // The displacement byte after DD and the opcode is signed and printed in
                        // decimal: 0x05 gives "(IX+5)" and 0xFB gives "(IX-5)".
                        sbyte ddD34 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        // Only non-negative values get an explicit "+"; negative ones already
                        // carry "-" from their own formatting, and zero shows as "(IX+0)".
                        string d34 = ddD34 >= 0 ? "+" : "";
                        assembly = $"INC (IX{d34}{ddD34})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x35)
                    {
                        sbyte ddD35 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d35 = ddD35 >= 0 ? "+" : "";
                        assembly = $"DEC (IX{d35}{ddD35})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x36)
                    {
                        // This form carries both a displacement at pc + 2 and an immediate at pc +
                        // 3, for four bytes in total.
                        sbyte ddD36 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        byte ddN36 = _memoryBus.Read((ushort)(pc + 3));
                        string d36 = ddD36 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d36}{ddD36}), 0x{ddN36:X2}";
                        length = 4;
                    }
                    else if (ddOpcode == 0x46)
                    {
                        sbyte ddD46 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d46 = ddD46 >= 0 ? "+" : "";
                        assembly = $"LD B, (IX{d46}{ddD46})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x4E)
                    {
                        sbyte ddD4E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d4E = ddD4E >= 0 ? "+" : "";
                        assembly = $"LD C, (IX{d4E}{ddD4E})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x56)
                    {
                        sbyte ddD56 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d56 = ddD56 >= 0 ? "+" : "";
                        assembly = $"LD D, (IX{d56}{ddD56})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x5E)
                    {
                        sbyte ddD5E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d5E = ddD5E >= 0 ? "+" : "";
                        assembly = $"LD E, (IX{d5E}{ddD5E})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x66)
                    {
                        sbyte ddD66 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d66 = ddD66 >= 0 ? "+" : "";
                        assembly = $"LD H, (IX{d66}{ddD66})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x67)
                    {
                        assembly = "LD IXH, A";
                        length = 2;
                    }
                    else if (ddOpcode == 0x68)
                    {
                        assembly = "LD IXL, B";
                        length = 2;
                    }
                    else if (ddOpcode == 0x69)
                    {
                        assembly = "LD IXL, C";
                        length = 2;
                    }
                    else if (ddOpcode == 0x6A)
                    {
                        assembly = "LD IXL, D";
                        length = 2;
                    }
                    else if (ddOpcode == 0x6E)
                    {
                        sbyte ddD6E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d6E = ddD6E >= 0 ? "+" : "";
                        assembly = $"LD L, (IX{d6E}{ddD6E})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x6F)
                    {
                        assembly = $"LD IXL, A";
                        length = 2;
                    }
                    else if (ddOpcode == 0x70)
                    {
                        sbyte ddD70 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d70 = ddD70 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d70}{ddD70}), B";
                        length = 3;
                    }
                    else if (ddOpcode == 0x71)
                    {
                        sbyte ddD71 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d71 = ddD71 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d71}{ddD71}), C";
                        length = 3;
                    }
                    else if (ddOpcode == 0x72)
                    {
                        sbyte ddD72 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d72 = ddD72 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d72}{ddD72}), D";
                        length = 3;
                    }
                    else if (ddOpcode == 0x73)
                    {
                        sbyte ddD73 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d73 = ddD73 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d73}{ddD73}), E";
                        length = 3;
                    }
                    else if (ddOpcode == 0x74)
                    {
                        sbyte ddD74 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d74 = ddD74 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d74}{ddD74}), H";
                        length = 3;
                    }
                    else if (ddOpcode == 0x75)
                    {
                        sbyte ddD75 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d75 = ddD75 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d75}{ddD75}), L";
                        length = 3;
                    }
                    else if (ddOpcode == 0x77)
                    {
                        sbyte ddD77 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d77 = ddD77 >= 0 ? "+" : "";
                        assembly = $"LD (IX{d77}{ddD77}), A";
                        length = 3;
                    }
                    else if (ddOpcode == 0x7C)
                    {
                        assembly = "LD A, IXH";
                        length = 2;
                    }
                    else if (ddOpcode == 0x7E)
                    {
                        sbyte ddD7E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d7E = ddD7E >= 0 ? "+" : "";
                        assembly = $"LD A, (IX{d7E}{ddD7E})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x86)
                    {
                        sbyte ddD86 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d86 = ddD86 >= 0 ? "+" : "";
                        assembly = $"ADD A, (IX{d86}{ddD86})";
                        length = 3;
                    }
                    else if (ddOpcode == 0x96)
                    {
                        sbyte ddD96 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d96 = ddD96 >= 0 ? "+" : "";
                        assembly = $"SUB (IX{d96}{ddD96})";
                        length = 3;
                    }
                    else if (ddOpcode == 0xCB)
                    {
                        // In the DD CB form the displacement comes before the final opcode byte:
                        // DD CB d op, so d is at pc + 2 and the operation byte at pc + 3.
                        sbyte ddDDDisp = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        cbOpcode = _memoryBus.Read((ushort)(pc + 3));

                        cbGroup = cbOpcode >> 6;
                        cbBitIndicator = (cbOpcode >> 3) & 0x07;

                        string dsign = ddDDDisp >= 0 ? "+" : "";
                        // Only BIT is decoded to a mnemonic here; DD CB 03 46 gives group 1 and
                        // bit (0x46 >> 3) & 7 = 0, so "BIT 0, (IX+3)".
                        if (cbGroup == 1)
                        {
                            assembly = $"BIT {cbBitIndicator}, (IX{dsign}{ddDDDisp})";
                        }
                        else
                        {
                            // Every other DD CB operation is shown as its displacement and the raw
                            // operation byte in hex, keeping the four-byte length so alignment is
                            // kept.
                            assembly = $"DD CB (IX{dsign}{ddDDDisp}) {cbOpcode:X2}";
                        }

                        length = 4; // 1 (DD) + 1 (CB) + 1 (disp) + 1 (opcode)
                    }
                    // Handle Compare with (IX+d)
                    else if (ddOpcode == 0xBE)
                    {
                        sbyte ddD = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                        string d = ddD >= 0 ? "+" : "";
                        assembly = $"CP (IX{d}{ddD})";
                        length = 3;
                    }
                    // Handle POP IX
                    else if (ddOpcode == 0xE1)
                    {
                        assembly = "POP IX";
                        length = 2;
                    }
                    // Handle PUSH IX
                    else if (ddOpcode == 0xE5)
                    {
                        assembly = "PUSH IX";
                        length = 2;
                    }
                    else if (ddOpcode == 0xE9)
                    {
                        assembly = "JP (IX)";
                        length = 2;
                    }
                    else
                    {
                        // Any unmatched second byte is shown in hex.
                        assembly = $"DD PREFIX UNKNOWN (0x{ddOpcode:X2})";
                        // An unrecognised DD form is assumed to be two bytes long, so if it really
                        // has operands the lines after it may be misaligned.
                        length = 2;
                    }
                    break;
                case 0xDE:
                    byte nDE = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"SBC A, 0x{nDE:X2}";
                    length = 2; break;
                case 0xE1:
                    assembly = "POP HL";
                    break;
                case 0xE3:
                    assembly = "EX (SP), HL";
                    break;
                case 0xE5:
                    assembly = "PUSH HL";
                    break;
                case 0xE6:
                    byte nE6 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"AND 0x{nE6:X2}";
                    length = 2; break;
                case 0xE9:
                    assembly = "JP (HL)";
                    break;
                case 0xEB:
                    assembly = "EX DE, HL";
                    break;
                case 0xED:
                    // The ED prefix takes its operation from the following byte; its 16-bit
                    // operands are at pc + 2 and pc + 3, as with DD.
                    byte edOpcode = _memoryBus.Read((ushort)(pc + 1));

                    // Recognised ED forms are two bytes, or four when a 16-bit address follows.
                    switch (edOpcode)
                    {
                        case 0x42:
                            assembly = "SBC HL, BC";
                            length = 2;
                            break;
                        case 0x43:
                            // ED 43 with bytes 00 60 after it is shown as "LD (0x6000), BC".
                            ushort ed43nn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD (0x{ed43nn:X4}), BC";
                            length = 4;
                            break;
                        case 0x44:
                            assembly = "NEG";
                            length = 2;
                            break;

                        case 0x47:
                            assembly = "LD I, A";
                            length = 2;
                            break;
                        case 0x4A:
                            assembly = "ADC HL, BC";
                            length = 2;
                            break;
                        case 0x4B:
                            // Reads the address the same way as ED 43; this form loads BC from
                            // memory rather than storing it.
                            ushort ed40nn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD BC, (0x{ed40nn:X4})";
                            length = 4;
                            break;
                        case 0x4D:
                            assembly = "RETI";
                            length = 2;
                            break;

                        case 0x52:
                            assembly = "SBC HL, DE";
                            length = 2;
                            break;
                        case 0x53:
                            ushort ed53nn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD (0x{ed53nn:X4}), DE";
                            length = 4;
                            break;
                        // The interrupt mode number is fixed by the second byte: ED 56 is shown as
                        // IM 1 and ED 5E as IM 2.
                        case 0x56:
                            assembly = "IM 1";
                            length = 2;
                            break;
                        case 0x58:
                            assembly = "IN E, (C)";
                            length = 2;
                            break;

                        case 0x5A:
                            assembly = "ADC HL, DE";
                            length = 2;
                            break;
                        case 0x5B:
                            ushort ed5Bnn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD DE, (0x{ed5Bnn:X4})";
                            length = 4;
                            break;
                        case 0x5E:
                            assembly = "IM 2";
                            length = 2;
                            break;
                        case 0x5F:
                            assembly = "LD A, R";
                            length = 2;
                            break;

                        case 0x6A:
                            assembly = "ADC HL, HL";
                            length = 2;
                            break;

                        // ED 62 (SBC HL, HL)
                        case 0x62:
                            assembly = "SBC HL, HL";
                            length = 2;
                            break;

                        // ED 73 (LD (nn), SP)
                        case 0x73:
                            ushort ed73nn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD (0x{ed73nn:X4}), SP";
                            length = 4;
                            break;

                        // ED 72 (SBC HL, SP)
                        case 0x72:
                            assembly = "SBC HL, SP";
                            length = 2;
                            break;

                        // ED 78 (IN A, (C))
                        case 0x78:
                            assembly = "IN A, (C)";
                            length = 2;
                            break;

                        // ED 7A (ADC HL, SP)
                        case 0x7A:
                            assembly = "ADC HL, SP";
                            length = 2;
                            break;

                        // ED 7B (LD SP, (nn))
                        case 0x7B:
                            ushort ed7Bnn = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD SP, (0x{ed7Bnn:X4})";
                            length = 4;
                            break;

                        case 0xA0:
                            assembly = "LDI";
                            length = 2;
                            break;
                        case 0xB0:
                            assembly = "LDIR";
                            length = 2;
                            break;
                        case 0xB1:
                            assembly = "CPIR";
                            length = 2;
                            break;
                        case 0xB8:
                            assembly = "LDDR";
                            length = 2;
                            break;

                        default:
                            // Fallback for any other ED instruction not yet implemented
                            assembly = $"EXT UNKNOWN (ED {edOpcode:X2})";
                            // As with DD, an unknown ED form is assumed to be two bytes, so any
                            // operands it has would be decoded as the next instruction.
                            length = 2;
                            break;
                    }
                    break;

                case 0xEE:
                    byte nEE = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"XOR 0x{nEE:X2}";
                    length = 2; break;
                case 0xF1:
                    assembly = "POP AF";
                    break;
                case 0xF3:
                    assembly = "DI";
                    break;

                case 0xF5:
                    assembly = "PUSH AF";
                    break;
                case 0xF6:
                    byte nF6 = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"OR 0x{nF6:X2}";
                    length = 2; break;
                case 0xF9:
                    assembly = "LD SP, HL";
                    break;
                case 0xFB:
                    assembly = "EI";
                    break;
                // The braces give this section its own block for its locals, separate from the
                // rest of the switch.
                case 0xFD:
                    {
                        // The FD prefix selects IY forms, with the same byte layout as the DD
                        // forms: second byte at pc + 1, displacement at pc + 2, and a 16-bit
                        // operand at pc + 2 and pc + 3.
                        byte fdOpcode = _memoryBus.Read((ushort)(pc + 1));

                        if (fdOpcode == 0x09)
                        {
                            assembly = "ADD IY, BC";
                            length = 2;
                        }
                        else if (fdOpcode == 0x19)
                        {
                            assembly = "ADD IY, DE";
                            length = 2;
                        }
                        else if (fdOpcode == 0x21)
                        {
                            ushort fdNn0 = (ushort)(_memoryBus.Read((ushort)(pc + 2)) | (_memoryBus.Read((ushort)(pc + 3)) << 8));
                            assembly = $"LD IY, 0x{fdNn0:X4}";
                            length = 4;
                        }
                        else if (fdOpcode == 0x29)
                        {
                            assembly = "ADD IY, IY";
                            length = 2;
                        }
                        else if (fdOpcode == 0x23)
                        {
                            assembly = "INC IY";
                            length = 2;
                        }
                        else if (fdOpcode == 0x34)
                        {
                            sbyte fDisp34 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f34 = fDisp34 >= 0 ? "+" : "";
                            assembly = $"INC (IY{f34}{fDisp34})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x35)
                        {
                            sbyte fDisp35 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f35 = fDisp35 >= 0 ? "+" : "";
                            assembly = $"DEC (IY{f35}{fDisp35})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x36)
                        {
                            sbyte fDisp36 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            byte fdN36 = _memoryBus.Read((ushort)(pc + 3));
                            string f36 = fDisp36 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f36}{fDisp36}), 0x{fdN36:X2}";
                            length = 4;
                        }
                        else if (fdOpcode == 0x46)
                        {
                            sbyte fDisp46 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f46 = fDisp46 >= 0 ? "+" : "";
                            assembly = $"LD B, (IY{f46}{fDisp46})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x4E)
                        {
                            sbyte fDisp4E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f4E = fDisp4E >= 0 ? "+" : "";
                            assembly = $"LD C, (IY{f4E}{fDisp4E})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x56)
                        {
                            sbyte fDisp56 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f56 = fDisp56 >= 0 ? "+" : "";
                            assembly = $"LD D, (IY{f56}{fDisp56})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x5E)
                        {
                            sbyte fDisp5E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f5E = fDisp5E >= 0 ? "+" : "";
                            assembly = $"LD E, (IY{f5E}{fDisp5E})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x66)
                        {
                            sbyte fDisp66 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f66 = fDisp66 >= 0 ? "+" : "";
                            assembly = $"LD H, (IY{f66}{fDisp66})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x6E)
                        {
                            sbyte fDisp6E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f6E = fDisp6E >= 0 ? "+" : "";
                            assembly = $"LD L, (IY{f6E}{fDisp6E})";
                            length = 3;
                        }
                        else if (fdOpcode == 0x72)
                        {
                            sbyte fDisp72 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f72 = fDisp72 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f72}{fDisp72}), D";
                            length = 3;
                        }
                        else if (fdOpcode == 0x73)
                        {
                            sbyte fDisp73 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f73 = fDisp73 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f73}{fDisp73}), E";
                            length = 3;
                        }
                        else if (fdOpcode == 0x74)
                        {
                            sbyte fDisp74 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f74 = fDisp74 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f74}{fDisp74}), H";
                            length = 3;
                        }
                        else if (fdOpcode == 0x77)
                        {
                            sbyte fDisp77 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f77 = fDisp77 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f77}{fDisp77}), A";
                            length = 3;
                        }
                        else if (fdOpcode == 0x7E)
                        {
                            sbyte fDisp7E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f7E = fDisp7E >= 0 ? "+" : "";
                            assembly = $"LD A, (IY{f7E}{fDisp7E})";
                            length = 3;
                        }

                        // --- ADDs for IYH and IYL (FD 84 and FD 85) ---

                        // Handle ADD A, IYH (FD 84)
                        // In standard interpretation, this means A = A + IYH
                        else if (fdOpcode == 0x84)
                        {
                            assembly = "ADD A, IYH";
                            length = 2;
                        }
                        // Handle ADD A, IYL (FD 85)
                        // In standard interpretation, this means A = A + IYL
                        else if (fdOpcode == 0x85)
                        {
                            assembly = "ADD A, IYL";
                            length = 2;
                        }

                        // Handle ADD A, (IY+d) (FD 86)
                        else if (fdOpcode == 0x86)
                        {
                            sbyte fDisp86 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f86 = fDisp86 >= 0 ? "+" : "";
                            assembly = $"ADD A, (IY{f86}{fDisp86})";
                            length = 3;
                        }

                        // Handle SUB (IY+d) (FD 96)
                        else if (fdOpcode == 0x96)
                        {
                            sbyte fDisp96 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f96 = fDisp96 >= 0 ? "+" : "";
                            assembly = $"SUB (IY{f96}{fDisp96})";
                            length = 3;
                        }

                        // Handle AND (IY+d) (FD A6)
                        else if (fdOpcode == 0xA6)
                        {
                            // These names match the ones in the FD 7E branch; that compiles
                            // because each if branch is its own scope.
                            sbyte fDisp7E = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f7E = fDisp7E >= 0 ? "+" : "";
                            assembly = $"AND (IY{f7E}{fDisp7E})";
                            length = 3;
                        }

                        // Handle CB shifts/bits on memory (FD CB d xx)
                        else if (fdOpcode == 0xCB)
                        {
                            // Same ordering as DD CB: FD CB, then the signed displacement, then
                            // the operation byte at pc + 3.
                            sbyte fDispCB = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            cbOpcode = _memoryBus.Read((ushort)(pc + 3));

                            cbGroup = cbOpcode >> 6;
                            cbBitIndicator = (cbOpcode >> 3) & 0x07;

                            string fCB = fDispCB >= 0 ? "+" : "";
                            // regName is reused to hold the memory operand text, so the three bit
                            // operations share one format: FD CB FE C6 gives group 3, bit 0, and
                            // displacement -2, "SET 0, (IY-2)".
                            regName = $"(IY{fCB}{fDispCB})";

                            if (cbGroup == 1)
                            {
                                assembly = $"BIT {cbBitIndicator}, {regName}";
                            }
                            else if (cbGroup == 2)
                            {
                                assembly = $"RES {cbBitIndicator}, {regName}";
                            }
                            else if (cbGroup == 3)
                            {
                                assembly = $"SET {cbBitIndicator}, {regName}";
                            }
                            else
                            {
                                // Group 0 operations are shown with the raw operation byte instead
                                // of a shift name; length stays 4.
                                assembly = $"CB SHIFT/ROTATE (0x{cbOpcode:X2})";
                            }

                            length = 4;
                        }
                        else if (fdOpcode == 0x71)
                        {
                            sbyte fDisp71 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f71 = fDisp71 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f71}{fDisp71}), C";
                            length = 3;
                        }
                        else if (fdOpcode == 0x75)
                        {
                            sbyte fDisp75 = (sbyte)_memoryBus.Read((ushort)(pc + 2));
                            string f75 = fDisp75 >= 0 ? "+" : "";
                            assembly = $"LD (IY{f75}{fDisp75}), L";
                            length = 3;
                        }

                        // Handle POP IY (FD E1)
                        else if (fdOpcode == 0xE1)
                        {
                            assembly = "POP IY";
                            length = 2;
                        }

                        // Handle PUSH IY (FD E5)
                        else if (fdOpcode == 0xE5)
                        {
                            assembly = "PUSH IY";
                            length = 2;
                        }

                        // Fallback for unhandled FD instructions
                        else
                        {
                            // Unmatched FD forms show the second byte in hex.
                            assembly = $"FD PREFIX UNKNOWN (0x{fdOpcode:X2})";
                            // Like the DD fallback, this assumes two bytes, so an operand-carrying
                            // FD form not listed above would misalign the following lines.
                            length = 2;
                        }
                        break;
                    }

                case 0xFE:
                    byte nFE = _memoryBus.Read((ushort)(pc + 1));
                    assembly = $"CP 0x{nFE:X2}";
                    length = 2; break;
                default:
                    // Unknown single-byte opcodes are shown in hex and keep the default length of
                    // 1, so decoding resumes at the very next byte.
                    assembly = $"UNKNOWN (0x{opcode:X2})";
                    break;
            }

            // Add the formatted instruction to the list
            lstDisassembly.Items.Add($"{pc:X4}: {assembly}");

            // Advance PC by the instruction's byte length to read the next instruction
            pc = (ushort)(pc + length);
        }
    }
}
