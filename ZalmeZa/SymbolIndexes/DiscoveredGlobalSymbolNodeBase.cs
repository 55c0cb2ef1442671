using ZalmeZa.Tools;

namespace ZalmeZa.SymbolIndexes
{
	/// <summary>
	/// Base tree node for a discovered symbol. It keeps the symbol path, an icon type derived from
	/// the path's subtype, and a search key produced by formatting the path.
	/// </summary>
	public abstract class DiscoveredGlobalSymbolNodeBase : HighlightedNode<DiscoveredGlobalSymbolNodeBase>
	{
		GeneralizedSymbolType _Icon;
		readonly SymbolPath _Name;
		public readonly string SearchKey;

		/// <summary>
		/// The base node receives only the path's Name as its label; the full path is kept in
		/// _Name.
		/// </summary>
		public DiscoveredGlobalSymbolNodeBase(SymbolPath symbol) : base(symbol.Name)
		{
			_Name = symbol;
			Icon = SymbolTypeExtensions.ToGeneralizedType(symbol.Subtype);
			SearchKey = symbol.Format(FileAccessFlags2.ReadWrite);
		}

		public GeneralizedSymbolType Icon
		{
			get => _Icon;
			protected set => _Icon = value;
		}

		public SymbolPath Symbol => _Name;
	}
}
