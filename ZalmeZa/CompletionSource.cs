/*
 * Holds completion rows for CompletionSet. One constructor copies any sequence into an array once;
 * the other maps each name to an EnumCompletionItem sharing one enum kind. IsComplete is settable,
 * and CompletionSet strips spaces from search text when it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class CompletionSource : IRowCollection
{
	private readonly IRecordInfo[] rows;
	private readonly bool isReadOnly;
	private bool isComplete;
	private readonly int capacity;
	private readonly IFormattedValue[] children;
	private readonly IFormattedValue first;
	
	public CompletionSource(IEnumerable<IRecordInfo> items)
	{
		rows = items.ToArray();
	}
	
	public CompletionSource(string[] names, Enum kind)
	{
		rows = names.ArraySelect(name => new EnumCompletionItem(name, kind));
	}
	
	public IRecordInfo[] Rows
	{
		get
		{
			return rows;
		}
	}
	
	public bool IsReadOnly
	{
		get
		{
			return isReadOnly;
		}
	}
	
	public bool IsComplete
	{
		get
		{
			return isComplete;
		}
		set
		{
			isComplete = value;
		}
	}
	
	public int Capacity
	{
		get
		{
			return capacity;
		}
	}
	
	public IFormattedValue[] Children
	{
		get
		{
			return children;
		}
	}
	
	public IFormattedValue First
	{
		get
		{
			return first;
		}
	}
}
