using System;
using System.Collections.Generic;

/// <summary>
/// The symbol tables of all compilation units of an ELF file's debug info, with the types and
/// source files that they share.
/// </summary>
public class FrameSet
{
	public readonly SymbolTable[] Tables;
	public readonly TypeTable Types;
	public readonly SourcePathResolver SourceResolver;

	public FrameSet(SymbolTable[] tables, TypeTable types, SourcePathResolver sourceResolver)
	{
		Tables = tables;
		Types = types;
		SourceResolver = sourceResolver;
	}

	/// <summary>
	/// Reads the units one by one (SymbolTable.FromCompileUnit); the view flags choose what each
	/// table keeps. The error handler hands out each unit's session and decides whether a unit
	/// that failed is read again; a unit it handles itself is skipped.
	/// </summary>
	public class DwarfContext : IDisposable
	{
		public readonly DwarfElfFile ElfFile;
		readonly ViewFlags _Flags;
		readonly IErrorHandler _Log;
		readonly IDisposable _SectionLock;

		public DwarfContext(DwarfElfFile elfFile, ViewFlags flags, IErrorHandler log)
		{
			ElfFile = elfFile;
			_Flags = flags;
			_Log = log;
			_SectionLock = elfFile.LockSections();
		}

		public bool IsEnabled(ViewFlags flags) => (_Flags & flags) != 0;

		/// <summary>
		/// A table that all units' builders share; null, so that each unit builds its own and
		/// merges it into GlobalTypes.
		/// </summary>
		public TypeTable Types => null;

		public readonly TypeTable GlobalTypes = new TypeTable();

		public readonly SourcePathResolver SourceResolver = new SourcePathResolver();

		public FrameSet Parse()
		{
			var units = ElfFile.ReadCompilationUnits();
			var tables = new List<SymbolTable>();
			int fileIndexBase = 0;
			for (int i = 0; i < units.Length; i++)
			{
				while (true)
				{
					bool handled = false;
					IScopedSession session = _Log?.Handle(units[i], i, units.Length, ref handled);
					if (handled)
						break;
					try
					{
						using (session)
							tables.Add(SymbolTable.FromCompileUnit(this, units[i], session, fileIndexBase));
						fileIndexBase = SourceResolver.NextIndex;
						break;
					}
					catch (Exception ex)
					{
						if (_Log?.ShouldRetry(units[i], ex) != true)
							break;
					}
				}
			}
			return new FrameSet(tables.ToArray(), GlobalTypes, SourceResolver);
		}

		public void Dispose()
		{
			_SectionLock.Dispose();
		}
	}
}
