using System;
using ZalmeZa.Debugging;

namespace VisualGDBExpressions
{
	/// <summary>
	/// An expression as the debugger front end holds it; the evaluator that made it takes it back.
	/// </summary>
	public interface IExpressionObject
	{
	}

	public interface IExpressionValue
	{
		IExpressionObject Expression { get; }
		string Name { get; }
		IGeneralFormattableData Value { get; }
		string FullName { get; }
	}

	public class ExpressionValueNode : IExpressionValue
	{
		public ExpressionValueNode(IExpressionObject expression, string name, IGeneralFormattableData value, string fullName)
		{
			Expression = expression;
			Name = name;
			Value = value;
			FullName = fullName;
		}

		public IExpressionObject Expression { get; }
		public string Name { get; }
		public IGeneralFormattableData Value { get; }
		public string FullName { get; }
	}

	[Flags]
	public enum FormattableKnownValueFlags
	{
		None = 0,
		Settable = 1,
		Expandable = 2,
		HasChildren = 4,
		ChangesMemory = 8,
		NoDataValue = 16,
	}

	/// <summary>
	/// A value that the front end formats with its own radix and separator settings.
	/// </summary>
	public interface IGeneralFormattableData
	{
		FormattableKnownValueFlags Flags { get; }
		Enum Icon { get; }
		ExpressionEvaluatorDetail[] AvailableDetails { get; }
		string Format(PortableValueFormattingOptions options);
		bool IsSameValue(IGeneralFormattableData other);
	}

	/// <summary>
	/// An extra view of an expression's value that the front end offers.
	/// </summary>
	public interface ExpressionEvaluatorDetail
	{
	}

	public interface TextExpressionEvaluatorDetail : ExpressionEvaluatorDetail
	{
	}

	public interface MemoryExpressionEvaluatorDetail : ExpressionEvaluatorDetail
	{
	}

	public interface IClickableExpressionEvaluatorDetailAction<T>
	{
		string Label { get; }
		T Load(IRunToCursorHost host);
	}

	public static class ExpressionEvaluatorDetailTypes
	{
		/// <summary>
		/// Shows the value as an address with its symbol.
		/// </summary>
		public class AddressFormatting : ExpressionEvaluatorDetail
		{
		}
	}

	/// <summary>
	/// What a detail is loaded for; requests of the debugger front end are such hosts.
	/// </summary>
	public interface IRunToCursorHost
	{
	}

	public static class ExpressionNameBuilder
	{
		/// <summary>
		/// The C expression of a child from its parent's: parent[i] for an array element, *parent or
		/// parent->member through a pointer, parent.member otherwise.
		/// </summary>
		public static string BuildFullName(string parentFullName, string shortName, IExpression parent)
		{
			if (parentFullName == null || parent == null)
				return shortName;
			if (parent.IsArray)
				return "(" + parentFullName + ")[" + shortName + "]";
			if (parent.Type.TrimEnd().EndsWith("*"))
				return shortName.StartsWith("*") ? "*(" + parentFullName + ")" : "(" + parentFullName + ")->" + shortName;
			return "(" + parentFullName + ")." + shortName;
		}
	}
}
