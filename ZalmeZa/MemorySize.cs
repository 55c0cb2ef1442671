/*
 * Serves as a base for two unrelated payloads: a memory footprint with full and outline byte
 * sizes, and a text paired with a vector glyph.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public abstract class MemorySize
{
	protected MemorySize()
	{
	}
	
	public class MemoryFootprint : MemorySize
	{
		public int FullSize;
		public int OutlineSize;
		
		public MemoryFootprint(int fullSize, int outlineSize)
		{
			FullSize = fullSize;
			OutlineSize = outlineSize;
		}
		
		/// <summary>
		/// True when either size is positive.
		/// </summary>
		public bool HasSize => FullSize > 0 || OutlineSize > 0;
		
		public string FullSizeText
		{
			get
			{
				if (FullSize >= 1024)
				{
					// Integer division truncates, so 1500 bytes shows "1KB" and anything below
					// 1024 shows "<1KB".
					return string.Format("{0:F0}KB", FullSize / 1024);
				}
				
				return "<1KB";
			}
		}
		
		public string OutlineSizeText
		{
			get
			{
				if (OutlineSize >= 1024)
				{
					return string.Format("{0:F0}KB", OutlineSize / 1024);
				}
				
				return "<1KB";
			}
		}
		
		/// <summary>
		/// Equal sizes print once; otherwise both are shown, for example "2KB full, &lt;1KB
		/// outline".
		/// </summary>
		public override string ToString()
		{
			if (FullSize == OutlineSize)
			{
				return FullSizeText;
			}
			
			return FullSizeText + " full, " + OutlineSizeText + " outline";
		}
	}
	
	public class VectorGlyphEntry : MemorySize
	{
		public readonly string Text;
		public readonly CommonVectorGlyph Glyph;
		
		public VectorGlyphEntry(string text, CommonVectorGlyph glyph)
		{
			Glyph = glyph;
			Text = text;
		}
	}
}
