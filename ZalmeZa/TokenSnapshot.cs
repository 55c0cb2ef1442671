/*
 * Saves and loads a binary dump of a document's tokens. The dump holds, in order, a signature, a
 * version number, the file name, the language, a table of token types, per-line token spans and
 * fold regions. TokenTypeTable assigns numeric ids to token types while lines are tokenized, and
 * WriteTo writes whatever table exists at that moment, so tokenizing must finish before writing.
 * Read checks the signature and version, rebuilds the types into a TokenTypeReader with ids from 1
 * upward, and rejects negative counts. SnapshotWrapper turns a finished snapshot into a byte
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

public struct TokenSnapshot
{
	private const int FormatVersion = 1;

	public string FileName;
	public string Language;
	public LineTokens[] Lines;
	public FoldRegion[] Folds;

	public static readonly byte[] Signature = Encoding.ASCII.GetBytes("TOKENDUMPv1");

	public void WriteTo(Stream stream, TokenTypeTable types)
	{
		// The signature goes straight to the stream before the writer is created, and Read checks
		// it with a raw stream read.
		stream.Write(Signature, 0, Signature.Length);
		using (PrimitiveWriter writer = new PrimitiveWriter(stream, false))
		{
			writer.WriteInt32(FormatVersion);
			writer.WriteVarString(FileName);
			writer.WriteVarString(Language);
			types.WriteTable(writer);
			// Null Lines or Folds are written as a count of zero, so after a round trip they come
			// back as empty arrays, not null.
			writer.WriteInt32(Lines?.Length ?? 0);
			foreach (LineTokens line in Lines ?? new LineTokens[0])
				line.Write(writer);
			writer.WriteInt32(Folds?.Length ?? 0);
			foreach (FoldRegion fold in Folds ?? new FoldRegion[0])
				fold.Write(writer);
		}
	}

	public static TokenSnapshot Read(Stream stream, out TokenTypeReader types)
	{
		byte[] signature = new byte[Signature.Length];
		// A single read that returns fewer bytes than the signature length is rejected in the same
		// way as wrong bytes.
		if (stream.Read(signature, 0, signature.Length) != signature.Length || !signature.SequenceEqual(Signature))
			throw new Exception("Invalid snapshot signature");

		using (BinaryStreamReader reader = new BinaryStreamReader(stream, false))
		{
			int version = reader.ReadInt32();
			if (version != FormatVersion)
				throw new Exception(string.Format("Unsupported snapshot version: {0}", version));

			TokenSnapshot snapshot = default(TokenSnapshot);
			snapshot.FileName = reader.ReadLeb128PrefixedString();
			snapshot.Language = reader.ReadLeb128PrefixedString();
			types = TokenTypeReader.ReadTypes(reader);

			int lineCount = reader.ReadInt32();
			// A negative count from the stream throws before any read loop runs.
			if (lineCount < 0)
				throw new Exception(string.Format("Invalid line count: {0}", lineCount));
			List<LineTokens> lines = new List<LineTokens>();
			for (int i = 0; i < lineCount; i++)
				lines.Add(LineTokens.Read(reader));
			snapshot.Lines = lines.ToArray();

			int foldCount = reader.ReadInt32();
			if (foldCount < 0)
				throw new Exception(string.Format("Invalid fold count: {0}", foldCount));
			List<FoldRegion> folds = new List<FoldRegion>();
			for (int i = 0; i < foldCount; i++)
				folds.Add(FoldRegion.Read(reader));
			snapshot.Folds = folds.ToArray();

			return snapshot;
		}
	}

	public struct FoldRegion
	{
		public readonly SourceRange Range;
		public readonly string Banner;
		public readonly bool IsCollapsed;

		public FoldRegion(SourceRange range, string banner, bool isCollapsed)
		{
			Range = range;
			Banner = banner;
			IsCollapsed = isCollapsed;
		}

		public override string ToString()
		{
			return string.Format("Range={0}, Banner={1}, IsCollapsed={2}", Range, Banner, IsCollapsed);
		}

		public void Write(PrimitiveWriter writer)
		{
			// Coordinates are written as varints with the flag set to true, and Read decodes them
			// with ReadSLeb128.
			writer.WriteVarint(Range.InclusiveStart.Line, true);
			writer.WriteVarint(Range.InclusiveStart.CharOffset, true);
			writer.WriteVarint(Range.ExclusiveEnd.Line, true);
			writer.WriteVarint(Range.ExclusiveEnd.CharOffset, true);
			writer.WriteVarString(Banner);
			writer.WriteByte((byte)(IsCollapsed ? 1 : 0));
		}

		internal static FoldRegion Read(BinaryStreamReader reader)
		{
			int startLine = (int)reader.ReadSLeb128();
			int startOffset = (int)reader.ReadSLeb128();
			int endLine = (int)reader.ReadSLeb128();
			int endOffset = (int)reader.ReadSLeb128();
			string banner = reader.ReadLeb128PrefixedString();
			// Any nonzero byte reads back as collapsed, while Write only emits 0 or 1.
			bool isCollapsed = reader.ReadBytes(1)[0] != 0;
			return new FoldRegion(new SourceRange(new SourceCoordinates(startLine, startOffset), new SourceCoordinates(endLine, endOffset)), banner, isCollapsed);
		}
	}

	public struct TokenSpan
	{
		public readonly int Start;
		public readonly int Length;
		public readonly int Type;

		public TokenSpan(int start, int length, int type)
		{
			Start = start;
			Length = length;
			Type = type;
		}

		public void Write(PrimitiveWriter writer)
		{
			// Start, length and type are written with the flag false and read back through
			// ReadULeb128.
			writer.WriteVarint(Start, false);
			writer.WriteVarint(Length, false);
			writer.WriteVarint(Type, false);
		}

		public static TokenSpan Read(BinaryStreamReader reader)
		{
			int start = (int)reader.ReadULeb128();
			int length = (int)reader.ReadULeb128();
			int type = (int)reader.ReadULeb128();
			return new TokenSpan(start, length, type);
		}

		public override string ToString()
		{
			// Shows an end-exclusive range, so start 4 with length 3 prints as 4..7.
			return string.Format("{0}..{1} (type={2})", Start, Start + Length, Type);
		}
	}

	public struct LineTokens
	{
		public readonly TokenSpan[] Tokens;

		public LineTokens(TokenSpan[] tokens)
		{
			Tokens = tokens;
		}

		public void Write(PrimitiveWriter writer)
		{
			// The token count is written as a fixed Int32 ahead of the spans.
			writer.WriteInt32(Tokens.Length);
			foreach (TokenSpan token in Tokens)
				token.Write(writer);
		}

		public static LineTokens Read(BinaryStreamReader reader)
		{
			int count = reader.ReadInt32();
			if (count < 0)
				throw new Exception(string.Format("Invalid token count: {0}", count));
			List<TokenSpan> tokens = new List<TokenSpan>();
			for (int i = 0; i < count; i++)
				tokens.Add(TokenSpan.Read(reader));
			return new LineTokens(tokens.ToArray());
		}

		public override string ToString()
		{
			return string.Format("{0} tokens", Tokens?.Length ?? 0);
		}
	}

	public class TokenTypeTable
	{
		/// <summary>
		/// Holds the last id handed out; ids start at 1, and 0 stays reserved for types that have
		/// no entry.
		/// </summary>
		private int m_LastId;
		private readonly Dictionary<IPresentable, int> m_Ids = new Dictionary<IPresentable, int>();
		private readonly List<TypeEntry> m_Entries = new List<TypeEntry>();

		public int GetTypeId(IPresentable type)
		{
			// A null type, or one that is not an IEncodedItem, maps to 0 and adds no entry.
			if (type == null)
				return 0;

			int id;
			if (m_Ids.TryGetValue(type, out id))
				return id;

			IEncodedItem encoded = type as IEncodedItem;
			if (encoded != null)
			{
				// New ids follow the order in which types are first seen and equal the entry's
				// index in m_Entries plus one; for example, types A, B, A give ids 1, 2, 1 and two
				// entries.
				id = ++m_LastId;
				m_Ids[type] = id;
				m_Entries.Add(new TypeEntry(encoded.Encoding, encoded.GetBytes()));
				return id;
			}
			return 0;
		}

		public LineTokens[] TokenizeLines(ITokenizer tokenizer, DocumentReference reference, string[] lines)
		{
			List<LineTokens> result = new List<LineTokens>();
			IMatchableNode state = null;
			// One reference object is reused: Position counts lines from 0, and Name is replaced
			// by each line's text before tokenizing.
			reference.Position = 0;
			if (tokenizer == null)
				return new LineTokens[0];

			foreach (string line in lines)
			{
				reference.Name = line;
				// Lexer state flows across lines through state, and a null token list becomes an
				// empty line instead of failing.
				TokenSpan[] spans = (tokenizer.TokenizeLine(reference, ref state) ?? new LexToken[0])
					.Select(token => new TokenSpan(token.Start, token.Length, GetTypeId(token.Type)))
					.ToArray();
				result.Add(new LineTokens(spans));
				reference.Position++;
			}
			return result.ToArray();
		}

		public void WriteTable(PrimitiveWriter writer)
		{
			// Entries are written in id order, which ReadTypes relies on when it numbers them.
			writer.WriteInt32(m_Entries.Count);
			foreach (TypeEntry entry in m_Entries)
			{
				writer.WriteLengthPrefixedString(entry.Name);
				writer.WriteInt32(entry.Data.Length);
				writer.WriteBytes(entry.Data);
			}
		}

		private struct TypeEntry
		{
			public readonly string Name;
			public readonly byte[] Data;

			public TypeEntry(string name, byte[] data)
			{
				Name = name;
				Data = data;
			}
		}
	}

	public class TokenTypeReader
	{
		private readonly Dictionary<int, TokenTypeInfo> m_Entries = new Dictionary<int, TokenTypeInfo>();

		public IEnumerable<KeyValuePair<int, TokenTypeInfo>> Entries
		{
			get { return m_Entries; }
		}

		private TokenTypeReader()
		{
		}

		internal TokenTypeInfo Lookup(int id)
		{
			TokenTypeInfo info;
			if (m_Entries.TryGetValue(id, out info))
				return info;
			// Unknown ids, including 0, give a default info whose name and data are both null.
			return default(TokenTypeInfo);
		}

		public static TokenTypeReader ReadTypes(BinaryStreamReader reader)
		{
			TokenTypeReader result = new TokenTypeReader();
			int count = reader.ReadInt32();
			// Ids are rebuilt from the order of the entries, starting at 1 to line up with
			// GetTypeId.
			for (int id = 1; id <= count; id++)
			{
				string name = reader.ReadInt32PrefixedString();
				int length = reader.ReadInt32();
				byte[] data = ReadData(reader, length);
				result.m_Entries[id] = new TokenTypeInfo(name, data);
			}
			return result;
		}

		private static byte[] ReadData(BinaryStreamReader reader, int length)
		{
			// A zero length skips the loop and gives an empty array, while a negative length
			// throws.
			if (length < 0)
				throw new Exception(string.Format("Invalid type data length: {0}", length));
			using (MemoryStream buffer = new MemoryStream())
			{
				int remaining = length;
				while (remaining > 0)
				{
					// Reads at most 81920 bytes at a time; for example, a length of 200000 reads
					// 81920, then 81920, then 36160.
					int chunk = Math.Min(remaining, 81920);
					byte[] part = reader.ReadBytes(chunk);
					// A null or short chunk means the stream ended early, so an
					// EndOfStreamException is thrown.
					if (part == null || part.Length != chunk)
						throw new EndOfStreamException();
					buffer.Write(part, 0, chunk);
					remaining -= chunk;
				}
				return buffer.ToArray();
			}
		}

		public struct TokenTypeInfo
		{
			public readonly string Name;
			public readonly byte[] Data;

			public TokenTypeInfo(string name, byte[] data)
			{
				Name = name;
				Data = data;
			}
		}
	}

	public record struct SnapshotWrapper(TokenSnapshot Snapshot, string RawLines, TokenTypeTable TokenTypes)
	{
		public byte[] ToBytes()
		{
			// Returns null when there are no lines or no type table, instead of writing a partial
			// snapshot.
			if (Snapshot.Lines == null || TokenTypes == null)
				return null;

			using (MemoryStream stream = new MemoryStream())
			{
				Snapshot.WriteTo(stream, TokenTypes);
				return stream.ToArray();
			}
		}
	}
}
