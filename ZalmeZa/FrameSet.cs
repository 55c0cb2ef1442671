using System;
using System.Collections.Generic;

/// <summary>
/// The symbol tables of all compilation units of an ELF file's debug info, in the order of the
/// units, with the source files and types that they share.
/// </summary>
public class FrameSet
{
	public readonly SymbolTable[] Tables;
	public readonly SourcePathResolver SourceResolver;
	public readonly TypeTable Types;

	public FrameSet(SymbolTable[] tables, SourcePathResolver sourceResolver, TypeTable types)
	{
		Tables = tables;
		SourceResolver = sourceResolver;
		Types = types;
	}

	/// <summary>
	/// What the symbol tables of the units are built with: the file, the view flags that choose
	/// what each table holds, the file list and type table shared by the units, and the handler
	/// that hears of each unit and of its errors. The debug sections stay held until it is
	/// disposed.
	/// </summary>
	public class DwarfContext : IDisposable
	{
		public readonly DwarfElfFile ElfFile;
		readonly ViewFlags _Flags;
		readonly IErrorHandler _Log;
		readonly IDisposable _SectionLock;

		public readonly SourcePathResolver SourceResolver = new SourcePathResolver();
		public readonly TypeTable GlobalTypes = new TypeTable();
		/// <summary>
		/// A table that every unit adds its types to directly; when null, each unit builds its own
		/// and merges it into GlobalTypes.
		/// </summary>
		public TypeTable Types;

		public DwarfContext(DwarfElfFile elfFile, ViewFlags flags, IErrorHandler log)
		{
			ElfFile = elfFile;
			_Flags = flags;
			_Log = log;
			_SectionLock = elfFile.LockSections();
		}

		/// <summary>
		/// True when any of the given flags is on.
		/// </summary>
		public bool IsEnabled(ViewFlags flags) => (_Flags & flags) != 0;

		/// <summary>
		/// Builds the table of each unit. The handler may stop the walk before a unit; a unit that
		/// fails is left out when the handler lets the walk go on, and stops it otherwise.
		/// </summary>
		public FrameSet Parse()
		{
			CompilationUnit[] units = ElfFile.ReadCompilationUnits();
			var tables = new List<SymbolTable>();
			for (int i = 0; i < units.Length; i++)
			{
				bool abort = false;
				IScopedSession session = _Log?.Handle(units[i], i, units.Length, ref abort);
				if (abort)
				{
					session?.Dispose();
					break;
				}
				try
				{
					tables.Add(SymbolTable.FromCompileUnit(this, units[i], session, SourceResolver.NextIndex));
				}
				catch (Exception ex)
				{
					if (_Log == null || !_Log.ShouldRetry(units[i], ex))
						throw;
				}
				finally
				{
					session?.Dispose();
				}
			}
			return new FrameSet(tables.ToArray(), SourceResolver, Types ?? GlobalTypes);
		}

		public void Dispose()
		{
			_SectionLock.Dispose();
		}
	}
}
