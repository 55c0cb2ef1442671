using Dravidor.ObjectSystem;
using System.ComponentModel;
using ZalmeZa.SymbolIndexes;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Scope options bound to the GUI, each with its own text and icon.
	/// </summary>
	public interface ISimplePrimaryScopeConfigurator : IModeSource, INotifyPropertyChanged
	{
		bool IncludeImportStatements { get; set; }
		string IncludeImportStatementsText { get; }
		object IncludeImportStatementsIcon { get; }
		bool IncludeParent { get; set; }
		string IncludeParentText { get; }
		object IncludeParentIcon { get; }
	}

	/// <summary>
	/// Options that control how far deterministic trimming follows references.
	/// </summary>
	public interface IDeterministicScopeConfigurator : IModeSource, INotifyPropertyChanged
	{
		/// <summary>
		/// Determines if all references should be used for determinicy trimming, not only those that are directly set by the current file (or included headers).
		/// </summary>
		bool CollectDeterministicReferences { get; set; }

        /// <summary>
        /// How many levels deep the deterministic scope reaches.
        /// </summary>
        int DeterministicScopeDepth { get; set; }

		bool SkipWellKnownFiles { get; set; }
		string SkipWellKnownFilesText { get; }
	}
}
