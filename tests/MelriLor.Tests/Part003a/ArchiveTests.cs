using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class ArchiveTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-archive-" + Guid.NewGuid().ToString("N"));

		public ArchiveTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		/// <summary>
		/// The reader's caller hands in the decompressors, as the interface asks.
		/// </summary>
		class Decompressors : IStreamFactory
		{
			public IStreamOpener CreateStream(ArchiveFormat.DecompressorKind kind) => kind == ArchiveFormat.DecompressorKind.Default ? new GzipCodec() : kind == ArchiveFormat.DecompressorKind.Xz ? new XzCodec("/usr/bin/xz") : (IStreamOpener)null;
		}

		[Fact]
		public void IndexedStoreWrittenIntoAnAreaArchiveReadsBack()
		{
			string path = Path.Combine(root, "store.bin");
			var time = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
			byte[] big = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("int main() { return 0; }\n", 400)));
			using (var archive = new TypedArchive<int>(path, "test store", BuildPhase.Overwrite))
			{
				using (var store = archive.CreateSerializedArea("files", 1, null))
				{
					store.WriteFile("src/Main.c", big, time, new GzipCodec());
					store.WriteFile("src/util.h", Encoding.UTF8.GetBytes("#pragma once\n"), time, new GzipCodec());
					store.WriteFile("docs/big.txt", big, time, new XzCodec("/usr/bin/xz"));
					store.AddEntry("include", "src", true);
					store.Complete(IndexedStorageWriter.CompletionFlags.All);
				}
				archive.WriteCompressed("blob", 2, big);
				archive.CompleteArchive();
			}

			using (var reader = new TypedArchiveReader<int>(path))
			{
				Assert.Equal(big, reader.FindEntry(2).ReadBytes());
				using (var store = reader.FindEntry(1).OpenIndexedStore(new Decompressors()))
				{
					var main = (ArchiveReader.FileItem)store.FindItem("src/Main.c");
					Assert.Equal(big, main.ReadAllBytes());
					Assert.Equal(time, main.LastWriteTime);
					Assert.Equal(big, ((ArchiveReader.FileItem)store.FindItem("docs/big.txt")).ReadAllBytes());
					Assert.Equal("#pragma once\n", Encoding.UTF8.GetString(((ArchiveReader.FileItem)store.FindItem("include/util.h", ArchiveReader.SearchOptions.SearchDirectoryLinks | ArchiveReader.SearchOptions.FollowLinks)).ReadAllBytes()));
					Assert.Equal("src/Main.c", store.FindByName("SRC/main.C", false).Single().Name);
					Assert.Null(store.FindItem("src/none.c"));
					Assert.Equal(new[] { "src/Main.c", "src/util.h" }, ((ArchiveReader.FolderItem)store.FindItem("src")).Children.Select(c => c.Name).OrderBy(n => n));
				}
			}

			// Cut-off xz data fails where its output ends instead of reading as a shorter file.
			var packed = new MemoryStream();
			using (var writer = new XzCodec("/usr/bin/xz").CreateWriter(packed))
				writer.WriteBlock(big, 0, big.Length);
			using (var cut = new XzCodec("/usr/bin/xz").Open(new MemoryStream(packed.ToArray(), 0, (int)packed.Length / 2)))
				Assert.Throws<Exception>(() => { var buf = new byte[4096]; while (cut.Read(buf, 0, buf.Length) > 0) { } });
		}

		static byte[] Tar(string workDir, string compressor)
		{
			var info = new ProcessStartInfo("sh", "-c \"tar -cf - top | " + compressor + "\"") { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(info))
			using (var output = new MemoryStream())
			{
				process.StandardOutput.BaseStream.CopyTo(output);
				process.WaitForExit();
				return output.ToArray();
			}
		}

		[Theory]
		[InlineData("gzip -c")]
		[InlineData("bzip2 -9 -c")]
		[InlineData("xz -c")]
		[InlineData("zip")]
		public void ExtractorUnpacksEachPackageFormatStrippingTheTopFolder(string compressor)
		{
			string source = Path.Combine(root, "in");
			Directory.CreateDirectory(Path.Combine(source, "top", "sub"));
			File.WriteAllText(Path.Combine(source, "top", "sub", "a.txt"), "alpha");
			File.WriteAllText(Path.Combine(source, "top", "b.txt"), "beta");
			byte[] package;
			if (compressor == "zip")
			{
				string zip = Path.Combine(root, "p.zip");
				using (var process = Process.Start(new ProcessStartInfo("python3", "-m zipfile -c " + zip + " top") { WorkingDirectory = source, UseShellExecute = false }))
					process.WaitForExit();
				package = File.ReadAllBytes(zip);
			}
			else
				package = Tar(source, compressor);

			// The program's bin folder holds the decompressors it runs; here they are the machine's.
			string bin = Path.Combine(root, "bin");
			Directory.CreateDirectory(bin);
			Symlink("/usr/bin/bzip2", Path.Combine(bin, "bzip2.exe"));
			Symlink("/usr/bin/xzdec", Path.Combine(bin, "xzdec.exe"));

			string target = Path.Combine(root, "out");
			ArchiveExtractor.Extract(new MemoryStream(package), new LinkingFileSink(target, ArchiveExtractor.StripFirstSegment), null, bin);

			Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
			Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "b.txt")));
			Assert.Equal(new[] { "b.txt", "sub" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
		}

		static void Symlink(string target, string link)
		{
			using (var process = Process.Start(new ProcessStartInfo("ln", "-s " + target + " " + link) { UseShellExecute = false }))
				process.WaitForExit();
		}
	}
}
