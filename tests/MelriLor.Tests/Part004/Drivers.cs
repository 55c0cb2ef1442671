using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelriLor.Tests.Part004
{
	/// <summary>
	/// Finds drivers as the program does: the component registry is scanned from the program's
	/// assembly, written to its file and read back, and gives the driver for a file name.
	/// </summary>
	static class Drivers
	{
		static readonly Lazy<ComponentRegistry> _Registry = new Lazy<ComponentRegistry>(() =>
		{
			var assembly = typeof(ComponentRegistry).Assembly.Location;
			var directory = Path.GetDirectoryName(assembly);
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-" + ComponentRegistry.RegistryFileName);
			XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(directory, new[] { assembly }), file);
			return new ComponentRegistry(directory, file);
		});

		public static ComponentRegistry Registry => _Registry.Value;

		/// <summary>
		/// Writes text to a file of that name and gives the driver the registry picks for it.
		/// </summary>
		public static IDriverInfo ForNewFile(string fileName, string text, out string path)
		{
			path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return Registry.GetComponentForFile<DriverInitArgs, IDriverInfo>(path)?.Convert(new DriverInitArgs(null, null));
		}

		/// <summary>
		/// Tokenizes the lines in order as the editor does, handing each line's end state to the next.
		/// </summary>
		public static List<(string Text, object Kind)>[] Tokenize(ITokenizer tokenizer, string[] lines)
		{
			IMatchableNode state = null;
			var request = new DocumentReference(null, -1, null, null, LoadOptions2.None, default(ZalmeZa.Documents.DocumentPath));
			var result = new List<(string, object)>[lines.Length];
			for (int i = 0; i < lines.Length; i++)
			{
				request.Name = lines[i];
				request.Position = i;
				result[i] = tokenizer.TokenizeLine(request, ref state).Select(t => (lines[i].Substring(t.Start, t.End - t.Start), t.Type?.RawValueForColorMapping)).ToList();
			}
			return result;
		}
	}
}
