/*
 * Holds a loaded, read-only copy of the index that ExpressionIndexBuilder.Save writes, and
 * resolves ids against it. Load checks the version, then fills arrays with the strings, the files
 * with their parent links, and the expression triples, in the order Save wrote them. CreateBinding
 * decodes an entry the same way the builder does.
 */
using System;
using System.IO;
using Dravidor;
using MeldeTia.Tools;

public class GlobalExpressionIndex : IBindingResolver
{
	private GlobalExpressionIndex(string[] strings, PointStructs.NamedValue[] files, PointStructs.Point3[] expressions)
	{
		this.strings = strings;
		this.files = files;
		this.expressions = expressions;
	}

	public string GetName(int index)
	{
		return this.strings.TryGet(index);
	}

	/// <summary>
	/// A file entry whose Name is null yields a default info rather than one carrying its parent
	/// index.
	/// </summary>
	public LoadedExpressionInfo GetItem(int index)
	{
		PointStructs.NamedValue sourceLocation = this.files.TryGet(index);
		if (sourceLocation.Name == null)
		{
			return default(LoadedExpressionInfo);
		}
		return new LoadedExpressionInfo(sourceLocation.Name, sourceLocation.Value);
	}

	public ExpressionSnapshotInfo CreateBinding(ExpressionSnapshotID id)
	{
		int num = id.IdPlusOne - 1;
		// A null array counts as length 0, so every id then resolves to a default result.
		if (num < 0 || num >= ((this.expressions != null) ? this.expressions.Length : 0))
		{
			return default(ExpressionSnapshotInfo);
		}
		PointStructs.Point3 entry = this.expressions[num];
		PointStructs.NamedValue sourceLocation = this.files.TryGet(entry.X);
		string text = this.strings.TryGet(entry.Y);
		return new ExpressionSnapshotInfo(entry.Z - 1, text, entry.X, new LoadedExpressionInfo(sourceLocation.Name, sourceLocation.Value));
	}

	public static GlobalExpressionIndex Load(Stream stream)
	{
		GlobalExpressionIndex result;
		using (BinaryStreamReader reader = new BinaryStreamReader(stream, false))
		{
			int version = reader.ReadInt32();
			// Only version 2 is accepted; any other number throws before anything more is read.
			if (version != 2)
			{
				throw new Exception(string.Format("Unsupported GlobalExpressionIndex format: {0}", version));
			}
			int stringCount = reader.ReadInt32();
			int fileCount = reader.ReadInt32();
			string[] strings = new string[stringCount];
			for (int i = 0; i < stringCount; i++)
			{
				strings[i] = reader.ReadLeb128PrefixedString();
			}
			PointStructs.NamedValue[] files = new PointStructs.NamedValue[fileCount];
			for (int j = 0; j < fileCount; j++)
			{
				files[j].Name = reader.ReadLeb128PrefixedString();
				// Save wrote parent index plus one, so a stored 0 comes back as -1, meaning no
				// parent.
				files[j].Value = (int)reader.ReadULeb128() - 1;
			}
			int expressionCount = reader.ReadInt32();
			PointStructs.Point3[] expressions = new PointStructs.Point3[expressionCount];
			for (int k = 0; k < expressionCount; k++)
			{
				expressions[k].X = (int)reader.ReadSLeb128();
				expressions[k].Y = (int)reader.ReadSLeb128();
				expressions[k].Z = (int)reader.ReadSLeb128();
			}
			result = new GlobalExpressionIndex(strings, files, expressions);
		}
		return result;
	}

	private readonly string[] strings;

	private readonly PointStructs.NamedValue[] files;

	private readonly PointStructs.Point3[] expressions;
}
