/*
 * Presents a labelled tree node whose Refresh runs the action supplied at construction; Children
 * stays null when no child array is passed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

public class ActionCommand : ITreeItem
{
	private readonly string label;
	private object tag;
	private readonly ITreeItem[] children;
	private readonly Action action;
	
	public string Label => label;
	
	public object Tag
	{
		get
		{
			return tag;
		}
		set
		{
			tag = value;
		}
	}
	
	public ITreeItem[] Children => children;
	
	public ActionCommand(string label, Action action, ITreeItem[] children = null)
	{
		this.label = label;
		this.children = children;
		this.action = action;
	}
	
	/// <summary>
	/// Runs the stored delegate each time it is called.
	/// </summary>
	public void Refresh()
	{
		action();
	}
}
