/*
 * Holds the labels for the import and parent quoting options. Each Format call returns a new
 * configurator that edits those two options and turns them back into a full quoting mode. The
 * labels stay on the owner, so configurators read their current values each time they are
 * accessed.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;
using MeldeTia.Tools;

public class ReferencedNodeQuotingOptions : IQuoteFormatter
{
	public OptionLabel ImportLabel;
	public OptionLabel ParentLabel;

	/// <summary>
	/// With no node, or a node without a primary name, ParentLabel keeps its default null text and
	/// icon.
	/// </summary>
	public ReferencedNodeQuotingOptions(string importText, GeneralizedSymbolType importIcon, ISemanticOutlineNode node = null)
	{
		var parentName = node?.Name.PrimaryName;
		if (parentName != null)
		{
			// OptionLabel is a struct held in a field, so these assignments change the field
			// itself.
			ParentLabel.Text = parentName;
			ParentLabel.Icon = node.Icon;
		}

		ImportLabel.Text = importText;
		ImportLabel.Icon = importIcon;
	}

	public IModeSource Format(ReferencedNodeQuotingMode mode, bool unused)
	{
		return new QuotingModeConfigurator(this, mode);
	}

	private class QuotingModeConfigurator : NotifyPropertyChangedImpl, ISimplePrimaryScopeConfigurator, IModeSource
	{
		private readonly ReferencedNodeQuotingOptions _Owner;
		private bool _IncludeImportStatements;
		private bool _IncludeParent;

		public QuotingModeConfigurator(ReferencedNodeQuotingOptions owner, ReferencedNodeQuotingMode mode)
		{
			_Owner = owner;
			var full = mode as ReferencedNodeQuotingMode.Full;
			// Any mode other than Full leaves both options false.
			if (full != null)
			{
				_IncludeImportStatements = full.Parameters.IncludeImportStatements;
				// IncludeParent is stored as IncludeCondensedSiblings, here and in GetQuotingMode.
				_IncludeParent           = full.Parameters.IncludeCondensedSiblings;
			}
		}

		public bool IncludeImportStatements
		{
			get => _IncludeImportStatements;
			set
			{
				_IncludeImportStatements = value;
				OnPropertyChanged("IncludeImportStatements");
			}
		}

		public string IncludeImportStatementsText => _Owner.ImportLabel.Text;
		public object IncludeImportStatementsIcon => _Owner.ImportLabel.Icon;

		public bool IncludeParent
		{
			get => _IncludeParent;
			set
			{
				_IncludeParent = value;
				OnPropertyChanged("IncludeParent");
			}
		}

		public string IncludeParentText => _Owner.ParentLabel.Text;
		public object IncludeParentIcon => _Owner.ParentLabel.Icon;

		/// <summary>
		/// Always builds a Full mode, whatever mode the configurator started from.
		/// </summary>
		public ReferencedNodeQuotingMode GetQuotingMode()
		{
			return new ReferencedNodeQuotingMode.Full
			{
				Parameters = new FullQuotingModeParameters
				{
					IncludeImportStatements  = IncludeImportStatements,
					IncludeCondensedSiblings = IncludeParent,
				}
			};
		}
	}

	public struct OptionLabel
	{
		public string Text;
		public object Icon;
	}
}
