/*
 * Serves as a completion row built from one text and an enum value. Display and insertion text
 * start equal, and rank, flags, category mask and description key are settable afterwards for
 * CompletionSet to sort and filter on. Its description panel comes from the description key alone.
 */
using System;
using ZalmeZa.Tools;

public class EnumCompletionItem : IRecordInfo
{
	private string displayText;
	private string insertionText;
	private EnumValue kind;
	private MatchFlags flags;
	private int rank;
	private uint categoryMask;
	private string descriptionKey;
	public EnumCompletionItem(string text, Enum value)
	{
		// Both texts start as the given text, so inserting the item writes exactly what is shown.
		DisplayText = InsertionText = text;
		Kind = new EnumValue(value);
	}
	
	public string DisplayText
	{
		get
		{
			return displayText;
		}
		set
		{
			displayText = value;
		}
	}
	
	public string InsertionText
	{
		get
		{
			return insertionText;
		}
		set
		{
			insertionText = value;
		}
	}
	
	public EnumValue Kind
	{
		get
		{
			return kind;
		}
		set
		{
			kind = value;
		}
	}
	
	public MatchFlags Flags
	{
		get
		{
			return flags;
		}
		set
		{
			flags = value;
		}
	}
	
	public int Rank
	{
		get
		{
			return rank;
		}
		set
		{
			rank = value;
		}
	}
	
	public uint CategoryMask
	{
		get
		{
			return categoryMask;
		}
		set
		{
			categoryMask = value;
		}
	}
	
	public string DescriptionKey
	{
		get
		{
			return descriptionKey;
		}
		set
		{
			descriptionKey = value;
		}
	}
	
	/// <summary>
	/// The host is not used; an empty or missing description key gives no panel.
	/// </summary>
	public virtual IInfoPanel CreateDescription(ParserHost host)
	{
		return CompletionAction.CreateOrNull(DescriptionKey);
	}
	
	public override string ToString()
	{
		return DisplayText;
	}
}
