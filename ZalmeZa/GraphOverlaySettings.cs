/*
 * A value-type bundle of three settings sources that is passed to graph bindings. Equality,
 * hashing, ToString and deconstruction each read the three fields in the same order, so a new
 * field must be added to all of them. Each field is compared through EqualityComparer.Default,
 * which calls the held object's own Equals and treats two nulls as equal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalmeZa.Debugging;

/// <summary>
/// Because this is a struct, default(GraphOverlaySettings) holds three nulls, and the members below
/// accept that state.
/// </summary>
public struct GraphOverlaySettings : IEquatable<GraphOverlaySettings>
{
	IObservableValue<DebuggerExpressionSettings> _ExpressionSettings;
	IEditableValue<DebuggerExpressionPreferences> _ExpressionPreferences;
	IEditableValue<DebuggerGraphPreferences> _GraphPreferences;

	public GraphOverlaySettings(IObservableValue<DebuggerExpressionSettings> expressionSettings, IEditableValue<DebuggerExpressionPreferences> expressionPreferences, IEditableValue<DebuggerGraphPreferences> graphPreferences)
	{
		_ExpressionSettings = expressionSettings;
		_ExpressionPreferences = expressionPreferences;
		_GraphPreferences = graphPreferences;
	}

	public IObservableValue<DebuggerExpressionSettings> ExpressionSettings
	{
		get => _ExpressionSettings;
		set => _ExpressionSettings = value;
	}

	public IEditableValue<DebuggerExpressionPreferences> ExpressionPreferences
	{
		get => _ExpressionPreferences;
		set => _ExpressionPreferences = value;
	}

	public IEditableValue<DebuggerGraphPreferences> GraphPreferences
	{
		get => _GraphPreferences;
		set => _GraphPreferences = value;
	}

	public override string ToString()
	{
		var builder = new StringBuilder("GraphOverlaySettings { ");
		// StringBuilder.Append(object) writes nothing for a null field, so an empty slot prints as
		// "Settings = ,".
		builder.Append("Settings = ").Append(ExpressionSettings);
		builder.Append(", Preferences = ").Append(ExpressionPreferences);
		builder.Append(", GraphPreferences = ").Append(GraphPreferences);
		builder.Append(" }");
		return builder.ToString();
	}

	public static bool operator !=(GraphOverlaySettings left, GraphOverlaySettings right) => !(left == right);

	/// <summary>
	/// Both operators go through Equals, which keeps ==, != and Equals consistent.
	/// </summary>
	public static bool operator ==(GraphOverlaySettings left, GraphOverlaySettings right) => left.Equals(right);

	public override int GetHashCode()
	{
		// With field hashes a, b and c, the result is (a*k + b)*k + c, where k is -1521134295. A
		// null field contributes 0.
		return (EqualityComparer<IObservableValue<DebuggerExpressionSettings>>.Default.GetHashCode(_ExpressionSettings) * -1521134295
				+ EqualityComparer<IEditableValue<DebuggerExpressionPreferences>>.Default.GetHashCode(_ExpressionPreferences)) * -1521134295
				+ EqualityComparer<IEditableValue<DebuggerGraphPreferences>>.Default.GetHashCode(_GraphPreferences);
	}

	/// <summary>
	/// Null or a boxed value of another type gives false. A boxed GraphOverlaySettings is unboxed
	/// and compared field by field.
	/// </summary>
	public override bool Equals(object obj) => obj is GraphOverlaySettings && Equals((GraphOverlaySettings)obj);

	public bool Equals(GraphOverlaySettings other)
	{
		return EqualityComparer<IObservableValue<DebuggerExpressionSettings>>.Default.Equals(_ExpressionSettings, other._ExpressionSettings)
			&& EqualityComparer<IEditableValue<DebuggerExpressionPreferences>>.Default.Equals(_ExpressionPreferences, other._ExpressionPreferences)
			&& EqualityComparer<IEditableValue<DebuggerGraphPreferences>>.Default.Equals(_GraphPreferences, other._GraphPreferences);
	}

	/// <summary>
	/// Enables syntax such as var (settings, prefs, graphPrefs) = overlay;.
	/// </summary>
	public void Deconstruct(out IObservableValue<DebuggerExpressionSettings> expressionSettings, out IEditableValue<DebuggerExpressionPreferences> expressionPreferences, out IEditableValue<DebuggerGraphPreferences> graphPreferences)
	{
		expressionSettings = ExpressionSettings;
		expressionPreferences = ExpressionPreferences;
		graphPreferences = GraphPreferences;
	}
}
