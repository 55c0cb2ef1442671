// Stand-in for the board support package engine of embedded targets (the MCU of a debugged board,
// its memory map and entry point), which the debug controller reads when a session debugs a
// device. Only the members that part 001 calls; no device is modelled beyond them.
using System;
using System.Collections.Generic;
using VisualGDBExtensibility;

namespace BSPEngine
{
	public partial class LoadedBSP
	{
		public class LoadedMCU
		{
			public MCUDefinition ExpandedMCU;
		}
	}

	public class MCUDefinition
	{
		public AdvancedMemoryMap MemoryMap;

		public AdvancedMemoryMap GetEffectiveMemoryMap() => MemoryMap;
	}

	public class AdvancedMemoryMap
	{
		public List<Memory> Memories = new List<Memory>();

		public Memory FindMatchingMemory(ulong address)
		{
			return Memories.Find(m => address >= m.Start && address - m.Start < m.Size);
		}

		public class Memory
		{
			public string Name;
			public ulong Start;
			public ulong Size;
		}
	}

	/// <summary>
	/// What a session knows of the device it debugs.
	/// </summary>
	public class EmbeddedTargetInformation
	{
		public object MCU;
		public string EntryPointSymbol;

		public EntryPointLocator CreateEntryPointLocator()
		{
			return EntryPointSymbol == null ? null : new EntryPointLocator(EntryPointSymbol);
		}

		/// <summary>
		/// Adds the device's own variables to a convenience variable list; this stand-in has none.
		/// </summary>
		public void AddTargetVariables(List<ConvenienceVariableList.Entry> variables, string[] names)
		{
		}
	}

	/// <summary>
	/// Finds the address of the entry point symbol, once the program is loaded.
	/// </summary>
	public class EntryPointLocator
	{
		readonly string _Symbol;
		bool _Started;
		ulong? _Address;

		public EntryPointLocator(string symbol)
		{
			_Symbol = symbol;
		}

		public void Start()
		{
			_Started = true;
		}

		public ulong? GetStopAddress(GdbProcess process)
		{
			if (_Started && !_Address.HasValue && process.TryEvaluateULong("&" + _Symbol, out ulong address, -1, -1))
				_Address = address;
			return _Address;
		}
	}
}
