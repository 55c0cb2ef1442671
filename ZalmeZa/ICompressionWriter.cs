using System;

/// <summary>
/// A stream of blocks that are compressed as they are written; disposing it ends the compressed data.
/// </summary>
public interface ICompressionWriter : IBlockWriter, IDisposable
{
}
