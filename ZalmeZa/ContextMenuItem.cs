/*
 * A value type for one context-menu entry, with value equality over its text, handler delegate,
 * icon and checked flag. Equals, GetHashCode and the AreEqual helpers use the same four members
 * with default comparers, so equal items hash alike; Deconstruct unpacks them in constructor
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public struct ContextMenuItem : IEquatable<ContextMenuItem>
{
	public ContextMenuItem(string text, Action handler, Enum icon = null, bool isChecked = false)
	{
		Text = text;
		Handler = handler;
		Icon = icon;
		IsChecked = isChecked;
	}
	public string Text { get; set; }
	public Action Handler { get; set; }
	public Enum Icon { get; set; }
	public bool IsChecked { get; set; }

	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("ContextMenuItemSummary");
		sb.Append(" { ");
		// PrintMembers returns true, so the output reads like "ContextMenuItemSummary { Text =
		// Open, Handler = System.Action, Icon = , IsChecked = False }", with a null member
		// printing as nothing.
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}
	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Text = ");
		builder.Append(Text);
		builder.Append(", Handler = ");
		builder.Append(Handler);
		builder.Append(", Icon = ");
		builder.Append(Icon);
		builder.Append(", IsChecked = ");
		builder.Append(IsChecked.ToString());
		return true;
	}

	public static bool AreNotEqual(ContextMenuItem left, ContextMenuItem right)
	{
		return !AreEqual(left, right);
	}

	public static bool AreEqual(ContextMenuItem left, ContextMenuItem right)
	{
		return left.Equals(right);
	}

	public override int GetHashCode()
	{
		// Each member hash is folded in with the multiplier -1521134295; a null Text, Handler or
		// Icon contributes 0.
		return (((EqualityComparer<string>.Default.GetHashCode(Text) * -1521134295 + EqualityComparer<Action>.Default.GetHashCode(Handler)) * -1521134295 + EqualityComparer<Enum>.Default.GetHashCode(Icon)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsChecked));
	}

	public override bool Equals(object obj)
	{
		return obj is ContextMenuItem && Equals((ContextMenuItem)obj);
	}

	public bool Equals(ContextMenuItem other)
	{
		// Handlers match under delegate equality, that is when they refer to the same method and
		// target.
		return EqualityComparer<string>.Default.Equals(Text, other.Text) &&
			   EqualityComparer<Action>.Default.Equals(Handler, other.Handler) &&
			   EqualityComparer<Enum>.Default.Equals(Icon, other.Icon) &&
			   EqualityComparer<bool>.Default.Equals(IsChecked, other.IsChecked);
	}

	public void Deconstruct(out string text, out Action handler, out Enum icon, out bool isChecked)
	{
		text = Text;
		handler = Handler;
		icon = Icon;
		isChecked = IsChecked;
	}
}
