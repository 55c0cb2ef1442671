using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class ElfDwarfTests : IDisposable
	{
		const string MainSource = @"#include <stdio.h>

extern int counter; int counter;

int add(int a, int b)
{
	int sum = a + b; __asm__ ("".cfi_offset 2, -24\n.cfi_val_offset 3, -8\n.cfi_val_offset 4, 8"");
	return sum;
}

int other(int y);

int main(void)
{
	counter = add(2, 3) + other(1);
	printf(""%d\n"", counter);
	return 0;
}
";
		const string OtherSource = @"static int twice(int x)
{
	return x * 2;
}

int other(int y)
{
	return twice(y) + 1;
}
";
		const string BareSource = @"int counter;

int add(int a, int b)
{
	int sum = a + b; __asm__ ("".cfi_offset 2, -24\n.cfi_val_offset 3, -8\n.cfi_val_offset 4, 8"");
	return sum;
}

void _start(void)
{
	counter = add(2, 3);
	for (;;)
		;
}
";
		readonly NativeBuild build = new NativeBuild();
		readonly string executable;
		readonly DwarfSymbolLocator locator = new DwarfSymbolLocator();
		readonly List<string> errors = new List<string>();

		public ElfDwarfTests()
		{
			build.Write("prog.c", MainSource);
			build.Write("other.c", OtherSource);
			// Without unwind tables gcc puts the frame rules of the code it compiles into .debug_frame.
			executable = build.Build("prog", "-g -O0 -fno-unwind-tables -fno-asynchronous-unwind-tables prog.c other.c");
			locator.ErrorOccurred += (ex, context) => errors.Add(context + ": " + ex.Message);
		}

		public void Dispose() => build.Dispose();

		class FileSource : IStorageProvider
		{
			public FileSource(string path) => Path = path;
			public string Path { get; }
			public string Name => Path;
			public string Extension => null;
			public Stream OpenStream(IProgressReporter reporter) => File.OpenRead(Path);
			public DateTime GetTimestamp() => File.GetLastWriteTimeUtc(Path);
		}

		class SymbolReader : IMarshalService
		{
			public readonly List<string> Read = new List<string>();
			public BufferOptions GetBufferOptions(IFileContext context, CacheEntryChange kind) => BufferOptions.None;
			public void Release(IScopeContext scope, CacheEntryChange kind) => Read.Add(scope.Cache.Dwarf.Units.Length + " units");
		}

		ElfSymbolTable BuildTable(DwarfElfFile file, ViewFlags view) => file.BuildSymbolTable(AccessLevel.Public, view, SymbolFilter.All, locator, null);

		/// <summary>
		/// Reads a program as the program does: its sections, the symbol and the debug info entry of
		/// add (declared at declLine), the address of bodyLine, and the frame rules of add.
		/// </summary>
		void AssertReads(string program, string source, bool bigEndian, int units, int declLine, int bodyLine)
		{
			using (var file = new DwarfElfFile(program))
			{
				Assert.Equal(bigEndian, file.IsBigEndian);
				var sectionNames = file.Sections.Select(s => s.SectionName).ToList();
				Assert.Contains(".text", sectionNames);
				Assert.Contains(".debug_info", sectionNames);
				Assert.Contains(".debug_frame", sectionNames);
				// A read past the end of a section gives only the section's bytes.
				using (var abbrev = file.GetSectionStream(".debug_abbrev"))
					Assert.Equal(abbrev.Length, abbrev.Read(new byte[abbrev.Length + 16], 0, (int)abbrev.Length + 16));

				ElfSymbol add = file.GetSymbols(SymbolFilter.Default).Single(s => s.Name == "add");
				Assert.NotEqual(0UL, add.Size);
				Assert.Equal(units, file.ReadCompilationUnits().Length);

				// Address → function: an address inside add finds add and where its debug info declares it.
				ElfSymbolTable table = BuildTable(file, ViewFlags.Enabled | ViewFlags.Selected | ViewFlags.Modified);
				Assert.Equal(units, table.Dwarf.Units.Length);
				FunctionSymbol function = table.FindSymbol(add.ValueAddress + add.Size - 1).Function;
				Assert.Equal("add", function.Name);
				Assert.Equal(source, Path.GetFileName(function.FileName));
				Assert.Equal(declLine, function.Line);

				// Line → address through the line program, checked against binutils' addr2line.
				var match = locator.FindSymbolsByName(file, table, new FunctionSymbol(null, Path.Combine(build.Folder, source), bodyLine, 0, 0)).Single();
				Assert.Equal(add.ValueAddress, match.Symbol.Address);
				Assert.Equal(bodyLine, match.Line);
				string line = build.Run("addr2line", "-e " + Path.GetFileName(program) + " 0x" + (match.Symbol.Address + match.Offset).ToString("x")).Trim();
				Assert.Equal(source + ":" + bodyLine, Path.GetFileName(line));

				// Frame rules: the FDE of add covers it; the CFA moves in the prologue and is back at the return.
				UnwindTable unwind = locator.FindCallFrameInfo(file, table.Dwarf.Units[0].Header.AddressSize);
				var cies = new Dictionary<long, UnwindTable.CommonInfoEntry>();
				UnwindTable.FrameDescriptionEntry fde = null;
				while (fde == null && !unwind.IsAtEnd)
				{
					var entry = unwind.ReadEntry(true);
					if (entry is UnwindTable.CommonInfoEntry cie)
						cies[cie.StartOffset] = cie;
					else if (((UnwindTable.FrameDescriptionEntry)entry).InitialLocation == add.ValueAddress)
						fde = (UnwindTable.FrameDescriptionEntry)entry;
				}
				Assert.Equal(add.Size, fde.AddressRange);
				string Cfa(ulong address) => UnwindTable.ComputeRow(locator, cies[fde.CiePointer], fde, file.IsBigEndian, address + 1).Cfa.ToString();
				Assert.NotEqual(Cfa(fde.InitialLocation), Cfa(match.Symbol.Address + match.Offset));
				Assert.Equal(Cfa(fde.InitialLocation), Cfa(fde.AddressEnd - 1));
				// A saved register is read from memory at CFA+N; a value-offset rule gives CFA+N itself, factored both ways.
				string rules = UnwindTable.ComputeRow(locator, cies[fde.CiePointer], fde, file.IsBigEndian, fde.AddressEnd).ToString();
				Assert.Contains("r2=*(CFA-24), r3=CFA-8, r4=CFA+8", rules);
			}
			Assert.Empty(errors);
		}

		[Fact]
		public void ElfAndDwarfGiveSectionsSymbolsUnitsFunctionsLinesAndFrameRules()
		{
			AssertReads(executable, "prog.c", false, 2, 5, 8);
			// The declaration of counter comes before the definition that refers to it, and is merged into it.
			using (var file = new DwarfElfFile(executable))
				Assert.Single(BuildTable(file, ViewFlags.Enabled | ViewFlags.Selected | ViewFlags.Modified).Dwarf.Units[0].Entries, e => e.ToString() == "counter");
		}

		/// <summary>
		/// The 32-bit ELF layouts of the machine's own architecture, in both byte orders where gcc
		/// has them: compiled without a C library and linked by ld.
		/// </summary>
		public static IEnumerable<object[]> ThirtyTwoBitTargets()
		{
			if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
			{
				yield return new object[] { "-mabi=ilp32", "aarch64linux32", false };
				yield return new object[] { "-mabi=ilp32 -mbig-endian", "aarch64elf32b", true };
			}
			else
				yield return new object[] { "-m32", "elf_i386", false };
		}

		[Theory]
		[MemberData(nameof(ThirtyTwoBitTargets))]
		public void ThirtyTwoBitAndBigEndianElfFilesAreReadAlike(string compilerFlags, string linkerEmulation, bool bigEndian)
		{
			build.Write("bare.c", BareSource);
			build.Run("gcc", compilerFlags + " -g -O0 -fno-unwind-tables -fno-asynchronous-unwind-tables -ffreestanding -c bare.c -o bare.o");
			build.Run("ld", "-m " + linkerEmulation + " -e _start -o bare bare.o");
			AssertReads(Path.Combine(build.Folder, "bare"), "bare.c", bigEndian, 1, 3, 6);
		}

		[Fact]
		public void SymbolTableSavedToACacheLoadsBackTheSameSymbolsOnlyForItsTimestamp()
		{
			using (var file = new DwarfElfFile(executable))
			{
				// The view of a full load in DwarfUnitCache, which keeps the used files of the line programs.
				ViewFlags view = ViewFlags.Enabled | ViewFlags.Selected | ViewFlags.Hidden | ViewFlags.ReadOnly | ViewFlags.Modified | ViewFlags.Pinned | ViewFlags.Dirty;
				ElfSymbolTable table = BuildTable(file, view);
				var cache = new MemoryStream();
				table.Save(cache, view, 42);

				cache.Position = 0;
				ElfSymbolTable loaded = ElfSymbolTable.Load(cache, 42, AccessLevel.Public, view, null);
				Assert.Equal(table.Symbols.Select(s => s.ToString()), loaded.Symbols.Select(s => s.ToString()));
				ElfSymbol other = file.GetSymbols(SymbolFilter.Default).Single(s => s.Name == "other");
				Assert.Equal("other", loaded.FindSymbol(other.ValueAddress).Function.Name);
				var match = locator.FindSymbolsByName(file, loaded, new FunctionSymbol(null, Path.Combine(build.Folder, "other.c"), 8, 0, 0)).Single();
				Assert.Equal(other.ValueAddress, match.Symbol.Address);

				cache.Position = 0;
				Assert.ThrowsAny<Exception>(() => ElfSymbolTable.Load(cache, 43, AccessLevel.Public, view, null));
			}
			Assert.Empty(errors);
		}

		[Fact]
		public void UnitCacheLoadsAttachedProgramsAndReportsOneThatFailsToLoad()
		{
			var cache = new DwarfUnitCache(locator);
			var reader = new SymbolReader();
			cache.AddProcessor(reader);
			cache.CreateEntry(new FileSource(executable), null, ShareFlags.Read);
			Assert.Equal(new[] { "2 units" }, reader.Read);
			Assert.Empty(errors);
			cache.CreateEntry(new FileSource(executable + ".gone"), null, ShareFlags.Read);
			Assert.Single(cache.Messages);
			Assert.Contains(errors, e => e.Contains(".gone"));
		}
	}
}
