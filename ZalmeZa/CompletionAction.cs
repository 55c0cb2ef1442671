/*
 * Serves as an info panel with a fixed title and settable subtitle and details; CreateOrNull gives
 * no panel at all for an empty or missing title.
 */
using System.Windows.Controls;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

public class CompletionAction : IInfoPanel
{
	private readonly string title;
	private string subtitle;
	private string details;
	
	public CompletionAction(string title)
	{
		this.title = title;
	}
	
	public string Title => title;
	
	public string Subtitle
	{
		get
		{
			return subtitle;
		}
		set
		{
			subtitle = value;
		}
	}
	
	public string Details
	{
		get
		{
			return details;
		}
		set
		{
			details = value;
		}
	}
	
	public static IInfoPanel CreateOrNull(string title)
	{
		if (title.IsNullOrEmpty())
		{
			return null;
		}
		
		return new CompletionAction(title);
	}
	
	/// <summary>
	/// Nothing is held that needs releasing, so closing does nothing.
	/// </summary>
	public void Close()
	{
	}
}
