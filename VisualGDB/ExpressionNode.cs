/*
 * Turns a debugger expression into a displayable tree node. The constructor fixes the expression's
 * full name, and CreateNode picks flags, an icon and optional detail views from the expression's
 * kind and its value. The nested ValueDescriptor holds the value and flags for formatting and
 * comparison. TextViewDetail and BytesViewDetail load text or memory on demand through the owning
 * node. Build constructs a node and converts it in a single call.
 */
using MeldeTia.BinaryFiles;
using System;
using System.Collections.Generic;
using VisualGDBExpressions;
using ZalmeZa.Debugging;

class ExpressionNode : IExpressionObject
{
	public readonly IExpression Expression;
	public readonly ExpressionEvaluatorStateProvider Evaluator;
	public readonly ExpressionNode Parent;
	public readonly string FullName;

	public ExpressionNode(IExpression exp, ExpressionEvaluatorStateProvider evaluator, ExpressionNode parent)
	{
		Expression = exp;
		Evaluator = evaluator;
		Parent = parent;
		// A root node has a null Parent, so the builder then receives a null parent name and a
		// null parent expression.
		FullName = exp.TryGetFullName() ?? ExpressionNameBuilder.BuildFullName(Parent?.FullName, exp.ShortName, Parent?.Expression);
	}

	public IExpressionValue CreateNode()
	{
		// Every node starts as settable; the checks below only add flags.
		var flags = FormattableKnownValueFlags.Settable;
		if (Expression.Children?.ChildrenAvailable ?? false)
			flags |= FormattableKnownValueFlags.Expandable;

		var info = new List<ExpressionEvaluatorDetail>();
		// An expression with a context pointer gets ChangesMemory plus the address-formatting
		// detail. Other arrays, except character arrays, get ChangesMemory alone.
		if (Expression is IExpressionWithExtendedInformation eei && eei.ContainsContextPointer())
		{
			flags |= FormattableKnownValueFlags.ChangesMemory;
			info.Add(new VisualGDBExpressions.ExpressionEvaluatorDetailTypes.AddressFormatting());
		}
		else if (Expression.IsArray && !Expression.IsCharacterArray)
			flags |= FormattableKnownValueFlags.ChangesMemory;

		var icon = ZalmeZa.Tools.GeneralizedSymbolType.VGDBFunctionOrVariable;
		if (Expression.DataOrCode == DataOrCode.Code || Expression.DataOrCode == DataOrCode.CodePointer)
			icon = ZalmeZa.Tools.GeneralizedSymbolType.VGDBMethod;

		// CodePointer shares the method icon with Code, but only Code is marked as having no data
		// value.
		if (Expression.DataOrCode == DataOrCode.Code)
			flags |= FormattableKnownValueFlags.NoDataValue;

		var val = Expression.Value;

		// A character array that arrives as a composite is re-read as a pointer to its first
		// element. For example, FullName "buf" gives "&((buf)[0])", evaluated as char *.
		if (val is ExpressionValue.Composite && Expression.IsCharacterArray)
		{
			try
			{
				var precomputedPtr = string.Format("&(({0})[0])", FullName);
				// If the evaluation returns null or throws, the original composite value is kept.
				val = Evaluator.EvaluateExpression(precomputedPtr, "char *") ?? val;
			}
			catch { }
		}

		// The text view goes first in the detail list. The bytes view is added only when there is
		// no raw string and the value, possibly re-read above, is a pointer.
		if (Expression.HasRawStringValue)
			info.Insert(0, new TextViewDetail(this, val));
		else if (val is ExpressionValue.Integral integral && integral.IsPointer)
			info.Add(new BytesViewDetail(this, val));

		return new ExpressionValueNode(this, Expression.ShortName, ValueDescriptor.Create(val, flags, icon, info.ToArray()), FullName);
	}

	internal static IExpressionValue Build(IExpression exp, ExpressionEvaluatorStateProvider evaluator, ExpressionNode parent)
	{
		return new ExpressionNode(exp, evaluator, parent).CreateNode();
	}

	internal ulong? EvaluateAddress(IRunToCursorHost host)
	{
		// Takes the address of the whole expression as void *. A result that is not integral
		// yields null.
		var pointer = Evaluator.EvaluateExpression("&(" + FullName + ")", "void *");
		if (pointer is ExpressionValue.Integral locPtr)
			return locPtr.Value;

		return null;
	}

	private class ValueDescriptor : IGeneralFormattableData, IScalarValueProvider
	{
		public readonly ExpressionValue Source;
		private readonly FormattableKnownValueFlags _flags;
		private readonly System.Enum _icon;
		private readonly ExpressionEvaluatorDetail[] _details;

		public FormattableKnownValueFlags Flags => _flags;
		public Enum Icon => _icon;
		public ExpressionEvaluatorDetail[] AvailableDetails => _details;

		public ScalarValue GetScalarValue(out string suffix)
		{
			// Only integral values supply a suffix, so floating-point values leave it null.
			suffix = (Source as ExpressionValue.Integral)?.Suffix;
			if (Source is ExpressionValue.FloatingPoint fp)
				return ScalarValue.CreateFloatingPoint(fp.ParsedValue);
			var integral = Source as ExpressionValue.Integral;
			if (integral != null)
				return ScalarValue.CreateIntegral(integral.Value, integral.SizeInBits, integral.IsSigned, integral.IsPointer);
			return null;
		}

		public ValueDescriptor(ExpressionValue value, FormattableKnownValueFlags flags, Enum icon, ExpressionEvaluatorDetail[] details)
		{
			Source = value;
			_flags = flags;
			_icon = icon;
			_details = details;

			// A composite value always gains HasChildren, whatever flags the caller passed.
			if (value is ExpressionValue.Composite)
				_flags = Flags | FormattableKnownValueFlags.HasChildren;
		}

		public static ValueDescriptor Create(ExpressionValue value, FormattableKnownValueFlags flags, Enum icon, ExpressionEvaluatorDetail[] details)
		{
			return new ValueDescriptor(value, flags, icon, details);
		}

		public string Format(PortableValueFormattingOptions options)
		{
			// The secondary-radix switch is on whenever SecondaryRadix is anything other than
			// Invalid.
			return Source?.ToString(new ValueFormattingOptions(options.PrimaryRadix, options.Unescape8BitCharacters, options.SecondaryRadix != PortableValueRadix.Invalid, options.GroupSeparator) { SecondaryRadix = options.SecondaryRadix });
		}

		public bool IsSameValue(IGeneralFormattableData other)
		{
			// Two descriptors count as equal when their values' default string forms match.
			return other is ValueDescriptor f && f.Source.ToString() == Source.ToString();
		}
	}

	public class TextViewDetail : TextExpressionEvaluatorDetail, IClickableExpressionEvaluatorDetailAction<string>, ExpressionEvaluatorDetail
	{
		public readonly ExpressionValue RawValue;
		private ExpressionNode _node;

		public TextViewDetail(ExpressionNode node, ExpressionValue rawValue)
		{
			_node = node;
			RawValue = rawValue;
		}

		public string Label => "View as Text";

		public string Load(IRunToCursorHost host)
		{
			// The expression itself renders the text from the value captured when the node was
			// built.
			return _node.Expression.GetRawStringValue(RawValue);
		}
	}

	public class BytesViewDetail : MemoryExpressionEvaluatorDetail, IClickableExpressionEvaluatorDetailAction<HexEditControlWrapper.SafeMemoryMappedFile>, ExpressionEvaluatorDetail
	{
		private ExpressionNode _node;
		private readonly ExpressionValue _result;

		public BytesViewDetail(ExpressionNode node, ExpressionValue result)
		{
			_node = node;
			_result = result;
		}

		public string Label => "View as Bytes";

		public HexEditControlWrapper.SafeMemoryMappedFile Load(IRunToCursorHost host)
		{
			// A pointer value is mapped at the address it holds. Otherwise the node's own address
			// is evaluated, and that result may be null.
			if (_result is ExpressionValue.Integral integral && integral.IsPointer)
				return new MeldeTia.BinaryFiles.MemoryRange(integral.Value);

			return MeldeTia.BinaryFiles.MemoryRange.TryCreateMemoryMap(_node.EvaluateAddress(host));
		}
	}
}
