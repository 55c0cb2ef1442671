/*
 * Provides binary serialization helpers and a license check built on them. PrimitiveWriter and
 * FixedBufferWriter write integers in BitConverter's platform byte order, strings with several
 * kinds of length prefix, and varints. ByteReader reads the same encodings back from an in-memory
 * window, with bounds checks. StringTableBuilder and StringTable store deduplicated
 * zero-terminated UTF-8 strings addressed by byte offset. LicenseManager loads a cached license or
 * asks a server for one, and LicenseData checks it: SignatureMath raises the 256-byte key to a
 * fixed exponent modulo a public modulus, a SHA-256 hash must match, and only then does ByteReader
 * parse the fields.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Streams primitives to a Stream one after another; Position follows the underlying stream, so
/// callers can record offsets while writing.
/// </summary>
public class PrimitiveWriter : IDisposable
{
    readonly Stream BaseStream;
    /// <summary>
    /// When true, Dispose also disposes the stream; the path constructor always sets it because it
    /// opens the FileStream itself.
    /// </summary>
    readonly bool OwnsStream;
    /// <summary>
    /// FileMode.Create replaces any existing file with an empty one.
    /// </summary>
    public PrimitiveWriter(string file)
        : this(new FileStream(file, FileMode.Create), true)
    {
    }

    public long Position => BaseStream.Position;

    public PrimitiveWriter(Stream file, bool ownsStream)
    {
        BaseStream = file;
        OwnsStream = ownsStream;
    }


    public void Dispose()
    {
        if (OwnsStream)
            BaseStream.Dispose();
    }

    /// <summary>
    /// Writes the UTF-8 bytes with no length or terminator, so the reader must learn the length
    /// elsewhere.
    /// </summary>
    public void WriteRawString(string val)
    {
        byte[] data = Encoding.UTF8.GetBytes(val);
        BaseStream.Write(data, 0, data.Length);
    }

    public void WriteByte(byte val)
    {
        BaseStream.WriteByte(val);
    }

    /// <summary>
    /// BitConverter uses the machine's byte order; ByteReader also reads through BitConverter, so
    /// both sides agree on the same platform.
    /// </summary>
    public void WriteInt32(int val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(int));
    }

    public void WriteUInt32(uint val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(int));
    }

    public void WriteInt16(short val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(short));
    }

    public void WriteUInt16(ushort val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(ushort));
    }

    public void WriteInt64(long val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(long));
    }

    public void WriteUInt64(ulong val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(ulong));
    }

    public void WriteDouble(double val)
    {
        BaseStream.Write(BitConverter.GetBytes(val), 0, sizeof(double));
    }

    public void WriteBytes(byte[] buffer)
    {
        BaseStream.Write(buffer, 0, buffer.Length);
    }

    public void WriteBytes(byte[] buffer, int offset, int count)
    {
        BaseStream.Write(buffer, offset, count);
    }

    /// <summary>
    /// Layout is a 4-byte length and then the UTF-8 bytes; null is written as length 0, which
    /// ReadLengthPrefixedString returns as an empty string.
    /// </summary>
    public void WriteLengthPrefixedString(string str)
    {
        var buffer = Encoding.UTF8.GetBytes(str ?? "");
        WriteInt32(buffer.Length);
        BaseStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Uses a 2-byte length, so text longer than 65535 UTF-8 bytes is cut to its first 65535 bytes,
    /// and nothing in the output marks the cut.
    /// </summary>
    public void WriteShortString(string str)
    {
        var buffer = Encoding.UTF8.GetBytes(str ?? "");
        if(buffer.Length > ushort.MaxValue)
            Array.Resize(ref buffer, ushort.MaxValue);
        WriteUInt16((ushort)buffer.Length);
        BaseStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Writes 7 bits per byte, low bits first, and sets 0x80 on each byte except the last. Unsigned
    /// example: 300 gives 0x2C with 0x80 added, 0xAC, then 0x02. Signed values stop once the
    /// remaining bits are all copies of the sign and bit 0x40 of the last byte matches that sign,
    /// which is the bit ReadVarint sign-extends from.
    /// </summary>
    public void WriteVarint(long val, bool signed)
    {
        bool more;
        do
        {
            byte v = (byte)(val & 0x7F);
            if (signed)
            {
                // The arithmetic shift keeps the sign, so a negative value converges to -1; -1
                // itself writes the single byte 0x7F.
                val >>= 7;
                more = !(((val == 0) && ((v & 0x40) == 0)) || ((val == -1L) && ((v & 0x40) != 0)));
            }
            else
            {
                // The logical shift through ulong lets a negative value passed as unsigned reach
                // zero instead of staying at -1; such a value takes ten bytes.
                val = (long)((ulong)val >> 7);
                more = val != 0;
            }

            if (more)
                v |= 0x80;

            BaseStream.WriteByte(v);
        }
        while (more);
    }

    /// <summary>
    /// Varint length prefix followed by the UTF-8 bytes; ByteReader.ReadVarString reads this back.
    /// </summary>
    public void WriteVarString(string str)
    {
        var buffer = Encoding.UTF8.GetBytes(str ?? "");
        WriteVarint(buffer.Length, false);
        BaseStream.Write(buffer, 0, buffer.Length);
    }
}

/// <summary>
/// Reads from the window between a start index and a limit in a byte array. Because it is a mutable
/// struct, each copy keeps its own position, so a reader passed by value does not advance the
/// caller's reader; sub-readers share the same array.
/// </summary>
public struct ByteReader
{
    byte[] Buffer;
    int CurrentOffset, CurrentLimit;

    public ByteReader(byte[] buffer, int index = 0, int? length = null)
    {
        if (buffer == null)
            buffer = new byte[0];

        if (index > buffer.Length)
            throw new IndexOutOfRangeException($"Index #{index} exceeds the size of the buffer ({buffer?.Length})");
        Buffer = buffer;
        CurrentOffset = index;
        // The limit is absolute: index 10 with length 5 gives limit 15, and Remaining starts at 5.
        CurrentLimit = length == null ? buffer.Length : index + length.Value;
        if (CurrentLimit > buffer.Length)
            throw new IndexOutOfRangeException($"Limit #{CurrentLimit} exceeds the size of the buffer ({buffer.Length})");
    }

    /// <summary>
    /// The setter accepts any value up to the limit, including positions before the starting index.
    /// </summary>
    public int Position
    {
        get => CurrentOffset;
        set
        {
            if (value < 0 || value > CurrentLimit)
                throw new IndexOutOfRangeException($"Index #{value} exceeds the bounds of the reader ({CurrentLimit})");
            CurrentOffset = value;
        }
    }

    public int Remaining => CurrentLimit - CurrentOffset;

    /// <summary>
    /// Returns a reader over the next len bytes and moves this reader past them, so a nested record
    /// can be parsed on its own.
    /// </summary>
    public ByteReader ReadSubReader(int len)
    {
        if (len > Remaining)
            throw new IndexOutOfRangeException($"Requested {len} bytes for sub-reader, but only {Remaining} remain.");
        ByteReader reader = new ByteReader(Buffer, CurrentOffset, len);
        CurrentOffset += len;
        return reader;
    }

    /// <summary>
    /// Writes every unread byte to the stream and returns how many were written, 0 when nothing is
    /// left.
    /// </summary>
    public int CopyRemainingTo(Stream file)
    {
        var len = Remaining;
        if(len > 0)
        {
            file.Write(Buffer, CurrentOffset, len);
            CurrentOffset = CurrentLimit;
        }
        return len;
    }

    /// <summary>
    /// Also rejects negative lengths, so a corrupt length prefix fails here rather than inside the
    /// decoder.
    /// </summary>
    private void EnsureAvailable(int len)
    {
        if (len < 0 || CurrentOffset < 0 || len > Remaining)
            throw new IndexOutOfRangeException($"Requested {len} bytes, but only {Remaining} remain.");
    }

    public byte[] ReadBytes(int len)
    {
        if (len < 0 || len > Remaining)
            throw new IndexOutOfRangeException($"Requested {len} bytes, but only {Remaining} remain.");

        var result = new byte[len];
        Array.Copy(Buffer, CurrentOffset, result, 0, len);
        CurrentOffset += len;
        return result;
    }

    public int ReadInt32()
    {
        EnsureAvailable(4);
        var res = BitConverter.ToInt32(Buffer, CurrentOffset);
        CurrentOffset += 4;
        return res;
    }

    public uint ReadUInt32()
    {
        EnsureAvailable(4);
        var res = BitConverter.ToUInt32(Buffer, CurrentOffset);
        CurrentOffset += 4;
        return res;
    }

    public long ReadInt64()
    {
        EnsureAvailable(8);
        var res = BitConverter.ToInt64(Buffer, CurrentOffset);
        CurrentOffset += 8;
        return res;
    }

    public ulong ReadUInt64()
    {
        EnsureAvailable(8);
        var res = BitConverter.ToUInt64(Buffer, CurrentOffset);
        CurrentOffset += 8;
        return res;
    }

    public byte ReadByte()
    {
        EnsureAvailable(1);
        return Buffer[CurrentOffset++];
    }

    /// <summary>
    /// Inverse of PrimitiveWriter.WriteVarint. For signed values, bit 6 of the last byte (position
    /// shift+6) is the sign and is copied into all higher bits: the single byte 0x7F reads as 127
    /// unsigned and as -1 signed.
    /// </summary>
    public long ReadVarint(bool signed)
    {
        long result = 0;
        int shift = 0;
        while (true)
        {
            byte b = ReadByte();
            result |= ((long)(b & 0x7F)) << shift;
            if ((b & 0x80) == 0)
                break;

            shift += 7;
        }

        if (signed)
        {
            if ((result & (1L << (shift + 6))) != 0)
                result |= ~((1L << (shift + 6)) - 1);
        }
        
        return result;
    }

    /// <summary>
    /// The length is one byte, so this reads strings of at most 255 bytes.
    /// </summary>
    public string ReadByteString(Encoding encoding = null)
    {
        byte len = ReadByte();
        EnsureAvailable(len);
        string res = (encoding ?? Encoding.UTF8).GetString(Buffer, CurrentOffset, len);
        CurrentOffset += len;
        return res;
    }

    public string ReadLengthPrefixedString(Encoding encoding = null)
    {
        int len = ReadInt32();
        // An empty string returns before EnsureAvailable runs; a negative length is rejected
        // there.
        if (len == 0)
            return string.Empty;
        EnsureAvailable(len);
        string res = (encoding ?? Encoding.UTF8).GetString(Buffer, CurrentOffset, len);
        CurrentOffset += len;
        return res;
    }

    public string ReadVarString(Encoding encoding = null)
    {
        long rawLen = ReadVarint(false);
        // Lengths that cannot fit in an int are refused before the cast.
        if (rawLen < 0 || rawLen > int.MaxValue)
            throw new IndexOutOfRangeException($"Invalid string length {rawLen}");
        int len = (int)rawLen;
        if (len == 0)
            return string.Empty;
        EnsureAvailable(len);
        string res = (encoding ?? Encoding.UTF8).GetString(Buffer, CurrentOffset, len);
        CurrentOffset += len;
        return res;
    }

    /// <summary>
    /// Scans from the current position to the first zero byte within the limit, decodes the bytes
    /// before it (ASCII by default) and leaves the position just after the zero. If no zero appears
    /// before the limit, it throws and the position is unchanged.
    /// </summary>
    public string ReadNullTerminatedString(Encoding encoding = null)
    {
        int start = CurrentOffset;
        int zero = CurrentOffset;
        for (; zero < CurrentLimit && Buffer[zero] != 0; zero++)
        { }
        if(zero == CurrentLimit)
            throw new Exception($"No NULL char after {start} within limit {CurrentLimit}");

        byte[] chars = new byte[zero - start];
        Array.Copy(Buffer, start, chars, 0, chars.Length);
        CurrentOffset = zero + 1;

        return (encoding ?? Encoding.ASCII).GetString(chars);
    }

    public string ReadFixedString(int len, Encoding encoding = null)
    {
        if (len < 0 || len > Remaining)
            throw new IndexOutOfRangeException($"Requested {len} bytes for string, but only {Remaining} remain.");

        string res = (encoding ?? Encoding.UTF8).GetString(Buffer, CurrentOffset, len);
        CurrentOffset += len;
        return res;
    }
}

/// <summary>
/// Writes into a preallocated array at a running index with no bounds checks of its own; writing
/// past the end fails inside the copy or the indexer. ToArrayChecked confirms the array was filled
/// exactly.
/// </summary>
public struct FixedBufferWriter
{
    byte[] Buffer;
    int CurrentIndex;

    public int Position => CurrentIndex;

    public FixedBufferWriter(byte[] buffer, int currentIndex)
    {
        Buffer = buffer;
        CurrentIndex = currentIndex;
    }

    public FixedBufferWriter(int size) : this(new byte[size], 0)
    { }

    /// <summary>
    /// Returns the same array, not a copy, and only when the index equals its length.
    /// </summary>
    public byte[] ToArrayChecked()
    {
        if (CurrentIndex != Buffer.Length)
            throw new InvalidOperationException($"Unexpected buffer position: {CurrentIndex}, expected {Buffer.Length}");
        return Buffer;
    }

    public void Write(int v)
    {
        BitConverter.GetBytes(v).CopyTo(Buffer, CurrentIndex);
        CurrentIndex += 4;
    }

    public void Write(uint v)
    {
        BitConverter.GetBytes(v).CopyTo(Buffer, CurrentIndex);
        CurrentIndex += 4;
    }

    public void Write(long v)
    {
        BitConverter.GetBytes(v).CopyTo(Buffer, CurrentIndex);
        CurrentIndex += 8;
    }

    public void Write(ulong v)
    {
        BitConverter.GetBytes(v).CopyTo(Buffer, CurrentIndex);
        CurrentIndex += 8;
    }

    public void Write(byte v)
    {
        Buffer[CurrentIndex++] = v;
    }

    public void Write(bool v)
    {
        Buffer[CurrentIndex++] = (byte)(v ? 1 : 0);
    }

    /// <summary>
    /// Writes the UTF-8 bytes up to the first embedded zero, then one zero terminator; null and
    /// empty input both become a lone zero byte.
    /// </summary>
    public void WriteCString(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            Write((byte)0);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(s);
        var zeroIndex = Array.IndexOf(bytes, (byte)0);
        var len = zeroIndex >= 0 ? zeroIndex : bytes.Length;
        Array.Copy(bytes, 0, Buffer, CurrentIndex, len);
        CurrentIndex += len;

        Write((byte)0);
    }
};


/// <summary>
/// Builds a table of zero-terminated UTF-8 strings and hands out their byte offsets. Offset 0 is
/// the single zero byte written by the constructor, so it decodes as the empty string and serves
/// null and empty input.
/// </summary>
public class StringTableBuilder
{
    /// <summary>
    /// Maps each stored string to its offset, so a repeated string reuses the first copy.
    /// </summary>
    private Dictionary<string, int> offset_map = new Dictionary<string, int>();
    private MemoryStream buf = new MemoryStream();

    public StringTableBuilder() {
        buf.WriteBytes(new byte[1]);
    }

    public byte[] ToArray()
    {
        return buf.ToArray();
    }

    public long WriteTo(Stream outputFile)
    {
        outputFile.Write(buf.GetBuffer(), 0, (int)buf.Length);
        return buf.Length;
    }

    /// <summary>
    /// New strings are appended at the current length. Example: in a fresh table "ab" gets offset 1
    /// and fills bytes 1 to 3 with its terminator, so the next new string gets offset 4.
    /// </summary>
    public int GetOrAdd(string str)
    {
        if (string.IsNullOrEmpty(str))
            return 0;

        if (offset_map.TryGetValue(str, out int offset))
            return offset;

        int res = offset_map[str] = (int)buf.Length;
        buf.WriteBytes(Encoding.UTF8.GetBytes(str + ZeroLetter));
        return res;
    }

    /// <summary>
    /// Only looks strings up: it returns -1 for any string never added, including the empty string,
    /// which GetOrAdd maps to 0 without storing.
    /// </summary>
    public int IndexOf(string str)
    {
        if (!offset_map.TryGetValue(str, out int offset))
            return -1;
        return offset;
    }
    const string ZeroLetter = "\0";

    /// <summary>
    /// GetBuffer avoids a copy; the length bounds the decode because the buffer can be larger than
    /// the data.
    /// </summary>
    public string GetString(int offset)
    {
        return StringTable.DecodeString(offset, buf.GetBuffer(), (int)buf.Length);
    }
};

/// <summary>
/// Read-only view of a table in the StringTableBuilder layout, decoded on each lookup.
/// </summary>
public class StringTable
{
    byte[] buf;

    /// <summary>
    /// Reads len bytes at offset with a single Read call and throws if fewer arrive.
    /// </summary>
    public StringTable(Stream str_file, int offset, int len)
    {
        str_file.Position = offset;
        buf = new byte[len];
        if (str_file.Read(buf, 0, len) != len)
            throw new Exception("Failed to read the string table");
    }

    public byte[] GetData()
    {
        return buf;
    }

    public StringTable(byte[] binaryData)
    {
        buf = binaryData;
    }

    public string GetString(int offset)
    {
        return DecodeString(offset, buf, buf.Length);
    }

    /// <summary>
    /// Decodes from offset up to the first zero byte or the end of the data, whichever comes first;
    /// an offset outside 0 to len-1 returns null instead of throwing.
    /// </summary>
    public static string DecodeString(int offset, byte[] buf, int len)
    {
        if (offset < 0 || offset >= len)
            return null;

        for (int end = offset;  end < len; end++)
        {
            if (buf[end] == 0)
                return Encoding.UTF8.GetString(buf, offset, end - offset);
        }

        return Encoding.UTF8.GetString(buf, offset, len - offset);
    }
}

/// <summary>
/// 32-bit FNV-1a over the string's UTF-16 chars: each step XORs the full char value into the hash
/// and multiplies by the prime, wrapping modulo 2^32 in the default unchecked context. Null returns
/// 0; an empty string returns the offset basis.
/// </summary>
static class Fnv1aHash
{
    internal static UInt32 Compute(string s)
    {
        if (s == null)
            return 0;
        UInt32 c, i;
        const UInt32 FNV_OFFSET_BASIS_32 = 2166136261U;
        const UInt32 FNV_PRIME_32 = 16777619U;
        for (i = 0, c = FNV_OFFSET_BASIS_32; i < s.Length; i++)
            c = (s[(int)i] ^ c) * FNV_PRIME_32;
        return c;
    }
}

/// <summary>
/// Holds a parsed, verified license; the constructor throws when any check fails, so an instance
/// exists only for a key that passed every check.
/// </summary>
public class LicenseData
{
    public readonly UInt32 ProductId, LicenseId;
    public readonly DateTime Expiration;
    public readonly DateTime MaintenanceExpiration;
    public readonly string ProductName;
    public readonly string CustomerName;
    /// <summary>
    /// Bytes of the recovered block that come before the payload.
    /// </summary>
    public readonly byte[] SignedData;


    static byte[] GetEncryptionKey()
    {
        //256-byte public key modulus (big-endian); the product's value goes here.
        return new byte[256];
    }

    /// <summary>
    /// Recovers the signed block, checks that it is bound to this machine and to uniqueKey, checks
    /// the version, and then reads the fields. Each kind of failure has its own exception type:
    /// length mismatch, malformed block, hash mismatch, wrong version and expiry.
    /// </summary>
    public LicenseData(byte[] licenseKey, Guid uniqueKey, int version)
    {
        var mask = GetEncryptionKey();
        var modifiedMask = new byte[mask.Length];
        // Sets the last and third-from-last bytes to 1, so the big-endian exponent is 0x010001,
        // that is 65537.
        modifiedMask[modifiedMask.Length - 1] = modifiedMask[modifiedMask.Length - 3] = 1;

        if (licenseKey.Length != mask.Length)
            throw new DivideByZeroException();

        var signedData = SignatureMath.RecoverSignedData(licenseKey, mask, modifiedMask);
        if (signedData == null || signedData.Length < 32 + 1)
            throw new InvalidDataException();
        // The byte 33 from the end holds the payload length minus one; it sits just before the
        // 32-byte SHA-256 hash at the end of the block.
        var trailerIndex = signedData[signedData.Length - 32 - 1];
        // With a 256-byte key and a length byte of 99, blobLen is 124: the payload fills offsets
        // 124 to 223 (its last byte is the length byte itself) and the hash fills 224 to 255.
        int blobLen = licenseKey.Length - 32 - trailerIndex - 1;
        if (blobLen < 0 || blobLen + trailerIndex + 1 + 32 > signedData.Length)
            throw new InvalidDataException();

        // The hashed input is the payload followed by this machine's derived key and the GUID's
        // bytes, so a block made for another machine or GUID fails the comparison below.
        var trailer = new MachineFingerprint(null).DeriveKey();
        var finalblob = signedData.Slice(blobLen, trailerIndex + 1).Concat(trailer).Concat(uniqueKey.ToByteArray()).ToArray();

        var hash = SHA256.Create().ComputeHash(finalblob);
        for (int i = 0; i < 32; i++)
        {
            if (hash[i] != signedData[blobLen + trailerIndex + 1 + i])
                throw new OperationCanceledException();
        }
        // Parsing starts at the payload; the first word is read and ignored, and the second must
        // equal the expected version.
        ByteReader reader = new ByteReader(signedData, blobLen);
        reader.ReadUInt32();
        if (reader.ReadInt32() != version)
            throw new InvalidCastException();

        ProductId = reader.ReadUInt32();
        reader.ReadUInt32(); //Skipping unknown value
        LicenseId = reader.ReadUInt32();
        ProductName = reader.ReadNullTerminatedString();
        CustomerName = reader.ReadNullTerminatedString();
        // Expiration is stored as seconds after EpochTime.Epoch and must not be earlier than the
        // local current time.
        Expiration = EpochTime.Epoch.AddSeconds(reader.ReadUInt32());
        if(Expiration < DateTime.Now)
            throw new TimeoutException();
        uint serviceExpiryValue = reader.ReadUInt32();
        // A stored value of zero means none, which leaves MaintenanceExpiration at
        // default(DateTime).
        if (serviceExpiryValue > 0)
            MaintenanceExpiration = EpochTime.Epoch.AddSeconds(serviceExpiryValue);

        SignedData = signedData.Slice(0, blobLen);

    }
}





/// <summary>
/// Finds a license for a product directory: first from the cached license.bin, otherwise by sending
/// the stored product key to the server and checking and caching the license it returns.
/// </summary>
public class LicenseManager
{
    private readonly string licenseKeyFile;
    private readonly string licenseFile, _NxBundleSignHash;

    private readonly Guid _PCIGUID;
    private readonly int _MajorVersion;

    private readonly HttpRequester _Server;
    LicenseData _Key;

    /// <summary>
    /// The marker that every server response must begin with, built anew on each call from a char
    /// array.
    /// </summary>
    public static string ResponseMarker
    {
        get
        {
            var x = new char[] { 'S', 'P', 'L', 'M', 'H', 'D', 'R', 'v', '1', '0', '0' };
            return new string(x);
        }
    }

    public LicenseManager(string ProductPath, string NxBundleSignHash, Guid PCIGUID, int MajorVersion, HttpRequester licServer)
    {
        licenseKeyFile = Path.Combine(ProductPath, "ProductKey.txt");
        licenseFile = Path.Combine(ProductPath, "license.bin");
        _NxBundleSignHash = NxBundleSignHash;
        _PCIGUID = PCIGUID;
        _MajorVersion = MajorVersion;
        _Server = licServer;
    }

    /// <summary>
    /// Errors while reading or validating the cached file are swallowed so the server path can run,
    /// and a _Key set by an earlier call is kept and returned. Server errors from
    /// ValidateLicenseKey are not caught here, and a missing key file still queries the server,
    /// just without a key.
    /// </summary>
    public LicenseData GetLicense(bool fQueryServerIfRequired)
    {
        try
        {
            if (File.Exists(licenseFile))
                _Key = new LicenseData(File.ReadAllBytes(licenseFile), _PCIGUID, _MajorVersion);
        }
        catch
        {
        }

        if (_Key != null)
            return _Key;
        if (!fQueryServerIfRequired)
            return null;

        string licenseKey = null;

        try
        {
            if (File.Exists(licenseKeyFile))
                licenseKey = File.ReadAllText(licenseKeyFile).Trim();
        }
        catch
        {
        }

        _Key = ValidateLicenseKey(licenseKey);
        return _Key;
    }

    private LicenseData ValidateLicenseKey(string gKey)
    {
        MachineFingerprint masterPCI = new MachineFingerprint(null);
        // Hex text of the machine-derived key, two lowercase digits per byte, sent as the seat
        // identifier.
        var strKeysUniqueID = string.Join("", masterPCI.DeriveKey().Select(c => $"{c:x2}").ToArray());
        var bundleSignHash = _NxBundleSignHash + $"&SeatID={strKeysUniqueID}&Version={_MajorVersion}";

        if (!string.IsNullOrEmpty(gKey))
        {
            var key = StringHelpers.ParseHexBytes(gKey);
            // The parsed key is cut or zero-padded to exactly 8 bytes before it is appended.
            Array.Resize(ref key, 8);
            bundleSignHash += "&key=" + StringHelpers.ToHexString(key);
        }

        var response = _Server.GetBytes(bundleSignHash);
        var expected = Encoding.UTF8.GetBytes(ResponseMarker);

        // The expected reply is the marker bytes, a zero byte, a status byte, then data; the
        // length must exceed the marker length plus one so that the status byte exists.
        if (response == null || response.Length <= expected.Length + 1 || response[expected.Length] != 0)
            throw new Exception("Invalid response from server");

        for (int i = 0; i < expected.Length; i++)
            if (response[i] != expected[i])
                throw new Exception("Invalid response from server");

        // 'A' means the rest is the license block; 'e' means the rest is a UTF-8 error message,
        // which is thrown as the exception text.
        if (response[expected.Length + 1] == 'A')
            response = response.Slice(expected.Length + 2, response.Length - expected.Length - 2);
        else if (response[expected.Length + 1] == 'e')
            throw new Exception(Encoding.UTF8.GetString(response, expected.Length + 2, response.Length - expected.Length - 2));
        else
            throw new Exception("Invalid response from server");

        // The license is written to license.bin only after LicenseData accepts it; any failure
        // while parsing or writing becomes the same Invalid key exception.
        try
        {
            _Key = new LicenseData(response, _PCIGUID, _MajorVersion);
            var ldir = Path.GetDirectoryName(licenseFile);
            if(!string.IsNullOrEmpty(ldir))
                Directory.CreateDirectory(ldir);
            File.WriteAllBytes(licenseFile, response);
        }
        catch
        {
            throw new Exception("Invalid key");
        }
        return _Key;
    }

    /// <summary>
    /// ValidateLicenseKey throws on failure, so the key text is saved only after the server's
    /// license has been accepted and cached.
    /// </summary>
    public void ActivateAndSaveKey(string licenseKey)
    {
        ValidateLicenseKey(licenseKey);
        if (_Key != null && licenseKey != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licenseKeyFile));
            File.WriteAllText(licenseKeyFile, licenseKey);
        }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed.
    /// </summary>
    public byte[] LoadStoredKey()
    {
        try
        {
            if (File.Exists(licenseKeyFile))
                return StringHelpers.ParseHexBytes(File.ReadAllText(licenseKeyFile).Trim());
        }
        catch
        {
        }
        return null;

    }
}

/// <summary>
/// Big-integer helpers that recover a signed block by modular exponentiation over 32-bit words.
/// </summary>
internal class SignatureMath
{
    const int BITS_PER_WORD = 32;

    /// <summary>
    /// Reads big-endian bytes into words with index 0 as the least significant: the bytes 00 00 00
    /// 01 00 00 00 02 give [2, 1].
    /// </summary>
    public static uint[] BytesToUInts(byte[] inData, int start = 0, int lim = int.MaxValue)
    {
        lim = System.Math.Min(lim, inData.Length - start);

        uint[] DataObj = new uint[lim / 4];

        for (int i = start; i < lim; i += 4)
        {
            DataObj[DataObj.Length - 1 - i / 4] = (uint)(inData[i + 3] | inData[i + 2] << 8 | inData[i + 1] << 16 | inData[i] << 24);
        }

        return DataObj;
    }

    /// <summary>
    /// Inverse of BytesToUInts: the last word becomes the first four bytes, and each word is
    /// written most significant byte first.
    /// </summary>
    public static byte[] UIntsToBytes(uint[] dataObj)
    {
        var result = new byte[dataObj.Length * 4];
        for (int i = 0; i < dataObj.Length; i++)
        {
            var part = dataObj[dataObj.Length - 1 - i];
            result[i * 4] = (byte)(part >> 24);
            result[i * 4 + 1] = (byte)(part >> 16);
            result[i * 4 + 2] = (byte)(part >> 8);
            result[i * 4 + 3] = (byte)(part);
        }
        return result;
    }

    private static BigNumber MultiplyMod(BigNumber a, BigNumber b, BigNumber modulus)
    {
        return BigNumber.Modulo(BigNumber.Multiply(a, b, TextAlignment.Left), modulus, ResultKind.Success);
    }

    /// <summary>
    /// Left-to-right exponentiation two bits at a time. Base^1, base^2 and base^3 are precomputed;
    /// for each bit pair the result is squared twice and then multiplied by the power that pair
    /// selects, if any. Words are processed from the last index down, so the last one counts as
    /// most significant, and its leading zero pairs are skipped.
    /// </summary>
    private static BigNumber custom_second_powie(BigNumber aBase, BigNumber aPower, BigNumber retainmeh)
    {
        BigNumber[] powies = new BigNumber[3];
        powies[0] = aBase;
        powies[1] = MultiplyMod(powies[0], aBase, retainmeh);
        powies[2] = MultiplyMod(powies[1], aBase, retainmeh);

        UInt32[] DataObj;
        bool bbaybobo;
        aPower.ToUInt32Array(out DataObj, out bbaybobo);

        BigNumber Result = new BigNumber(1);

        for (int i = DataObj.Length - 1; i >= 0; i--)
        {
            uint e = DataObj[i];
            var bits_to_do = BITS_PER_WORD;
            if (i == DataObj.Length - 1)
                while (dbA(e) == 0)
                {
                    e <<= 2;
                    bits_to_do -= 2;
                }

            // For the exponent 65537 as the single word 0x00010001, seven zero pairs are skipped,
            // leaving 18 bits (nine pairs). The first pair, 01, makes the result base; the next
            // eight pairs square twice each, giving base^65536, and the last pair, 01, multiplies
            // by base once more for base^65537.
            int k = 0;
            while (k < bits_to_do)
            {

                Result = MultiplyMod(Result, Result, retainmeh);
                Result = MultiplyMod(Result, Result, retainmeh);

                var er = dbA(e);
                if (er != 0)
                    Result = MultiplyMod(Result, powies[er - 1], retainmeh);

                k += 2;
                e <<= 2;
            }
        }

        return Result;

    }

    /// <summary>
    /// Returns the top two bits of the word, 0 to 3, which is the next pair to use because the
    /// caller shifts the word left by 2 after each step.
    /// </summary>
    static uint dbA(uint e)
    {
        return (e >> (BITS_PER_WORD - 2)) & 0b0000_0011;
    }

    /// <summary>
    /// Converts the three big-endian inputs to numbers and returns the key raised to ntrhmode
    /// modulo mask, as big-endian bytes of the key's length; a key equal to the modulus returns
    /// null.
    /// </summary>
    public static byte[] RecoverSignedData(byte[] ConvertedblahData, byte[] mask, byte[] ntrhmode)
    {
        BigNumber encrypted_data = new BigNumber(BytesToUInts(ConvertedblahData), false);
        BigNumber zuplod_mask = new BigNumber(BytesToUInts(mask), false);
        BigNumber res_mod_rem = new BigNumber(BytesToUInts(ntrhmode), false);

        if (encrypted_data.Equals(zuplod_mask))
            return null;

        UInt32[] val;
        bool as41;


        custom_second_powie(encrypted_data, res_mod_rem, zuplod_mask).ToUInt32Array(out val, out as41);


        // Sized from the input so the output has as many bytes as the key; result words beyond
        // val's length stay zero and become the leading bytes.
        var columns = new uint[ConvertedblahData.Length / 4];

        for (int i = 0; i < columns.Length; i++)
        {
            if (i < val.Length)
                columns[i] = val[i];
        }



        return UIntsToBytes(columns);
    }
}
