using System.Collections.Generic;
using System.IO;

/// <summary>
/// Compiles a unit's line-number program into its rows (address, file and line), and marks the
/// files that any row uses.
/// </summary>
public static class SymbolCompiler
{
	public struct LineRow
	{
		public ulong Address;
		public ushort FileIndex;
		public int Line;
		public bool IsStatement;
		public bool EndsSequence;
	}

	public class CompiledSymbols
	{
		public readonly LineRow[] Rows;

		public CompiledSymbols(LineRow[] rows)
		{
			Rows = rows;
		}
	}

	/// <summary>
	/// Without keepRows only the file filter is filled and no compiled symbols are given, so the
	/// unit's table stays one that the symbol cache can save.
	/// </summary>
	public static CompiledSymbols Compile(LineProgramHeader state, Stream stream, bool keepRows, ref bool[] fileFilter)
	{
		var rows = new List<LineRow>();
		bool[] filter = fileFilter;
		LineProgramRunner.Execute(state, stream, (kind, offset, record) =>
		{
			if (filter != null && record.FileIndex < filter.Length)
				filter[record.FileIndex] = true;
			if (keepRows)
				rows.Add(new LineRow { Address = record.Address, FileIndex = record.FileIndex, Line = record.Line, IsStatement = record.IsStatement, EndsSequence = kind == LineProgramRunner.LineCallbacks.LineRecordKind.EndSequence });
		});
		return keepRows ? new CompiledSymbols(rows.ToArray()) : null;
	}
}
