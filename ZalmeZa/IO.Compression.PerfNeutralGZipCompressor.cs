/*
 * Gzip codec built on GZipStream: CreateWriter compresses into a target stream and Open
 * decompresses from a source stream, and each wrapper leaves the wrapped stream open when
 * disposed.
 */
using System;
using System.IO;
using System.IO.Compression;

public class GzipCodec : ICompressor, IStreamOpener
{
	public ArchiveFormat.DecompressorKind Kind => ArchiveFormat.DecompressorKind.Default;
	public ICompressionWriter CreateWriter(Stream TargetStream)
	{
		return new GzipCompressStream(TargetStream);
	}
	public IByteReader Open(Stream StreamToDecompress)
	{
		return new GzipDecompressStream(StreamToDecompress);
	}
	class GzipCompressStream : ICompressionWriter, IBlockWriter, IDisposable
	{
		private Stream mOutput;
		System.IO.Compression.GZipStream mActualStream;
		public GzipCompressStream(Stream outputStream)
		{
			mOutput = outputStream;

			// Disposing writes the remaining compressed data and the gzip footer, but outputStream
			// stays open so the caller can go on measuring and writing it.
			mActualStream = new System.IO.Compression.GZipStream(outputStream, CompressionMode.Compress, true);
		}

		public void Dispose()
		{
			mActualStream.Dispose();
		}

		public void WriteBlock(Byte[] buffer, int offset, int count)
		{
			mActualStream.Write(buffer, offset, count);
		}
	}
	class GzipDecompressStream : IByteReader, IDisposable
	{
		System.IO.Compression.GZipStream mActualStream;
		public GzipDecompressStream(Stream streamToDecompress)
		{
			// The source stays open after disposal, so the caller remains responsible for it.
			mActualStream = new System.IO.Compression.GZipStream(streamToDecompress, CompressionMode.Decompress, true);
		}

		public void Dispose()
		{
			mActualStream.Dispose();
		}
		public int Read(byte[] buffer, int offset, int count)
		{
			return mActualStream.Read(buffer, offset, count);
		}
	}
}
