using System;
using System.IO;

namespace MelriLor
{
	/// <summary>
	/// Answers the lines that other copies send over the pipe (App's --closeall and --rpc): one reply line each,
	/// '+' for success and '-' for an error.
	/// </summary>
	public class RemoteRequestHandler
	{
		readonly string baseDirectory;
		readonly Action shutdown;

		public RemoteRequestHandler(string baseDirectory, Action shutdown)
		{
			this.baseDirectory = baseDirectory;
			this.shutdown = shutdown;
		}

		public void Serve(Stream pipe)
		{
			var reader = new StreamReader(pipe);
			var writer = new StreamWriter(pipe) { AutoFlush = true };
			string line;
			while ((line = reader.ReadLine()) != null)
				writer.WriteLine(Answer(line));
		}

		public string Answer(string request)
		{
			switch (request)
			{
				case "getbasedir":
					return "+" + baseDirectory;
				case "shutdown":
					shutdown();
					return "+OK";
				default:
					return "-Unknown command: " + request;
			}
		}
	}
}
