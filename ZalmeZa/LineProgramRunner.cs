using System;
using System.IO;

/// <summary>
/// Runs a unit's line-number program (the DWARF line state machine) and reports each row and the
/// end of each sequence.
/// </summary>
public static class LineProgramRunner
{
	public static class LineCallbacks
	{
		public enum LineRecordKind
		{
			Row,
			EndSequence,
		}

		public struct LineRecord
		{
			public LineProgramHeader Program;
			public ulong Address;
			public ushort FileIndex;
			public int Line;
			public int Column;
			public bool IsStatement;
		}

		/// <summary>
		/// offset is the position in the section of the opcode that made the row.
		/// </summary>
		public delegate void RecordHandler(LineRecordKind kind, long offset, LineRecord record);
	}

	public static void Execute(LineProgramHeader state, Stream stream, LineCallbacks.RecordHandler handler)
	{
		if (!state.HasLines)
			return;
		var reader = new DwarfReader(stream, state.ProgramStart, state.ProgramEnd - state.ProgramStart, state.AddressSize, state.IsBigEndian, state.Is64Bit);
		var row = NewRow(state);
		while (!reader.AtEnd)
		{
			long offset = reader.Position;
			byte opcode = reader.ReadOpcode();
			if (opcode >= state.OpcodeBase)
			{
				int adjusted = opcode - state.OpcodeBase;
				row.Address += (ulong)(adjusted / state.LineRange * state.MinimumInstructionLength);
				row.Line += state.LineBase + adjusted % state.LineRange;
				handler(LineCallbacks.LineRecordKind.Row, offset, row);
				continue;
			}
			switch (opcode)
			{
			case 0:
				ulong length = reader.ReadUnsignedLeb128();
				long next = reader.Position + (long)length;
				byte extended = reader.ReadOpcode();
				if (extended == 1)
				{
					handler(LineCallbacks.LineRecordKind.EndSequence, offset, row);
					row = NewRow(state);
				}
				else if (extended == 2)
					row.Address = reader.ReadPointer();
				reader.Position = next;
				break;
			case 1:
				handler(LineCallbacks.LineRecordKind.Row, offset, row);
				break;
			case 2:
				row.Address += reader.ReadUnsignedLeb128() * state.MinimumInstructionLength;
				break;
			case 3:
				row.Line += (int)reader.ReadSignedLeb128();
				break;
			case 4:
				row.FileIndex = (ushort)reader.ReadUnsignedLeb128();
				break;
			case 5:
				row.Column = (int)reader.ReadUnsignedLeb128();
				break;
			case 6:
				row.IsStatement = !row.IsStatement;
				break;
			case 7:
				break;
			case 8:
				row.Address += (ulong)((255 - state.OpcodeBase) / state.LineRange * state.MinimumInstructionLength);
				break;
			case 9:
				row.Address += reader.ReadUshort();
				break;
			default:
				// Standard opcodes this runner does not act on (prologue end, epilogue begin, ISA
				// and later ones) are skipped by their operand counts.
				for (int i = 0; i < state.StandardOpcodeLengths[opcode]; i++)
					reader.ReadUnsignedLeb128();
				break;
			}
		}
	}

	static LineCallbacks.LineRecord NewRow(LineProgramHeader state)
	{
		return new LineCallbacks.LineRecord { Program = state, FileIndex = 1, Line = 1, IsStatement = state.DefaultIsStatement };
	}
}
