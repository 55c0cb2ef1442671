/*
 * Parses DWARF call frame entries (CIEs and FDEs) from an ELF section stream, prints them with
 * their decoded instructions, and runs their instruction programs to get the unwind row for an
 * address. ReadEntry uses the CIE pointer field to decide which entry type to build, and records
 * header and total lengths so the program bytes can be read or skipped. ComputeRow runs the CIE
 * program and snapshots its register rules as the initial rules that restore instructions return
 * to. It then runs the FDE program until an address advance would reach the limit. Each opcode
 * byte is looked up in a 256-slot instruction table taken from the locator; the instruction reads
 * its own operands and applies them to the UnwindExecutor's current row, and a false result stops
 * the program.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class UnwindTable {
    /// <summary>
    /// Supplies DefaultFrameTables, the opcode-indexed instruction array that Dump uses to decode
    /// programs.
    /// </summary>
    private DwarfSymbolLocator symbolLocator;
    /// <summary>
    /// Every entry is read from this stream, and ReadEntry leaves its position at the start of the
    /// next entry.
    /// </summary>
    private ElfReader.SectionStream section;
    private readonly int pointerSize;
    private readonly bool reverseByteOrder;
    /// <summary>
    /// Size of both the opcode table and each row's rule array; SetRule and RestoreRule ignore
    /// register numbers outside 0 to 255.
    /// </summary>
    public const int RegisterCount = 256;
    internal UnwindTable(DwarfSymbolLocator locator, ElfReader.SectionStream stream, int ptrSize, bool reverse) {
        symbolLocator = locator;
        section = stream;
        pointerSize = ptrSize;
        reverseByteOrder = reverse;
    }
    /// <summary>
    /// Prints the entry header and then one line per instruction. Each line depends on Format
    /// consuming exactly that instruction's operands, so that the next ReadOpcode lands on the next
    /// opcode byte.
    /// </summary>
    public void Dump(System.IO.StreamWriter writer, UnwindTable.UnwindEntry entry) {
        entry.WriteTo(writer, "");
        if (entry.ProgramBytes != null) {
            DwarfReader reader = new DwarfReader(entry.ProgramBytes, pointerSize, reverseByteOrder, entry.Is64Bit);
            while (!reader.AtEnd) {
                byte opcode = reader.ReadOpcode();
                // A null slot means the byte has no instruction, and decoding cannot continue
                // because the operand width is unknown.
                UnwindTable.Instruction instruction = symbolLocator.DefaultFrameTables[opcode];
                if (instruction == null) {
                    throw new System.Exception(string.Format("Unknown opcode {0}", opcode));
                }
                byte value = opcode;
                // The three primary opcodes keep an operand in the low six bits. For example, 134
                // is printed as Offset.6 because 134 & 192 is 128 and 134 & 63 is 6; bytes below
                // 64 print as their plain enum name.
                if ((value & 192) == 0) {
                    writer.WriteLine(string.Format("\t\t{0}", (UnwindTable.CfaOpcode)value) + instruction.Format(reader));
                } else {
                    writer.WriteLine(string.Format("\t\t{0}.{1}", (UnwindTable.CfaOpcode)(value & 192), value & 63) + instruction.Format(reader));
                }
            }
        }
        writer.WriteLine();
    }
    /// <summary>
    /// Uses the same test that makes ReadEntry return null.
    /// </summary>
    public bool IsAtEnd {
        get {
            return section.AtEnd;
        }
    }
    /// <summary>
    /// Seeks first, so the entry can be read out of order; the program bytes are always loaded.
    /// </summary>
    public UnwindTable.UnwindEntry ReadEntryAt(long offset) {
        section.Position = offset;
        return ReadEntry(true);
    }
    /// <summary>
    /// Returns null at the end of the section. When readProgram is false, ProgramBytes stays null
    /// and the position skips past the program, which makes a header-only scan cheap.
    /// </summary>
    public UnwindTable.UnwindEntry ReadEntry(bool readProgram) {
        if (section.AtEnd) {
            return null;
        }
        long start = section.Position;
        ulong length = section.ReadUInt32();
        bool is64Bit = false;
        // An initial length of 0xFFFFFFFF is the escape for the 64-bit format, where the real
        // length follows as 8 bytes.
        if (length == 4294967295ul) {
            is64Bit = true;
            length = section.ReadUInt64();
        }
        // Capping at int.MaxValue - 12 keeps the int sum below, which adds up to 12 bytes for the
        // length field, from overflowing.
        if (length > int.MaxValue - 12) {
            throw new System.IO.IOException("Invalid unwind entry length");
        }
        UnwindTable.UnwindEntry entry;
        long ciePointer = section.ReadIntPointer(is64Bit);
        // A CIE pointer of -1 marks the entry as a CIE; any other value is kept raw as the FDE's
        // CIE reference.
        if (ciePointer == -1L) {
            // Field order matters because each read advances the section: version byte, C string,
            // ULEB code alignment, SLEB data alignment, ULEB return register.
            entry = new UnwindTable.CommonInfoEntry(){Version = (byte)section.ReadByte(), Augmentation = MeldeTia.Tools.DataExtensions.NullIfEmpty(section.ReadCString()), CodeAlignment = section.ReadUnsignedLeb(), DataAlignment = (int)section.ReadSignedLeb(), ReturnRegister = (int)section.ReadUnsignedLeb(), PointerSize = pointerSize};
        } else {
            // Initial location and address range are each pointerSize bytes wide, taken from the
            // table rather than from the entry.
            entry = new UnwindTable.FrameDescriptionEntry(){CiePointer = ciePointer, InitialLocation = section.ReadUIntPointer(pointerSize), AddressRange = section.ReadUIntPointer(pointerSize)};
        }
        entry.StartOffset = start;
        // The length field does not count itself, so 4 bytes are added, or 12 for the escape plus
        // the 8-byte length. Example: 32-bit FDE with 8-byte pointers and length 44 gives total
        // 48, header 4+4+8+8 = 24, program 24.
        entry.TotalLength = (int)length + (is64Bit ? 12 : 4);
        entry.HeaderLength = (int)(section.Position - start);
        entry.Is64Bit = is64Bit;
        // A length smaller than the fields already read would give a negative program size, and
        // that is rejected here before any allocation.
        if (entry.ProgramLength < 0) {
            throw new System.IO.IOException("Invalid unwind entry length");
        }
        if (readProgram) {
            entry.ProgramBytes = ReadProgramBytes(entry.ProgramLength);
        } else {
            // Jumping to start plus TotalLength, instead of reading the program, leaves the
            // section positioned on the next entry header.
            section.Position = start + entry.TotalLength;
        }
        return entry;
    }
    /// <summary>
    /// Copies in chunks of up to 4096 bytes until count bytes are read; a read returning zero or
    /// less means the section ended early, and IOException is thrown.
    /// </summary>
    private byte[] ReadProgramBytes(int count) {
        System.IO.MemoryStream buffer = new System.IO.MemoryStream();
        byte[] chunk = new byte[4096];
        int remaining = count;
        while (remaining > 0) {
            int read = section.Read(chunk, 0, System.Math.Min(chunk.Length, remaining));
            if (read <= 0) {
                throw new System.IO.IOException("Failed to read the unwind program");
            }
            buffer.Write(chunk, 0, read);
            remaining -= read;
        }
        return buffer.ToArray();
    }
    /// <summary>
    /// The CIE program runs first, with no address limit, and its rules become the targets of
    /// restore instructions; after that the limit is set and the FDE program runs. Example: FDE at
    /// 0x1000, code alignment 1, program "advance 4; offset r6; advance 10", limit 0x1006: the
    /// second advance would reach 0x100e, so execution stops with address 0x1004 and the r6 rule in
    /// place.
    /// </summary>
    public static UnwindTable.UnwindRow ComputeRow(DwarfSymbolLocator locator, UnwindTable.CommonInfoEntry cie, UnwindTable.FrameDescriptionEntry fde, bool reverseByteOrder, ulong locationLimit) {
        UnwindTable.UnwindExecutor executor = new UnwindTable.UnwindExecutor(locator, cie, fde);
        if (cie.ProgramLength != 0) {
            DwarfReader cieReader = new DwarfReader(cie.ProgramBytes, cie.PointerSize, reverseByteOrder, cie.Is64Bit);
            executor.ExecuteProgram(cieReader);
            executor.SaveInitialRules();
        }
        if (fde.ProgramLength != 0) {
            // The FDE program is decoded with the CIE's pointer size and 64-bit flag, not the
            // FDE's own.
            DwarfReader fdeReader = new DwarfReader(fde.ProgramBytes, cie.PointerSize, reverseByteOrder, cie.Is64Bit);
            executor.LocationLimit = locationLimit;
            executor.ExecuteProgram(fdeReader);
        }
        // The struct is copied, but the copy shares the executor's Rules array.
        return executor.Row;
    }
    /// <summary>
    /// Shared header data for both entry kinds: where the entry starts, how long it is in total,
    /// and how many bytes precede the instruction program.
    /// </summary>
    public abstract class UnwindEntry {
        public long StartOffset;
        public int TotalLength;
        public int HeaderLength;
        public bool Is64Bit;
        public byte[] ProgramBytes;
        public abstract void WriteTo(System.IO.StreamWriter writer, string indent = "");
        /// <summary>
        /// Bytes after the header up to the entry's end. ReadEntry rejects negative values.
        /// </summary>
        public int ProgramLength {
            get {
                return TotalLength - HeaderLength;
            }
        }
        /// <summary>
        /// Offset where the header ends and the instruction program begins, not the end of the
        /// whole entry.
        /// </summary>
        public long EndOffset {
            get {
                return StartOffset + HeaderLength;
            }
        }
        protected UnwindEntry() {
        }
    }
    /// <summary>
    /// Holds the parameters that ComputeRow and the executor read while running both the CIE
    /// program and any FDE program that refers to it.
    /// </summary>
    public class CommonInfoEntry : UnwindTable.UnwindEntry {
        public byte Version;
        public string Augmentation;
        /// <summary>
        /// Multiplies every factored address advance in SetLocation.
        /// </summary>
        public uint CodeAlignment;
        /// <summary>
        /// Multiplies register and CFA offsets in the scaled instructions, so a value of -8 turns
        /// an operand of 2 into -16.
        /// </summary>
        public int DataAlignment;
        public int ReturnRegister;
        /// <summary>
        /// Copied from the table at read time so ComputeRow can build readers without the table.
        /// </summary>
        public int PointerSize;
        public override void WriteTo(System.IO.StreamWriter writer, string indent = "") {
            // The printed range covers the whole entry, header and program.
            writer.WriteLine(string.Format("{0}CIE @0x{1:x8}..0x{2:x8} ({3}-byte program)", new object[]{indent, StartOffset, StartOffset + TotalLength, ProgramLength}));
            writer.WriteLine(string.Format("{0}\tVersion: {1}", indent, Version));
            writer.WriteLine(indent + "\tAugmentation: " + Augmentation);
            writer.WriteLine(string.Format("{0}\tCode alignment: {1}", indent, CodeAlignment));
            writer.WriteLine(string.Format("{0} \tData alignment: {1}", indent, DataAlignment));
            writer.WriteLine(string.Format("{0} \tReturn address register: {1}", indent, ReturnRegister));
        }
        public CommonInfoEntry() {
        }
    }
    /// <summary>
    /// Describes one code range; the executor starts its row at InitialLocation and runs this
    /// entry's program after the CIE's.
    /// </summary>
    public class FrameDescriptionEntry : UnwindTable.UnwindEntry {
        public long CiePointer;
        public ulong InitialLocation;
        public ulong AddressRange;
        /// <summary>
        /// Exclusive end of the range: InitialLocation 0x1000 with AddressRange 0x40 gives 0x1040.
        /// </summary>
        public ulong AddressEnd {
            get {
                return InitialLocation + AddressRange;
            }
        }
        public override void WriteTo(System.IO.StreamWriter writer, string indent = "") {
            writer.WriteLine(string.Format("{0}FDE @0x{1:x8}..0x{2:x8} ({3}-byte program)", new object[]{indent, StartOffset, StartOffset + TotalLength, ProgramLength}));
            writer.WriteLine(string.Format("{0}\tCIE reference: {1}", indent, CiePointer));
            writer.WriteLine(string.Format("{0}\tCode range: 0x{1:x8}..0x{2:x8}", indent, InitialLocation, InitialLocation + AddressRange));
        }
        public FrameDescriptionEntry() {
        }
    }
    /// <summary>
    /// One instance per opcode slot, shared across all programs. Format and Execute each read the
    /// operands themselves, so one of them must be called exactly once per decoded opcode.
    /// </summary>
    internal abstract class Instruction {
        public abstract string Format(DwarfReader reader);
        /// <summary>
        /// A false result tells ExecuteProgram to stop; the executor returns false once the
        /// location limit is reached.
        /// </summary>
        internal abstract bool Execute(DwarfReader reader, UnwindTable.UnwindExecutor executor);
        /// <summary>
        /// The three primary opcodes fill 64 slots each, with the low six bits baked into the
        /// instance as delta or register, so slot 131 is Offset for register 3. Slots 0 to 22 hold
        /// the extended instructions. Slots 23 to 63 stay null, which includes the enum's 29, 45
        /// and 46, so both Dump and ExecuteProgram throw on them.
        /// </summary>
        public static UnwindTable.Instruction[] CreateTable() {
            UnwindTable.Instruction[] table = new UnwindTable.Instruction[RegisterCount];
            for (int i = 0; i < 64; i++) {
                table[64 | i] = new UnwindTable.Instruction.AdvanceLocationInstruction(i);
                table[128 | i] = new UnwindTable.Instruction.OffsetInstruction(i);
                table[192 | i] = new UnwindTable.Instruction.RestoreInstruction(i);
            }
            table[0] = new UnwindTable.Instruction.NopInstruction();
            table[1] = new UnwindTable.Instruction.SetAddressInstruction();
            table[2] = new UnwindTable.Instruction.FixedWidthOperandInstruction<byte>();
            table[3] = new UnwindTable.Instruction.FixedWidthOperandInstruction<ushort>();
            table[4] = new UnwindTable.Instruction.FixedWidthOperandInstruction<uint>();
            table[5] = new UnwindTable.Instruction.OffsetExtendedInstruction();
            table[6] = new UnwindTable.Instruction.RestoreExtendedInstruction();
            table[7] = new UnwindTable.Instruction.UndefinedInstruction();
            table[8] = new UnwindTable.Instruction.SameValueInstruction();
            table[9] = new UnwindTable.Instruction.RegisterInstruction();
            table[10] = new UnwindTable.Instruction.RememberStateInstruction();
            table[11] = new UnwindTable.Instruction.RestoreStateInstruction();
            table[12] = new UnwindTable.Instruction.DefineCfaInstruction();
            table[13] = new UnwindTable.Instruction.DefineCfaRegisterInstruction();
            table[14] = new UnwindTable.Instruction.DefineCfaOffsetInstruction();
            table[15] = new UnwindTable.Instruction.DefineCfaExpressionInstruction();
            table[16] = new UnwindTable.Instruction.ExpressionInstruction();
            table[17] = new UnwindTable.Instruction.OffsetScaledInstruction();
            table[18] = new UnwindTable.Instruction.DefineCfaSignedInstruction();
            table[19] = new UnwindTable.Instruction.DefineCfaOffsetSignedInstruction();
            table[20] = new UnwindTable.Instruction.ValueOffsetInstruction();
            table[21] = new UnwindTable.Instruction.ValueOffsetSignedInstruction();
            table[22] = new UnwindTable.Instruction.ValueExpressionInstruction();
            return table;
        }
        protected Instruction() {
        }
        /// <summary>
        /// Reads nothing from the stream. Format returns null, which string concatenation in Dump
        /// prints as nothing.
        /// </summary>
        public abstract class NoOperandInstruction : UnwindTable.Instruction {
            protected abstract bool ApplyNoOperand(UnwindTable.UnwindExecutor executor);
            public override string Format(DwarfReader reader) {
                return null;
            }
            internal sealed override bool Execute(DwarfReader reader, UnwindTable.UnwindExecutor executor) {
                return ApplyNoOperand(executor);
            }
            protected NoOperandInstruction() {
            }
        }
        public abstract class SingleOperandInstruction<T1> : UnwindTable.Instruction {
            protected readonly UnwindOperands.OperandReader<T1> firstOperandReader;
            protected abstract bool ApplyOperand(UnwindTable.UnwindExecutor executor, T1 operand);
            protected SingleOperandInstruction() {
                // The operand reader is resolved once per instruction instance, and a type with no
                // registered reader fails at table creation rather than at decode time.
                firstOperandReader = UnwindOperands.GetReader<T1>() ?? throw new System.Exception("Invalid type for arg#1");
            }
            public override string Format(DwarfReader reader) {
                return "(" + firstOperandReader.Format(reader) + ")";
            }
            internal sealed override bool Execute(DwarfReader reader, UnwindTable.UnwindExecutor executor) {
                return ApplyOperand(executor, firstOperandReader.Read(reader));
            }
        }
        public abstract class TwoOperandInstruction<T1, T2> : UnwindTable.Instruction {
            protected readonly UnwindOperands.OperandReader<T1> firstReader;
            protected readonly UnwindOperands.OperandReader<T2> secondReader;
            protected abstract bool ApplyOperands(UnwindTable.UnwindExecutor executor, T1 first, T2 second);
            protected TwoOperandInstruction() {
                firstReader = UnwindOperands.GetReader<T1>() ?? throw new System.Exception("Invalid type for arg#1");
                secondReader = UnwindOperands.GetReader<T2>() ?? throw new System.Exception("Invalid type for arg#2");
            }
            public override string Format(DwarfReader reader) {
                return "(" + firstReader.Format(reader) + ", " + secondReader.Format(reader) + ")";
            }
            /// <summary>
            /// The first operand is read before the second because both come from the same stream
            /// in encoding order.
            /// </summary>
            internal sealed override bool Execute(DwarfReader reader, UnwindTable.UnwindExecutor executor) {
                T1 first = firstReader.Read(reader);
                T2 second = secondReader.Read(reader);
                return ApplyOperands(executor, first, second);
            }
        }
        /// <summary>
        /// Returns true so execution continues; no state changes.
        /// </summary>
        public class NopInstruction : UnwindTable.Instruction.NoOperandInstruction {
            protected override bool ApplyNoOperand(UnwindTable.UnwindExecutor executor) {
                return true;
            }
            public NopInstruction() {
            }
        }
        /// <summary>
        /// Delta comes from the opcode's low six bits and is scaled by the code alignment: opcode
        /// 67 with alignment 4 advances the address by 12.
        /// </summary>
        public class AdvanceLocationInstruction : UnwindTable.Instruction.NoOperandInstruction {
            public readonly uint Delta;
            public AdvanceLocationInstruction(int delta) {
                Delta = (uint)delta;
            }
            protected override bool ApplyNoOperand(UnwindTable.UnwindExecutor executor) {
                return executor.SetLocation(Delta, true, true);
            }
        }
        /// <summary>
        /// The register comes from the opcode and the operand is the offset: data alignment -8 and
        /// operand 2 give the rule *(CFA-16).
        /// </summary>
        public class OffsetInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            public readonly int Register;
            public OffsetInstruction(int register) {
                Register = register;
            }
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand offset) {
                return executor.SetRule(Register, new UnwindTable.RegisterRule.DereferencedCfaRule(offset.Value * executor.DataAlignmentFactor));
            }
        }
        /// <summary>
        /// Resets the register to its rule after the CIE program, taken from the executor's initial
        /// snapshot.
        /// </summary>
        public class RestoreInstruction : UnwindTable.Instruction.NoOperandInstruction {
            public readonly int Register;
            public RestoreInstruction(int register) {
                Register = register;
            }
            protected override bool ApplyNoOperand(UnwindTable.UnwindExecutor executor) {
                return executor.RestoreRule(Register);
            }
        }
        /// <summary>
        /// Sets the address directly. If the address reaches LocationLimit, execution stops like
        /// any other advance.
        /// </summary>
        public class SetAddressInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.AddressOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.AddressOperand address) {
                // Here the address is absolute and is not multiplied by the code alignment.
                return executor.SetLocation(address.Address, false, false);
            }
            public SetAddressInstruction() {
            }
        }
        /// <summary>
        /// T1 fixes the operand width; the table uses byte, ushort and uint for opcodes 2, 3 and 4.
        /// The value is still factored and added to the current address.
        /// </summary>
        public class FixedWidthOperandInstruction<T1> : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.PointerOperand<T1>> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.PointerOperand<T1> delta) {
                return executor.SetLocation(delta.Value, true, true);
            }
            public FixedWidthOperandInstruction() {
            }
        }
        /// <summary>
        /// Same rule as OffsetInstruction, but the register number is read as an operand instead of
        /// coming from the opcode.
        /// </summary>
        public class OffsetExtendedInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.RegisterOperand offset) {
                return executor.SetRule(register.Value, new UnwindTable.RegisterRule.DereferencedCfaRule(offset.Value * executor.DataAlignmentFactor));
            }
            public OffsetExtendedInstruction() {
            }
        }
        /// <summary>
        /// Operand form of RestoreInstruction for registers read from the stream.
        /// </summary>
        public class RestoreExtendedInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register) {
                return executor.RestoreRule(register.Value);
            }
            public RestoreExtendedInstruction() {
            }
        }
        /// <summary>
        /// All undefined registers share one rule instance.
        /// </summary>
        public class UndefinedInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register) {
                return executor.SetRule(register.Value, UnwindTable.RegisterRule.UndefinedRule.Instance);
            }
            public UndefinedInstruction() {
            }
        }
        public class SameValueInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register) {
                return executor.SetRule(register.Value, UnwindTable.RegisterRule.SameValueRule.Instance);
            }
            public SameValueInstruction() {
            }
        }
        /// <summary>
        /// First operand is the register being described and second is the register whose value it
        /// takes.
        /// </summary>
        public class RegisterInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.RegisterOperand source) {
                return executor.SetRule(register.Value, new UnwindTable.RegisterRule.RegisterCopyRule(source.Value));
            }
            public RegisterInstruction() {
            }
        }
        /// <summary>
        /// Pushes a copy of the whole row so later rule changes do not alter the saved state.
        /// </summary>
        public class RememberStateInstruction : UnwindTable.Instruction.NoOperandInstruction {
            protected override bool ApplyNoOperand(UnwindTable.UnwindExecutor executor) {
                return executor.RememberState();
            }
            public RememberStateInstruction() {
            }
        }
        /// <summary>
        /// Brings back the pushed rules and CFA while keeping the current address.
        /// </summary>
        public class RestoreStateInstruction : UnwindTable.Instruction.NoOperandInstruction {
            protected override bool ApplyNoOperand(UnwindTable.UnwindExecutor executor) {
                return executor.RestoreState();
            }
            public RestoreStateInstruction() {
            }
        }
        /// <summary>
        /// Offset is used as read, without data alignment scaling, unlike
        /// DefineCfaSignedInstruction.
        /// </summary>
        public class DefineCfaInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.RegisterOperand offset) {
                return executor.SetCfaRegisterOffset(register.Value, offset.Value);
            }
            public DefineCfaInstruction() {
            }
        }
        /// <summary>
        /// Keeps the current CFA offset, so a CFA must already be defined; GetCfa throws otherwise.
        /// </summary>
        public class DefineCfaRegisterInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register) {
                return executor.SetCfaRegisterOffset(register.Value, executor.GetCfa().Offset);
            }
            public DefineCfaRegisterInstruction() {
            }
        }
        /// <summary>
        /// Keeps the current CFA register and replaces only the offset, unscaled; also needs an
        /// existing CFA.
        /// </summary>
        public class DefineCfaOffsetInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand offset) {
                return executor.SetCfaRegisterOffset(executor.GetCfa().Register, offset.Value);
            }
            public DefineCfaOffsetInstruction() {
            }
        }
        /// <summary>
        /// The operand is consumed before the throw. Dump can still print it, but ComputeRow fails
        /// on any program containing this opcode.
        /// </summary>
        public class DefineCfaExpressionInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.ExpressionOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.ExpressionOperand expression) {
                throw new NotSupportedOpcodeException();
            }
            public DefineCfaExpressionInstruction() {
            }
        }
        /// <summary>
        /// Reads the register and expression, then throws, like the other expression opcodes.
        /// </summary>
        public class ExpressionInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.ExpressionOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.ExpressionOperand expression) {
                throw new NotSupportedOpcodeException();
            }
            public ExpressionInstruction() {
            }
        }
        /// <summary>
        /// Slot 17; the offset operand type is used in place of the register operand type, and the
        /// result is scaled the same way as OffsetInstruction.
        /// </summary>
        public class OffsetScaledInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.OffsetOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.OffsetOperand offset) {
                return executor.SetRule(register.Value, new UnwindTable.RegisterRule.DereferencedCfaRule(offset.Value * executor.DataAlignmentFactor));
            }
            public OffsetScaledInstruction() {
            }
        }
        /// <summary>
        /// Scaled by the data alignment: register 7, operand -2, alignment -8 give a CFA of r7+16.
        /// </summary>
        public class DefineCfaSignedInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.OffsetOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.OffsetOperand offset) {
                return executor.SetCfaRegisterOffset(register.Value, offset.Value * executor.DataAlignmentFactor);
            }
            public DefineCfaSignedInstruction() {
            }
        }
        /// <summary>
        /// Keeps the CFA register and sets a scaled offset; needs an existing CFA.
        /// </summary>
        public class DefineCfaOffsetSignedInstruction : UnwindTable.Instruction.SingleOperandInstruction<UnwindOperands.OffsetOperand> {
            protected override bool ApplyOperand(UnwindTable.UnwindExecutor executor, UnwindOperands.OffsetOperand offset) {
                return executor.SetCfaRegisterOffset(executor.GetCfa().Register, offset.Value * executor.DataAlignmentFactor);
            }
            public DefineCfaOffsetSignedInstruction() {
            }
        }
        /// <summary>
        /// The register's value is CFA plus the scaled offset itself, not the memory at that
        /// address, as shown by the CFA+n and *(CFA+n) forms.
        /// </summary>
        public class ValueOffsetInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.RegisterOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.RegisterOperand offset) {
                return executor.SetRule(register.Value, new UnwindTable.RegisterRule.CfaOffsetRule(offset.Value * executor.DataAlignmentFactor));
            }
            public ValueOffsetInstruction() {
            }
        }
        public class ValueOffsetSignedInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.OffsetOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.OffsetOperand offset) {
                return executor.SetRule(register.Value, new UnwindTable.RegisterRule.CfaOffsetRule(offset.Value * executor.DataAlignmentFactor));
            }
            public ValueOffsetSignedInstruction() {
            }
        }
        /// <summary>
        /// Reads its operands, then throws; value expressions are not evaluated.
        /// </summary>
        public class ValueExpressionInstruction : UnwindTable.Instruction.TwoOperandInstruction<UnwindOperands.RegisterOperand, UnwindOperands.ExpressionOperand> {
            protected override bool ApplyOperands(UnwindTable.UnwindExecutor executor, UnwindOperands.RegisterOperand register, UnwindOperands.ExpressionOperand expression) {
                throw new NotSupportedOpcodeException();
            }
            public ValueExpressionInstruction() {
            }
        }
    }
    /// <summary>
    /// CFA equals the value of Register plus Offset; it is a RegisterRule only so rows can hold it
    /// alongside other rules.
    /// </summary>
    public class CfaRegisterOffset : UnwindTable.RegisterRule {
        public readonly int Register;
        public readonly int Offset;
        public CfaRegisterOffset(int register, int offset) {
            Register = register;
            Offset = offset;
        }
        public override string ToString() {
            return string.Format("r{0}+{1}", Register, Offset);
        }
    }
    public abstract class RegisterRule {
        /// <summary>
        /// Negative offsets carry their own minus sign, and others get a plus: -16 gives "-16", 8
        /// gives "+8".
        /// </summary>
        private static string FormatOffset(int offset) {
            if (offset < 0) {
                return string.Format("{0}", offset);
            }
            return string.Format("+{0}", offset);
        }
        protected RegisterRule() {
        }
        public class UndefinedRule : UnwindTable.RegisterRule {
            public UndefinedRule() {
            }
            /// <summary>
            /// Shared instance used by UndefinedInstruction, so rows compare equal by reference for
            /// this rule.
            /// </summary>
            public static readonly UnwindTable.RegisterRule.UndefinedRule Instance = new UnwindTable.RegisterRule.UndefinedRule();
        }
        public class SameValueRule : UnwindTable.RegisterRule {
            public SameValueRule() {
            }
            /// <summary>
            /// Shared instance used by SameValueInstruction.
            /// </summary>
            public static readonly UnwindTable.RegisterRule.SameValueRule Instance = new UnwindTable.RegisterRule.SameValueRule();
        }
        public class CfaOffsetRule : UnwindTable.RegisterRule {
            public readonly int Offset;
            public CfaOffsetRule(int offset) {
                Offset = offset;
            }
            public override string ToString() {
                return "CFA" + UnwindTable.RegisterRule.FormatOffset(Offset);
            }
        }
        /// <summary>
        /// The register was saved in memory at CFA plus Offset.
        /// </summary>
        public class DereferencedCfaRule : UnwindTable.RegisterRule {
            public readonly int Offset;
            public DereferencedCfaRule(int offset) {
                Offset = offset;
            }
            public override string ToString() {
                return "*(CFA" + UnwindTable.RegisterRule.FormatOffset(Offset) + ")";
            }
        }
        /// <summary>
        /// The register's value is taken from another register.
        /// </summary>
        public class RegisterCopyRule : UnwindTable.RegisterRule {
            public int Register;
            public RegisterCopyRule(int register) {
                Register = register;
            }
            public override string ToString() {
                return string.Format("r{0}", Register);
            }
        }
    }
    /// <summary>
    /// Address plus one rule slot per register and the CFA rule; a null slot means no rule was set.
    /// </summary>
    public struct UnwindRow {
        public ulong Address;
        public readonly UnwindTable.RegisterRule[] Rules;
        public UnwindTable.CfaRegisterOffset Cfa;
        public UnwindRow(ulong address) {
            Address = address;
            Cfa = null;
            // Every row starts with 256 empty slots and no CFA.
            Rules = new UnwindTable.RegisterRule[RegisterCount];
        }
        public UnwindRow(UnwindTable.UnwindRow other) {
            Address = other.Address;
            Cfa = other.Cfa;
            // Clones the array so rule changes on either row don't show in the other; the rule
            // objects themselves are shared.
            Rules = (UnwindTable.RegisterRule[])other.Rules.Clone();
        }
        public UnwindTable.UnwindRow Clone() {
            return new UnwindTable.UnwindRow(this);
        }
        /// <summary>
        /// Output looks like "0x00001004: CFA=r7+8, r6=*(CFA-16)", skipping empty slots and a
        /// missing CFA.
        /// </summary>
        public override string ToString() {
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            if (Cfa != null) {
                parts.Add(string.Format("CFA={0}", Cfa));
            }
            for (int i = 0; i < Rules.Length; i++) {
                if (Rules[i] != null) {
                    parts.Add(string.Format("r{0}={1}", i, Rules[i]));
                }
            }
            return string.Format("0x{0:x8}: ", Address) + string.Join(", ", parts.ToArray());
        }
    }
    /// <summary>
    /// Holds the row being built while a program runs. Once an advance reaches LocationLimit, every
    /// state-changing call returns false, and that stops the program.
    /// </summary>
    public class UnwindExecutor {
        private UnwindTable.UnwindRow row;
        /// <summary>
        /// Snapshot of the rules after the CIE program; null until SaveInitialRules runs.
        /// </summary>
        private UnwindTable.RegisterRule[] initialRules;
        private readonly DwarfSymbolLocator locator;
        public readonly UnwindTable.CommonInfoEntry cie;
        public readonly UnwindTable.FrameDescriptionEntry fde;
        /// <summary>
        /// Created on the first RememberState; holds independent row copies.
        /// </summary>
        private System.Collections.Generic.Stack<UnwindTable.UnwindRow> savedRows;
        /// <summary>
        /// Latched on the first advance that reaches the limit and never cleared.
        /// </summary>
        private bool limitReached;
        public UnwindTable.UnwindRow Row {
            get {
                return row;
            }
        }
        public int DataAlignmentFactor {
            get {
                return cie.DataAlignment;
            }
        }
        internal ulong LocationLimit {
            get {
                return locationLimit;
            }
            set {
                locationLimit = value;
            }
        }
        /// <summary>
        /// With the maximum default, only an address of exactly ulong.MaxValue would stop a
        /// program.
        /// </summary>
        private ulong locationLimit = 18446744073709551615ul;
        public UnwindExecutor(DwarfSymbolLocator symbolLocator, UnwindTable.CommonInfoEntry commonEntry, UnwindTable.FrameDescriptionEntry frameEntry) {
            locator = symbolLocator;
            cie = commonEntry;
            fde = frameEntry;
            row = new UnwindTable.UnwindRow(frameEntry.InitialLocation);
        }
        /// <summary>
        /// Order is scale, then add, then compare. Alignment 4, delta 3 and address 0x1000 give
        /// 0x100c; if the limit is 0x100c or lower, the address stays 0x1000 and the call returns
        /// false.
        /// </summary>
        public bool SetLocation(ulong location, bool relative, bool factored = true) {
            if (limitReached) {
                return false;
            }
            if (factored) {
                location *= cie.CodeAlignment;
            }
            if (relative) {
                location += row.Address;
            }
            if (location >= LocationLimit) {
                limitReached = true;
                return false;
            }
            row.Address = location;
            return true;
        }
        public bool SetCfaRegisterOffset(int register, int offset) {
            if (limitReached) {
                return false;
            }
            row.Cfa = new UnwindTable.CfaRegisterOffset(register, offset);
            return true;
        }
        /// <summary>
        /// Throws when no CFA instruction has run yet.
        /// </summary>
        public UnwindTable.CfaRegisterOffset GetCfa() {
            return row.Cfa ?? throw new System.Exception("CFA value is not set");
        }
        /// <summary>
        /// Out-of-range registers are dropped but return true, so the rest of the program still
        /// runs.
        /// </summary>
        internal bool SetRule(int register, UnwindTable.RegisterRule rule) {
            if (limitReached) {
                return false;
            }
            if (register < 0 || register >= RegisterCount) {
                return true;
            }
            row.Rules[register] = rule;
            return true;
        }
        /// <summary>
        /// With no snapshot (an empty CIE program, or a restore inside the CIE program itself), the
        /// slot is cleared to null.
        /// </summary>
        internal bool RestoreRule(int register) {
            if (limitReached) {
                return false;
            }
            if (register < 0 || register >= RegisterCount) {
                return true;
            }
            UnwindTable.RegisterRule[] rules = row.Rules;
            int index = register;
            UnwindTable.RegisterRule[] initial = initialRules;
            UnwindTable.RegisterRule rule;
            if (initial == null) {
                rule = null;
            } else {
                rule = MeldeTia.Tools.DataExtensions.TryGet<UnwindTable.RegisterRule>(initial, register);
            }
            rules[index] = rule;
            return true;
        }
        internal bool RememberState() {
            if (limitReached) {
                return false;
            }
            if (savedRows == null) {
                savedRows = new System.Collections.Generic.Stack<UnwindTable.UnwindRow>();
            }
            savedRows.Push(row.Clone());
            return true;
        }
        /// <summary>
        /// Throws if nothing was ever remembered; popping an emptied stack throws from Stack
        /// itself. The current address survives the restore.
        /// </summary>
        internal bool RestoreState() {
            if (limitReached) {
                return false;
            }
            if (savedRows == null) {
                throw new System.Exception("CFA state not saved");
            }
            ulong address = row.Address;
            row = savedRows.Pop();
            row.Address = address;
            return true;
        }
        /// <summary>
        /// Runs until the reader's window ends or an instruction returns false; an unknown opcode
        /// throws.
        /// </summary>
        public void ExecuteProgram(DwarfReader reader) {
            while (!reader.AtEnd) {
                byte opcode = reader.ReadOpcode();
                UnwindTable.Instruction instruction = locator.DefaultFrameTables[opcode];
                if (instruction == null) {
                    throw new System.Exception(string.Format("Unknown opcode {0}", opcode));
                }
                if (!instruction.Execute(reader, this)) {
                    break;
                }
            }
        }
        /// <summary>
        /// Copies only the rules; the CFA is not part of the snapshot.
        /// </summary>
        public void SaveInitialRules() {
            initialRules = (UnwindTable.RegisterRule[])row.Rules.Clone();
        }
    }
    /// <summary>
    /// Values 64, 128 and 192 are the primary opcodes whose low six bits carry an operand, which is
    /// why Dump masks with 192. The other values name the extended opcodes.
    /// </summary>
    public enum CfaOpcode : int {
        Nop = 0,
        AdvanceLocation = 64,
        Offset = 128,
        Restore = 192,
        SetAddress = 1,
        AdvanceLocation1 = 2,
        AdvanceLocation2 = 3,
        AdvanceLocation4 = 4,
        OffsetExtended = 5,
        RestoreExtended = 6,
        Undefined = 7,
        SameValue = 8,
        Register = 9,
        RememberState = 10,
        RestoreState = 11,
        DefineCfa = 12,
        DefineCfaRegister = 13,
        DefineCfaOffset = 14,
        DefineCfaExpression = 15,
        Expression = 16,
        OffsetExtendedSigned = 17,
        DefineCfaSigned = 18,
        DefineCfaOffsetSigned = 19,
        ValueOffset = 20,
        ValueOffsetSigned = 21,
        ValueExpression = 22,
        AdvanceLocation8 = 29,
        WindowSave = 45,
        ArgsSize = 46,
    }
}
