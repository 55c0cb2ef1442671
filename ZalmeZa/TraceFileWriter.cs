/*
 * Saves a trace file as an 8-byte data length, the data section it measures, then a trailer of
 * title length, compressed length, UTF-8 title and the GZip-compressed XML view state. WriteHeader
 * reuses the length already in the stream, lets an optional sink update it and the view-state
 * indexes, rewrites it on change, and leaves the position after the data.
 */
using System;
using System.Linq;
using System.Text;
using ZalmeZa.Debugging.Tracing;
using System.IO;
using MeldeTia;
using System.IO.Compression;
using MeldeTia.Tools;

public static class TraceFileWriter
{
	public struct TraceSection
	{
		public long StartPosition;
		public long DataLength;
		public long EndPosition { get { return StartPosition + DataLength; } }
	}

	public static TraceSection Save(Stream dstStream, TraceFileViewState viewState, ITraceSink indexWriter)
	{
		var writer = new BinaryWriter(dstStream);
		var rc = WriteHeader(viewState, indexWriter, writer);
		byte[] bytes, titleBytes;
		using (var ms = new MemoryStream())
		{
			// leaveOpen keeps ms usable, so ToArray, run after the GZip stream is disposed and
			// flushed, gets the complete data.
			using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
				XmlSerializationHelper.WriteTo(viewState, zip, new Type[0]);
			bytes = ms.ToArray();
		}
		titleBytes = Encoding.UTF8.GetBytes(viewState?.Title ?? "");
		writer.Write(titleBytes.Length);
		writer.Write(bytes.Length);
		writer.Write(titleBytes);
		StreamHelper.WriteBytes(dstStream, bytes);
		dstStream.SetLength(dstStream.Position);
		return rc;
	}

	private static TraceSection WriteHeader(TraceFileViewState viewState, ITraceSink indexWriter, BinaryWriter writer)
	{
		var stream = writer.BaseStream;
		stream.Position = 0;
		long dataLength = 0;
		if (stream.Length >= sizeof(long))
			dataLength = (new BinaryReader(stream).ReadInt64());
		else
			writer.Write(0L);

		var rc = new TraceSection() { StartPosition = stream.Position, DataLength = dataLength };
		if (indexWriter != null)
			indexWriter.ReadTrace(stream, ref dataLength, ref viewState.DataViews, ref viewState.SearchIndexes, ref viewState.IndexedFieldTable);
		if (rc.DataLength != dataLength)
		{
			rc.DataLength = dataLength;
			stream.Position = 0;
			writer.Write(dataLength);
		}

		stream.Position = rc.EndPosition;
		return rc;
	}

}
