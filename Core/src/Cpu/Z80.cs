/*
 * Emulates a Z80 processor one instruction at a time. Step first checks for a pending interrupt,
 * then fetches any DD/FD prefixes and the opcode, and Execute splits the opcode into the x, y, z,
 * p and q bit fields that select a handler; CB and ED opcodes go on to ExecuteCb and ExecuteEd.
 * Handlers reach memory only through FetchOpcode, ReadByte and WriteByte, which ask Contend for
 * wait states and add the base cost, and reach ports only through In and Out. The remaining
 * internal cycles are added inline between those calls, so TotalTStates is exact at every access.
 * The prefix state in _index is set before each opcode and read by Hl, GetReg, SetReg, Pair and
 * OperandAddress, and flags are assembled from the Sz53 and Sz53P tables that the static
 * constructor fills once.
 */
using System;
using System.Collections.Generic;
using Core.Interfaces;

namespace Core.Cpu
{
    /// <summary>
    /// Zilog Z80 core. Every memory and port access goes through the IMemory and IIoBus it is
    /// given, and TotalTStates advances cycle by cycle inside each instruction, so the contention
    /// delay asked of WaitStateCallback is measured at the moment of each memory access.
    /// </summary>
    public class Z80
    {
        /// <summary>
        /// Bit masks of F. Flag5 and Flag3 are copies of result bits 5 and 3. Carry is bit 0, so a
        /// computed carry of 0 or 1 can be ORed into F directly.
        /// </summary>
        private const byte FlagC = 0x01, FlagN = 0x02, FlagPV = 0x04, Flag3 = 0x08;
        private const byte FlagH = 0x10, Flag5 = 0x20, FlagZ = 0x40, FlagS = 0x80;

        private readonly IMemory _memory;
        private readonly IIoBus _io;

        // Register pairs are fields so callers can change one half in place (Cpu.AF.Low &= 0xFE).
        public RegisterPair AF, BC, DE, HL, IX, IY;
        public RegisterPair AF_Prime, BC_Prime, DE_Prime, HL_Prime;

        public ushort PC;
        public ushort SP;
        public byte I;
        public byte R;
        public bool IFF1;
        public bool IFF2;
        /// <summary>
        /// Holds 0, 1 or 2 as set by the IM opcodes; AcceptInterrupt treats every value other than
        /// 2 as RST 38h.
        /// </summary>
        public int InterruptMode;

        /// <summary>
        /// Running cycle count, including wait states from WaitStateCallback; the interrupt window
        /// in Step is measured against it.
        /// </summary>
        public long TotalTStates;

        /// <summary>
        /// Asked with the address and the current T-state count before each memory access; the
        /// extra T-states it returns are added.
        /// </summary>
        public Func<ushort, long, int>? WaitStateCallback;

        /// <summary>
        /// Set by HALT; cleared only by AcceptInterrupt and Reset.
        /// </summary>
        private bool _halted;
        /// <summary>
        /// True only for the instruction right after EI: Step will not accept an interrupt while it
        /// is set, and clears it before fetching.
        /// </summary>
        private bool _afterEi;
        /// <summary>
        /// The pending request and the TotalTStates at which it was raised; Step drops the request
        /// once 32 or more T-states have passed.
        /// </summary>
        private bool _interruptPending;
        private long _interruptRaisedAt;

        // 0: HL, 1: IX (DD prefix), 2: IY (FD prefix) for the instruction being run.
        private int _index;

        // S, Z, 5 and 3 of each byte value, and the same with the even-parity bit.
        private static readonly byte[] Sz53 = new byte[256];
        private static readonly byte[] Sz53P = new byte[256];

        static Z80()
        {
            // For i = 0x03, S, 5 and 3 are clear and two bits are set (even), so Sz53[3] = 0 and
            // Sz53P[3] = 0x04 (PV); for i = 0, both tables get Z, and Sz53P also gets PV.
            for (int i = 0; i < 256; i++)
            {
                byte flags = (byte)(i & (FlagS | Flag5 | Flag3));
                if (i == 0) flags |= FlagZ;
                Sz53[i] = flags;

                int bits = 0;
                for (int b = 0; b < 8; b++) bits += (i >> b) & 1;
                Sz53P[i] = (byte)(flags | ((bits & 1) == 0 ? FlagPV : 0));
            }
        }

        public Z80(IMemory memory, IIoBus io)
        {
            _memory = memory;
            _io = io;
        }

        /// <summary>
        /// A and F are the halves of AF, so writing them also changes AF.Word.
        /// </summary>
        private byte A { get => AF.High; set => AF.High = value; }
        private byte F { get => AF.Low; set => AF.Low = value; }

        // HL, or IX / IY under a DD / FD prefix.
        private ref RegisterPair Hl
        {
            // Returns a reference to the chosen field, so assigning Hl.Word or Hl.High changes the
            // real register; any _index other than 1 or 2 falls back to HL.
            get
            {
                if (_index == 1) return ref IX;
                if (_index == 2) return ref IY;
                return ref HL;
            }
        }

        public void Reset()
        {
            // Clears only registers, counters and interrupt state; WaitStateCallback is left as it
            // is.
            AF.Word = BC.Word = DE.Word = HL.Word = IX.Word = IY.Word = 0;
            AF_Prime.Word = BC_Prime.Word = DE_Prime.Word = HL_Prime.Word = 0;
            PC = SP = 0;
            I = R = 0;
            IFF1 = IFF2 = false;
            InterruptMode = 0;
            TotalTStates = 0;
            _halted = _afterEi = _interruptPending = false;
        }

        /// <summary>
        /// Raised by the ULA at each frame end. The request is held for 32 T-states and lost if it
        /// is not accepted by then.
        /// </summary>
        public void RequestInterrupt()
        {
            // A second call before acceptance restarts the 32 T-state window from the current
            // count.
            _interruptPending = true;
            _interruptRaisedAt = TotalTStates;
        }

        /// <summary>
        /// Runs one whole instruction, prefixes included, or accepts a pending interrupt.
        /// </summary>
        public void Step()
        {
            // An expired request is dropped and the instruction still runs; a live request waits
            // while IFF1 is clear or right after EI, and stays pending for a later Step.
            if (_interruptPending)
            {
                // With the request raised at 1000, it can still be taken at 1031 but is dropped at
                // 1032.
                if (TotalTStates - _interruptRaisedAt >= 32) _interruptPending = false;
                else if (IFF1 && !_afterEi)
                {
                    AcceptInterrupt();
                    return;
                }
            }
            // Clearing the flag here means EI shields only the one instruction that follows it.
            _afterEi = false;

            _index = 0;
            byte opcode = FetchOpcode();
            // Each prefix costs a full M1 fetch (4 T-states, R incremented) and the last one wins,
            // so DD FD 21 runs as LD IY,nn.
            while (opcode == 0xDD || opcode == 0xFD)
            {
                _index = opcode == 0xDD ? 1 : 2;
                opcode = FetchOpcode();
            }
            Execute(opcode);
        }

        /// <summary>
        /// Runs one unprefixed opcode as if it had just been fetched.
        /// </summary>
        public void ExecuteOpcode(byte opcode)
        {
            // The opcode byte is not fetched, so PC, R and TotalTStates are not charged for it,
            // but any operands are still fetched from PC; clearing _index drops a prefix left over
            // from an earlier Step.
            _index = 0;
            Execute(opcode);
        }

        public string GetFlagsString()
        {
            // Lists the set flags in the order S Z H P/V N C, separated by spaces; bits 5 and 3
            // are not shown, and F = 0 gives an empty string.
            var set = new List<string>();
            if ((F & FlagS) != 0) set.Add("S");
            if ((F & FlagZ) != 0) set.Add("Z");
            if ((F & FlagH) != 0) set.Add("H");
            if ((F & FlagPV) != 0) set.Add("P/V");
            if ((F & FlagN) != 0) set.Add("N");
            if ((F & FlagC) != 0) set.Add("C");
            return string.Join(" ", set);
        }

        private void AcceptInterrupt()
        {
            _interruptPending = false;
            if (_halted)
            {
                // HALT held PC on itself; the return address is the instruction after it.
                _halted = false;
                PC++;
            }
            // Both flip-flops are cleared, so the handler runs with interrupts off until it
            // executes EI.
            IFF1 = IFF2 = false;
            // R counts the acknowledge cycle the same way as an opcode fetch.
            R = (byte)((R & 0x80) | ((R + 1) & 0x7F));
            // These 7 internal T-states plus the two 3-T-state stack writes in Push make 13 in
            // total.
            TotalTStates += 7;
            Push(PC);
            if (InterruptMode == 2)
            {
                // IM 2 reads the handler address from (I << 8) | 0xFF; with I = 0x3C the low byte
                // comes from 0x3CFF and the high byte from 0x3D00.
                ushort vector = (ushort)((I << 8) | 0xFF);
                PC = ReadWord(vector);
            }
            else
            {
                // IM 0 reads 0xFF from the idle bus, which is RST 38h, the same as IM 1.
                PC = 0x0038;
            }
        }

        // ---------------------------------------------
        // BUS CYCLES
        // ---------------------------------------------

        private void Contend(ushort address)
        {
            // Called only for memory accesses; In and Out never call it, so port cycles get no
            // wait states here.
            if (WaitStateCallback != null) TotalTStates += WaitStateCallback(address, TotalTStates);
        }

        private byte FetchOpcode()
        {
            // Contention is asked for before the cycles are added, so the callback sees the
            // T-state count at the start of the access.
            Contend(PC);
            TotalTStates += 4;
            // Only the low 7 bits of R count and bit 7 is kept, so 0x7F becomes 0x00 and 0xFF
            // becomes 0x80.
            R = (byte)((R & 0x80) | ((R + 1) & 0x7F));
            return _memory.Read(PC++);
        }

        private byte ReadByte(ushort address)
        {
            Contend(address);
            TotalTStates += 3;
            return _memory.Read(address);
        }

        private void WriteByte(ushort address, byte value)
        {
            Contend(address);
            TotalTStates += 3;
            _memory.Write(address, value);
        }

        private byte FetchByte() => ReadByte(PC++);

        private ushort FetchWord()
        {
            byte low = FetchByte();
            // Little-endian: the first byte fetched is the low byte.
            return (ushort)(low | (FetchByte() << 8));
        }

        private ushort ReadWord(ushort address)
        {
            byte low = ReadByte(address);
            // The address + 1 is cast back to ushort, so a word read at 0xFFFF takes its high byte
            // from 0x0000.
            return (ushort)(low | (ReadByte((ushort)(address + 1)) << 8));
        }

        private void WriteWord(ushort address, ushort value)
        {
            WriteByte(address, (byte)value);
            WriteByte((ushort)(address + 1), (byte)(value >> 8));
        }

        private void Push(ushort value)
        {
            // The high byte goes to SP-1 first and the low byte to SP-2, so Pop, which reads low
            // then high, returns the same value; each write costs 3 T-states plus contention.
            WriteByte(--SP, (byte)(value >> 8));
            WriteByte(--SP, (byte)value);
        }

        private ushort Pop()
        {
            byte low = ReadByte(SP++);
            return (ushort)(low | (ReadByte(SP++) << 8));
        }

        private byte In(ushort port)
        {
            // A flat 4 T-states for the port cycle, with no call to WaitStateCallback.
            TotalTStates += 4;
            return _io.Read(port);
        }

        private void Out(ushort port, byte value)
        {
            TotalTStates += 4;
            _io.Write(port, value);
        }

        // (HL), or (IX+d) / (IY+d) with its displacement byte and 5 internal T-states.
        private ushort OperandAddress()
        {
            // Unprefixed forms use HL directly and fetch no displacement.
            if (_index == 0) return HL.Word;
            sbyte displacement = (sbyte)FetchByte();
            // With the prefix and opcode fetches, LD A,(IX+d) costs 4 + 4 + 3 + 5 + 3 = 19
            // T-states.
            TotalTStates += 5;
            // The displacement is signed and the sum wraps within 16 bits: IX = 0x8000 with d =
            // 0xFE gives 0x7FFE.
            return (ushort)(Hl.Word + displacement);
        }

        // ---------------------------------------------
        // REGISTER FIELDS
        // ---------------------------------------------

        // The 3-bit register field: B C D E H L (HL) A. H and L become IXH/IXL under a prefix
        // unless plain is set (instructions that also use (IX+d) keep the real H and L).
        private byte GetReg(int r, bool plain = false)
        {
            // Index 6 has no case and falls through to A with 7; every caller in this class tests
            // for 6, the memory operand, before calling.
            switch (r)
            {
                case 0: return BC.High;
                case 1: return BC.Low;
                case 2: return DE.High;
                case 3: return DE.Low;
                case 4: return plain ? HL.High : Hl.High;
                case 5: return plain ? HL.Low : Hl.Low;
                default: return A;
            }
        }

        private void SetReg(int r, byte value, bool plain = false)
        {
            switch (r)
            {
                case 0: BC.High = value; break;
                case 1: BC.Low = value; break;
                case 2: DE.High = value; break;
                case 3: DE.Low = value; break;
                // The index register is written through the reference from Hl, so LD IXH,n changes
                // IX in place.
                case 4: if (plain) HL.High = value; else Hl.High = value; break;
                case 5: if (plain) HL.Low = value; else Hl.Low = value; break;
                default: A = value; break;
            }
        }

        // The 2-bit pair field as PUSH and POP read it: BC DE HL AF. Elsewhere 3 is SP (GetPair).
        private ref RegisterPair Pair(int p)
        {
            switch (p)
            {
                case 0: return ref BC;
                case 1: return ref DE;
                case 2: return ref Hl;
                default: return ref AF;
            }
        }

        /// <summary>
        /// Here index 3 means SP, where Pair would give AF; under a prefix, index 2 is IX or IY
        /// because Pair goes through Hl.
        /// </summary>
        private ushort GetPair(int p) => p == 3 ? SP : Pair(p).Word;

        private void SetPair(int p, ushort value)
        {
            if (p == 3) SP = value;
            else Pair(p).Word = value;
        }

        // NZ Z NC C PO PE P M
        private bool Condition(int cc)
        {
            // cc 4 and 5 test PV (PO means PV is clear), and cc 6 and 7 test the sign.
            switch (cc)
            {
                case 0: return (F & FlagZ) == 0;
                case 1: return (F & FlagZ) != 0;
                case 2: return (F & FlagC) == 0;
                case 3: return (F & FlagC) != 0;
                case 4: return (F & FlagPV) == 0;
                case 5: return (F & FlagPV) != 0;
                case 6: return (F & FlagS) == 0;
                default: return (F & FlagS) != 0;
            }
        }

        // ---------------------------------------------
        // UNPREFIXED OPCODES
        // ---------------------------------------------

        private void Execute(byte opcode)
        {
            // Splits the opcode into x = bits 7-6, y = bits 5-3, z = bits 2-0, p = y >> 1 and q =
            // y & 1; for 0x78 (LD A,B) this gives x = 1, y = 7, z = 0.
            int x = opcode >> 6, y = (opcode >> 3) & 7, z = opcode & 7, p = y >> 1, q = y & 1;

            switch (x)
            {
                case 0: ExecuteX0(y, z, p, q); break;

                case 1:
                    // 0x76 sits where LD (HL),(HL) would be, so it is tested before the y == 6 and
                    // z == 6 forms. Those memory forms pass plain, so LD (IX+d),H stores the real
                    // H, while the register-to-register form under a prefix uses IXH and IXL.
                    if (opcode == 0x76)
                    {
                        // HALT keeps PC on itself, so each Step runs it again as a 4 T-state NOP.
                        _halted = true;
                        PC--;
                    }
                    else if (y == 6) WriteByte(OperandAddress(), GetReg(z, true));
                    else if (z == 6) SetReg(y, ReadByte(OperandAddress()), true);
                    else SetReg(y, GetReg(z));
                    break;

                case 2:
                    // The operand is (HL) or (IX+d) when z is 6 and otherwise a register with
                    // IXH/IXL substitution; y picks the operation in Alu.
                    Alu(y, z == 6 ? ReadByte(OperandAddress()) : GetReg(z));
                    break;

                default: ExecuteX3(opcode, y, z, p, q); break;
            }
        }

        private void ExecuteX0(int y, int z, int p, int q)
        {
            switch (z)
            {
                case 0:
                    // y selects 0 NOP, 1 EX AF,AF', 2 DJNZ, 3 JR, and 4-7 JR NZ/Z/NC/C, which y -
                    // 4 maps to Condition 0-3.
                    if (y == 0) { } // NOP
                    else if (y == 1) { ushort t = AF.Word; AF.Word = AF_Prime.Word; AF_Prime.Word = t; }
                    else if (y == 2)
                    {
                        // DJNZ
                        TotalTStates += 1;
                        // B wraps from 0 to 0xFF, so DJNZ with B = 0 loops 256 times; no flags
                        // change.
                        BC.High--;
                        JumpRelative(BC.High != 0);
                    }
                    else JumpRelative(y == 3 || Condition(y - 4));
                    break;

                case 1:
                    // q = 0 is LD rr,nn, where p = 3 means SP and p = 2 under a prefix loads IX or
                    // IY.
                    if (q == 0) SetPair(p, FetchWord());
                    else
                    {
                        // ADD HL,rr costs 4 + 7 = 11 T-states. Under a prefix, both the target and
                        // the p = 2 source are the index register, so DD 29 is ADD IX,IX.
                        TotalTStates += 7;
                        Hl.Word = Add16(Hl.Word, GetPair(p));
                    }
                    break;

                case 2:
                    switch (y)
                    {
                        case 0: WriteByte(BC.Word, A); break;
                        case 1: A = ReadByte(BC.Word); break;
                        case 2: WriteByte(DE.Word, A); break;
                        case 3: A = ReadByte(DE.Word); break;
                        // LD (nn),HL and LD HL,(nn) go through Hl, so a prefix selects IX or IY;
                        // the other six forms always use A.
                        case 4: WriteWord(FetchWord(), Hl.Word); break;
                        case 5: Hl.Word = ReadWord(FetchWord()); break;
                        case 6: WriteByte(FetchWord(), A); break;
                        default: A = ReadByte(FetchWord()); break;
                    }
                    break;

                case 3:
                    // INC and DEC of a pair take 6 T-states and change no flags; 0xFFFF + 1 wraps
                    // to 0 through the ushort cast.
                    TotalTStates += 2;
                    SetPair(p, (ushort)(GetPair(p) + (q == 0 ? 1 : -1)));
                    break;

                case 4:
                case 5:
                    if (y == 6)
                    {
                        // A read-modify-write taking 4 + 3 + 1 + 3 = 11 T-states for INC (HL), or
                        // 23 under a prefix with the displacement fetch and its 5 internal cycles.
                        ushort address = OperandAddress();
                        byte value = ReadByte(address);
                        TotalTStates += 1;
                        WriteByte(address, z == 4 ? Inc8(value) : Dec8(value));
                    }
                    else SetReg(y, z == 4 ? Inc8(GetReg(y)) : Dec8(GetReg(y)));
                    break;

                case 6:
                    if (y == 6)
                    {
                        // LD (IX+d),n cannot use OperandAddress, because the immediate byte comes
                        // between the displacement and the write and the internal delay is 2
                        // rather than 5, giving 19 T-states in all.
                        if (_index == 0) WriteByte(HL.Word, FetchByte());
                        else
                        {
                            sbyte displacement = (sbyte)FetchByte();
                            byte value = FetchByte();
                            TotalTStates += 2;
                            WriteByte((ushort)(Hl.Word + displacement), value);
                        }
                    }
                    else SetReg(y, FetchByte());
                    break;

                default:
                    // The rotates of A and the DAA/CPL/SCF/CCF group, chosen by y.
                    AccumulatorOp(y);
                    break;
            }
        }

        private void JumpRelative(bool taken)
        {
            // The offset byte is always fetched, taken or not, and the jump is relative to the
            // address after it: JR at 0x1000 with offset 0xFE lands back at 0x1000.
            sbyte offset = (sbyte)FetchByte();
            if (!taken) return;
            // A taken jump adds 5 internal T-states, giving 12 for JR and 13 for DJNZ with its
            // extra cycle; not taken, they cost 7 and 8.
            TotalTStates += 5;
            PC = (ushort)(PC + offset);
        }

        private void AccumulatorOp(int y)
        {
            int a = A;
            // S, Z and PV survive the accumulator rotates, SCF and CCF; H and N end up clear
            // because keep holds neither.
            byte keep = (byte)(F & (FlagS | FlagZ | FlagPV));
            switch (y)
            {
                case 0: // RLCA
                    A = (byte)((a << 1) | (a >> 7));
                    // The bit rotated out becomes the carry: a >> 7 is 0 or 1, which is the
                    // position of FlagC.
                    F = (byte)(keep | (A & (Flag5 | Flag3)) | (a >> 7));
                    break;
                case 1: // RRCA
                    A = (byte)((a >> 1) | (a << 7));
                    F = (byte)(keep | (A & (Flag5 | Flag3)) | (a & 1));
                    break;
                case 2: // RLA
                    // RLA and RRA rotate through carry: the old carry enters A and the bit shifted
                    // out becomes the new carry.
                    A = (byte)((a << 1) | (F & FlagC));
                    F = (byte)(keep | (A & (Flag5 | Flag3)) | (a >> 7));
                    break;
                case 3: // RRA
                    A = (byte)((a >> 1) | ((F & FlagC) << 7));
                    F = (byte)(keep | (A & (Flag5 | Flag3)) | (a & 1));
                    break;
                case 4: Daa(); break;
                case 5: // CPL
                    A = (byte)~a;
                    // CPL keeps S, Z, PV and C, always sets H and N, and copies bits 5 and 3 from
                    // the new A.
                    F = (byte)((F & (FlagS | FlagZ | FlagPV | FlagC)) | FlagH | FlagN | (A & (Flag5 | Flag3)));
                    break;
                case 6: // SCF
                    // SCF and CCF take bits 5 and 3 from A, not from the old F.
                    F = (byte)(keep | FlagC | (a & (Flag5 | Flag3)));
                    break;
                default: // CCF: H takes the old carry
                    // An old carry that was set gives H set and C clear; an old carry that was
                    // clear gives C set and H clear.
                    F = (byte)(keep | ((F & FlagC) != 0 ? FlagH : FlagC) | (a & (Flag5 | Flag3)));
                    break;
            }
        }

        private void Daa()
        {
            int a = A;
            int correction = 0;
            bool carry = (F & FlagC) != 0;
            // 0x06 corrects the low digit and 0x60 the high one; N chooses whether the correction
            // is added (after an addition) or subtracted (after a subtraction).
            if ((F & FlagH) != 0 || (a & 0x0F) > 9) correction |= 0x06;
            // A value above 0x99 forces the high correction and sets carry; a carry that is
            // already set stays set, because this code only ever turns carry on.
            if (carry || a > 0x99)
            {
                correction |= 0x60;
                carry = true;
            }
            int result = (F & FlagN) != 0 ? a - correction : a + correction;
            // H is the change in bit 4 between the old and corrected A. After 0x15 + 0x27 = 0x3C
            // with H and C clear, the low digit C is above 9, so 0x06 is added, giving 0x42 with H
            // set and C clear.
            F = (byte)(Sz53P[result & 0xFF] | ((a ^ result) & FlagH) | (F & FlagN) | (carry ? FlagC : 0));
            A = (byte)result;
        }

        private void ExecuteX3(byte opcode, int y, int z, int p, int q)
        {
            switch (z)
            {
                // RET cc takes 5 T-states when not taken and 11 when taken, through the two
                // 3-T-state pops.
                case 0: // RET cc
                    TotalTStates += 1;
                    if (Condition(y)) PC = Pop();
                    break;

                case 1:
                    if (q == 0)
                    {
                        // POP uses the PUSH/POP table, so p = 3 is AF and p = 2 follows the
                        // prefix.
                        Pair(p).Word = Pop();
                    }
                    else if (p == 0) PC = Pop();
                    else if (p == 1)
                    {
                        // EXX swaps BC, DE and HL with their primes and leaves AF, IX and IY
                        // untouched.
                        ushort t = BC.Word; BC.Word = BC_Prime.Word; BC_Prime.Word = t;
                        t = DE.Word; DE.Word = DE_Prime.Word; DE_Prime.Word = t;
                        t = HL.Word; HL.Word = HL_Prime.Word; HL_Prime.Word = t;
                    }
                    else if (p == 2) PC = Hl.Word;
                    else
                    {
                        // LD SP,HL, or LD SP,IX/IY under a prefix, takes 6 T-states.
                        TotalTStates += 2;
                        SP = Hl.Word;
                    }
                    break;

                case 2: // JP cc,nn
                    {
                        // The target is fetched whether or not the jump is taken, so JP cc always
                        // takes 10 T-states.
                        ushort target = FetchWord();
                        if (Condition(y)) PC = target;
                    }
                    break;

                case 3:
                    switch (y)
                    {
                        case 0: PC = FetchWord(); break;
                        case 1: ExecuteCb(); break;
                        // OUT (n),A and IN A,(n) put A in the high byte of the port address; IN
                        // A,(n) changes no flags.
                        case 2: { byte n = FetchByte(); Out((ushort)((A << 8) | n), A); } break;
                        case 3: { byte n = FetchByte(); A = In((ushort)((A << 8) | n)); } break;
                        case 4: // EX (SP),HL
                            {
                                // Reads both bytes, spends one internal cycle, writes the high
                                // byte then the low byte, and spends two more internal cycles, for
                                // 19 T-states; under a prefix it swaps IX or IY.
                                ushort value = ReadWord(SP);
                                TotalTStates += 1;
                                WriteByte((ushort)(SP + 1), Hl.High);
                                WriteByte(SP, Hl.Low);
                                TotalTStates += 2;
                                Hl.Word = value;
                            }
                            break;
                        // EX DE,HL names HL directly, so a DD or FD prefix does not make it swap
                        // IX or IY.
                        case 5: { ushort t = DE.Word; DE.Word = HL.Word; HL.Word = t; } break;
                        case 6: IFF1 = IFF2 = false; break;
                        default:
                            IFF1 = IFF2 = true;
                            // Sets the guard that makes Step wait one more instruction before
                            // accepting an interrupt.
                            _afterEi = true;
                            break;
                    }
                    break;

                case 4: // CALL cc,nn
                    {
                        ushort target = FetchWord();
                        // The target is fetched either way: CALL cc takes 10 T-states when not
                        // taken and 17 when taken.
                        if (Condition(y)) Call(target);
                    }
                    break;

                case 5:
                    if (q == 0)
                    {
                        // PUSH takes 11 T-states: the fetch, one internal cycle and two writes.
                        TotalTStates += 1;
                        Push(Pair(p).Word);
                    }
                    else if (p == 0) Call(FetchWord());
                    else if (p == 2)
                    {
                        // An ED opcode ignores any DD or FD before it, so the index is cleared
                        // first; the ED opcode is an M1 fetch and increments R.
                        _index = 0;
                        ExecuteEd(FetchOpcode());
                    }
                    // DD and FD are taken by Step before an opcode gets here.
                    break;

                case 6: Alu(y, FetchByte()); break;

                default: // RST
                    // Pushes the address after itself and jumps to the page-zero address held in
                    // bits 5-3, so opcode 0xFF goes to 0x0038.
                    TotalTStates += 1;
                    Push(PC);
                    PC = (ushort)(opcode & 0x38);
                    break;
            }
        }

        private void Call(ushort target)
        {
            // Pushes the address after the operand bytes; with the fetch and operands, a taken
            // call totals 17 T-states.
            TotalTStates += 1;
            Push(PC);
            PC = target;
        }

        // ---------------------------------------------
        // ARITHMETIC
        // ---------------------------------------------

        // ADD ADC SUB SBC AND XOR OR CP
        private void Alu(int operation, byte value)
        {
            int a = A;
            // carry is 0 or 1 because FlagC is bit 0, so it can be added directly.
            int carry = F & FlagC;
            switch (operation)
            {
                case 0:
                case 1:
                    {
                        // C comes from bit 8 of the int sum and H from bit 4 of a ^ value ^
                        // result. PV is set when both operands share a sign that the result lacks,
                        // so 0x7F + 0x01 = 0x80 sets PV and H and clears C.
                        int result = a + value + (operation == 1 ? carry : 0);
                        F = (byte)(Sz53[result & 0xFF] | ((result >> 8) & FlagC) | ((a ^ value ^ result) & FlagH)
                            | (((a ^ ~value) & (a ^ result) & 0x80) != 0 ? FlagPV : 0));
                        A = (byte)result;
                    }
                    break;
                case 2:
                case 3:
                case 7:
                    {
                        // A negative int result has all its high bits set, so (result >> 8) &
                        // FlagC yields the borrow, and 0x00 - 0x01 = -1 sets C. Overflow here
                        // needs operands of different sign and a result whose sign differs from A.
                        int result = a - value - (operation == 3 ? carry : 0);
                        F = (byte)(Sz53[result & 0xFF] | FlagN | ((result >> 8) & FlagC) | ((a ^ value ^ result) & FlagH)
                            | (((a ^ value) & (a ^ result) & 0x80) != 0 ? FlagPV : 0));
                        // CP discards the difference and takes bits 5 and 3 from the operand
                        // instead.
                        if (operation == 7) F = (byte)((F & ~(Flag5 | Flag3)) | (value & (Flag5 | Flag3)));
                        else A = (byte)result;
                    }
                    break;
                case 4:
                    A = (byte)(a & value);
                    // AND always sets H; AND, XOR and OR clear N and C and set PV for even parity.
                    F = (byte)(Sz53P[A] | FlagH);
                    break;
                case 5:
                    A = (byte)(a ^ value);
                    F = Sz53P[A];
                    break;
                default:
                    A = (byte)(a | value);
                    F = Sz53P[A];
                    break;
            }
        }

        private byte Inc8(byte value)
        {
            byte result = (byte)(value + 1);
            // INC keeps carry. PV marks the only signed overflow, 0x7F to 0x80, and H marks a
            // carry out of the low nibble, as in 0x0F to 0x10.
            F = (byte)((F & FlagC) | Sz53[result] | (value == 0x7F ? FlagPV : 0) | ((value & 0x0F) == 0x0F ? FlagH : 0));
            return result;
        }

        private byte Dec8(byte value)
        {
            byte result = (byte)(value - 1);
            // DEC sets N and keeps carry. PV marks 0x80 to 0x7F, and H marks a borrow from the low
            // nibble, as in 0x10 to 0x0F.
            F = (byte)((F & FlagC) | FlagN | Sz53[result] | (value == 0x80 ? FlagPV : 0) | ((value & 0x0F) == 0 ? FlagH : 0));
            return result;
        }

        private ushort Add16(ushort a, ushort b)
        {
            int result = a + b;
            // Only C, H, 5 and 3 change, all taken from the high byte. For 0x0FFF + 0x0001 =
            // 0x1000, bit 12 of a ^ b ^ result is set, so H is set, and bit 16 is clear, so C is
            // clear.
            F = (byte)((F & (FlagS | FlagZ | FlagPV)) | ((result >> 16) & FlagC) | ((result >> 8) & (Flag5 | Flag3))
                | (((a ^ b ^ result) >> 8) & FlagH));
            return (ushort)result;
        }

        // ADC HL,rr and SBC HL,rr
        private void AdcSbc16(ushort value, bool subtract)
        {
            // Always HL, because ED opcodes run with the index reset. The sum is kept in an int so
            // that bit 16, or a negative value, carries the 16-bit carry or borrow.
            int hl = HL.Word;
            int carry = F & FlagC;
            int result = subtract ? hl - value - carry : hl + value + carry;
            bool overflow = subtract
                ? ((hl ^ value) & (hl ^ result) & 0x8000) != 0
                : ((hl ^ ~value) & (hl ^ result) & 0x8000) != 0;
            // Unlike ADD HL, S and Z come from the full 16-bit result; H comes from the carry into
            // bit 12.
            F = (byte)(((result >> 8) & (FlagS | Flag5 | Flag3)) | ((result & 0xFFFF) == 0 ? FlagZ : 0)
                | (((hl ^ value ^ result) >> 8) & FlagH) | ((result >> 16) & FlagC)
                | (overflow ? FlagPV : 0) | (subtract ? FlagN : 0));
            HL.Word = (ushort)result;
        }

        // RLC RRC RL RR SLA SRA SLL SRL
        private byte Shift(int operation, byte value)
        {
            // Each case leaves carry as the bit moved out (0 or 1), and the final cast drops bit 8
            // of the result. Case 5 keeps bit 7, case 6 shifts a 1 into bit 0, and case 7 shifts
            // in 0.
            int carry, result;
            switch (operation)
            {
                case 0: carry = value >> 7; result = (value << 1) | carry; break;
                case 1: carry = value & 1; result = (value >> 1) | (carry << 7); break;
                case 2: carry = value >> 7; result = (value << 1) | (F & FlagC); break;
                case 3: carry = value & 1; result = (value >> 1) | ((F & FlagC) << 7); break;
                case 4: carry = value >> 7; result = value << 1; break;
                case 5: carry = value & 1; result = (value >> 1) | (value & 0x80); break;
                case 6: carry = value >> 7; result = (value << 1) | 1; break;
                default: carry = value & 1; result = value >> 1; break;
            }
            // All eight operations clear H and N and set PV by parity; RLC of 0x81 gives 0x03 with
            // C and PV set.
            F = (byte)(Sz53P[result & 0xFF] | carry);
            return (byte)result;
        }

        // BIT b: bits 5 and 3 come from 'undocumented', the register itself or the address high byte.
        private void Bit(int bit, byte value, byte undocumented)
        {
            // Z and PV are both set when the tested bit is clear, and S only when bit 7 is tested
            // and set; H is always set and C is kept.
            bool isSet = (value & (1 << bit)) != 0;
            F = (byte)((F & FlagC) | FlagH | (undocumented & (Flag5 | Flag3))
                | (isSet ? 0 : FlagZ | FlagPV) | (bit == 7 && isSet ? FlagS : 0));
        }

        // ---------------------------------------------
        // CB, DDCB AND FDCB
        // ---------------------------------------------

        private void ExecuteCb()
        {
            // Under DD or FD, the CB forms always work on (IX+d) or (IY+d): 4 + 4 + 3 + 3 + 2 + 3
            // + 1 + 3 = 23 T-states, or 20 for BIT, which skips the write.
            if (_index != 0)
            {
                // DD CB d op: the displacement comes before the opcode, and neither is an M1 fetch.
                sbyte displacement = (sbyte)FetchByte();
                // FetchByte rather than FetchOpcode, so this byte costs 3 T-states and does not
                // increment R.
                byte indexedOpcode = FetchByte();
                TotalTStates += 2;
                ushort address = (ushort)(Hl.Word + displacement);
                ExecuteCbOn(indexedOpcode, address, true);
                return;
            }

            // The plain CB opcode is an M1 fetch, so R advances twice per CB instruction.
            byte opcode = FetchOpcode();
            int z = opcode & 7;
            if (z == 6)
            {
                ExecuteCbOn(opcode, HL.Word, false);
                return;
            }

            int x = opcode >> 6, y = (opcode >> 3) & 7;
            // With _index at 0, H and L here are the real registers; BIT on a register takes bits
            // 5 and 3 from that register.
            byte value = GetReg(z);
            if (x == 1) Bit(y, value, value);
            else SetReg(z, CbResult(x, y, value));
        }

        // Shift y (x 0), RES y (x 2) or SET y (x 3) of the value.
        private byte CbResult(int x, int y, byte value)
        {
            // For RES and SET, y is the bit number: RES 3 of 0xFF gives 0xF7, and SET 0 of 0x00
            // gives 0x01.
            if (x == 0) return Shift(y, value);
            if (x == 2) return (byte)(value & ~(1 << y));
            return (byte)(value | (1 << y));
        }

        // The memory forms. The indexed ones also copy the result into register z when z is not 6.
        private void ExecuteCbOn(byte opcode, ushort address, bool indexed)
        {
            int x = opcode >> 6, y = (opcode >> 3) & 7, z = opcode & 7;
            // A read, one internal cycle, then a write: 15 T-states for the (HL) forms, and 12 for
            // BIT (HL).
            byte value = ReadByte(address);
            TotalTStates += 1;

            if (x == 1)
            {
                // BIT on memory takes bits 5 and 3 from the high byte of the address it read.
                Bit(y, value, (byte)(address >> 8));
                return;
            }

            byte result = CbResult(x, y, value);
            WriteByte(address, result);
            // The copy passes plain, so z = 4 or 5 writes the real H or L rather than IXH or IXL;
            // z = 6 writes memory only.
            if (indexed && z != 6) SetReg(z, result, true);
        }

        // ---------------------------------------------
        // ED
        // ---------------------------------------------

        private static readonly int[] InterruptModes = { 0, 0, 1, 2, 0, 0, 1, 2 };

        private void ExecuteEd(byte opcode)
        {
            int x = opcode >> 6, y = (opcode >> 3) & 7, z = opcode & 7, p = y >> 1, q = y & 1;

            // Block instructions are x = 2, y = 4 to 7, z = 0 to 3 (ED A0 to ED BB). Bit 0 of y
            // picks the decrementing form, and y >= 6 picks the repeating one.
            if (x == 2 && z <= 3 && y >= 4)
            {
                BlockInstruction(y, z);
                return;
            }
            // The rest of x 0, 2 and 3 are NOPs of 8 T-states.
            if (x != 1) return;

            switch (z)
            {
                case 0: // IN r,(C); IN (C) sets the flags only
                    {
                        // The port is the full BC, with B as the high byte; the flags keep C and
                        // take S, Z, 5, 3 and parity from the byte read.
                        byte value = In(BC.Word);
                        F = (byte)((F & FlagC) | Sz53P[value]);
                        if (y != 6) SetReg(y, value);
                    }
                    break;
                // y = 6 is OUT (C),0 and sends a zero byte.
                case 1: Out(BC.Word, y == 6 ? (byte)0 : GetReg(y)); break;
                case 2:
                    // q = 0 is SBC HL,rr and q = 1 is ADC HL,rr, taking 4 + 4 + 7 = 15 T-states; p
                    // = 2 is HL itself because _index was reset.
                    TotalTStates += 7;
                    AdcSbc16(GetPair(p), q == 0);
                    break;
                case 3:
                    // The ED forms of LD (nn),rr and LD rr,(nn), where p = 3 means SP and p = 2
                    // means HL.
                    if (q == 0) WriteWord(FetchWord(), GetPair(p));
                    else SetPair(p, ReadWord(FetchWord()));
                    break;
                case 4: // NEG
                    {
                        byte value = A;
                        A = 0;
                        // NEG runs as SUB from zero: A = 0x01 gives 0xFF with C, N and H set, and
                        // A = 0x80 gives 0x80 with PV set.
                        Alu(2, value);
                    }
                    break;
                case 5: // RETN, RETI
                    // Both RETN and RETI restore IFF1 from the copy held in IFF2.
                    IFF1 = IFF2;
                    PC = Pop();
                    break;
                // y indexes the table: ED 46, 4E, 66 and 6E give IM 0; ED 56 and 76 give IM 1; ED
                // 5E and 7E give IM 2.
                case 6: InterruptMode = InterruptModes[y]; break;
                default:
                    switch (y)
                    {
                        // LD I,A and LD R,A take 9 T-states; LD R,A replaces all eight bits of R,
                        // including bit 7, which the fetch counter preserves.
                        case 0: TotalTStates += 1; I = A; break;
                        case 1: TotalTStates += 1; R = A; break;
                        case 2:
                        case 3:
                            TotalTStates += 1;
                            A = y == 2 ? I : R;
                            F = (byte)((F & FlagC) | Sz53[A] | (IFF2 ? FlagPV : 0));
                            break;
                        case 4:
                        case 5: // RRD, RLD
                            {
                                byte value = ReadByte(HL.Word);
                                TotalTStates += 4;
                                // RRD (y = 4) with A = 0x12 and (HL) = 0x34 writes 0x23 and leaves
                                // A = 0x14; RLD (y = 5) writes 0x42 and leaves A = 0x13. Either
                                // takes 18 T-states.
                                byte memory = y == 4
                                    ? (byte)((A << 4) | (value >> 4))
                                    : (byte)((value << 4) | (A & 0x0F));
                                A = (byte)((A & 0xF0) | (y == 4 ? value & 0x0F : value >> 4));
                                WriteByte(HL.Word, memory);
                                // The flags come from the new A; carry is kept.
                                F = (byte)((F & FlagC) | Sz53P[A]);
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// LDI CPI INI OUTI and their D and R forms. A repeating form runs one iteration and, while
        /// it has more to do, moves PC back onto itself for 5 more T-states.
        /// </summary>
        private void BlockInstruction(int y, int z)
        {
            // Even y (LDI, LDIR and so on) steps HL and DE up, and odd y steps them down.
            int step = (y & 1) == 0 ? 1 : -1;
            bool repeat = y >= 6;
            bool again;

            switch (z)
            {
                case 0: // LDI
                    {
                        byte value = ReadByte(HL.Word);
                        WriteByte(DE.Word, value);
                        // Two internal cycles bring LDI to 16 T-states; a repeat adds 5, for 21.
                        TotalTStates += 2;
                        HL.Word = (ushort)(HL.Word + step);
                        DE.Word = (ushort)(DE.Word + step);
                        BC.Word--;
                        int n = value + A;
                        // PV reports that BC is still nonzero. Bits 3 and 5 come from bits 3 and 1
                        // of value + A: with value 0x20 and A = 0x02, n is 0x22, so 5 is set and 3
                        // is clear.
                        F = (byte)((F & (FlagS | FlagZ | FlagC)) | (BC.Word != 0 ? FlagPV : 0)
                            | (n & Flag3) | ((n << 4) & Flag5));
                        // BC = 0 on entry decrements to 0xFFFF and counts as more to do, so LDIR
                        // then copies 65536 bytes.
                        again = BC.Word != 0;
                    }
                    break;
                case 1: // CPI
                    {
                        byte value = ReadByte(HL.Word);
                        TotalTStates += 5;
                        // The comparison result is never stored; H is the nibble borrow, and bits
                        // 5 and 3 come from the result minus that borrow.
                        int result = A - value;
                        int halfCarry = (A ^ value ^ result) & FlagH;
                        HL.Word = (ushort)(HL.Word + step);
                        BC.Word--;
                        int n = result - (halfCarry != 0 ? 1 : 0);
                        F = (byte)((F & FlagC) | FlagN | (Sz53[result & 0xFF] & (FlagS | FlagZ)) | halfCarry
                            | (BC.Word != 0 ? FlagPV : 0) | (n & Flag3) | ((n << 4) & Flag5));
                        // CPIR stops on a match (a zero result) or when BC reaches zero, whichever
                        // comes first.
                        again = BC.Word != 0 && (result & 0xFF) != 0;
                    }
                    break;
                case 2: // INI
                    {
                        TotalTStates += 1;
                        byte value = In(BC.Word);
                        WriteByte(HL.Word, value);
                        // INI decrements B after the port read, so the read uses the old B; the
                        // flag sum adds C plus or minus one, wrapped to a byte by the cast.
                        BC.High--;
                        HL.Word = (ushort)(HL.Word + step);
                        BlockIoFlags(value, value + (byte)(BC.Low + step));
                        again = BC.High != 0;
                    }
                    break;
                default: // OUTI
                    {
                        TotalTStates += 1;
                        byte value = ReadByte(HL.Word);
                        // OUTI decrements B before the write, so Out sees the new B in the port's
                        // high byte; its flag sum adds the updated L.
                        BC.High--;
                        Out(BC.Word, value);
                        HL.Word = (ushort)(HL.Word + step);
                        BlockIoFlags(value, value + HL.Low);
                        again = BC.High != 0;
                    }
                    break;
            }

            if (repeat && again)
            {
                TotalTStates += 5;
                // PC moves back 2 onto the ED prefix, so the next Step fetches the same
                // instruction again, and interrupts and contention can happen between iterations.
                PC -= 2;
            }
        }

        private void BlockIoFlags(byte value, int k)
        {
            // S, Z, 5 and 3 come from the new B, N from bit 7 of the byte moved, H and C from
            // whether the sum k passed 0xFF, and PV from the parity of (k & 7) XOR B.
            F = (byte)(Sz53[BC.High] | ((value & 0x80) != 0 ? FlagN : 0) | (k > 0xFF ? FlagH | FlagC : 0)
                | (Sz53P[(k & 7) ^ BC.High] & FlagPV));
        }
    }
}
