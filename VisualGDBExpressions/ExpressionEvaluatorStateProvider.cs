using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VisualGDBExtensibility;

namespace VisualGDBExpressions
{
	public enum DataOrCode
	{
		Data,
		Code,
		CodePointer,
	}

	public interface IExpression
	{
		string ShortName { get; }
		string Type { get; }
		ulong Size { get; }
		ExpressionValue Value { get; }
		IExpressionChildProvider Children { get; }
		bool IsArray { get; }
		bool IsCharacterArray { get; }
		DataOrCode DataOrCode { get; }
		bool HasRawStringValue { get; }
		string TryGetFullName();
		string GetRawStringValue(ExpressionValue value);
		bool TrySetValue(string value, out string error);
	}

	public interface IExpressionWithExtendedInformation : IExpression
	{
		bool ContainsContextPointer();
	}

	public interface IExpressionChildProvider
	{
		bool ChildrenAvailable { get; }
		int QueryChildrenCount(out ExpressionChildRange firstRange);
		ExpressionChildRange QueryChildren(int firstChild, int count);
	}

	public class ExpressionChildRange
	{
		public readonly int FirstChildIndex;
		public readonly List<IExpression> Children;

		public ExpressionChildRange(int firstChildIndex, List<IExpression> children)
		{
			FirstChildIndex = firstChildIndex;
			Children = children;
		}
	}

	/// <summary>
	/// Evaluates expressions in one stack frame. Expressions are gdb variable objects, so their
	/// children are listed and their values assigned by gdb.
	/// </summary>
	public class ExpressionEvaluatorStateProvider
	{
		internal readonly GdbProcess Process;
		readonly int _Thread;
		readonly int _Frame;
		readonly Dictionary<string, int> _TypeSizes = new Dictionary<string, int>();

		public ExpressionEvaluatorStateProvider(GdbProcess process, IStackFrame frame)
		{
			Process = process;
			_Thread = (frame as GdbStackFrame)?.ThreadNumber ?? -1;
			_Frame = frame?.Level ?? -1;
		}

		internal string Context => GdbCommandRunner.FormatContext(_Thread, _Frame);

		/// <summary>
		/// Creates a variable object for the text; null when gdb cannot evaluate it.
		/// </summary>
		public IExpression CreateExpression(string text, int radix, string type, string name)
		{
			if (!Process.TryRunCommand("-var-create" + Context + " - * " + GdbCommandRunner.Quote(type == null ? text : "(" + type + ")(" + text + ")"), out MIRecord result))
				return null;
			return new GdbExpression(this, name ?? text, result.Results, true);
		}

		/// <summary>
		/// The value of an expression cast to a type, or null when gdb cannot evaluate it.
		/// </summary>
		public ExpressionValue EvaluateExpression(string expression, string type)
		{
			if (!Process.TryRunCommand("-data-evaluate-expression" + Context + " " + GdbCommandRunner.Quote("(" + type + ")(" + expression + ")"), out MIRecord result))
				return null;
			return ExpressionValue.Parse(result.Results.GetString("value"), type, GetTypeSize(type));
		}

		/// <summary>
		/// gdb's list of convenience variables ("$name = value" a line), at most maxCount lines.
		/// </summary>
		public string ListConvenienceVariables(int maxCount)
		{
			string[] lines = Process.RunConsoleCommand("show convenience", _Thread, _Frame).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length > maxCount)
				Array.Resize(ref lines, maxCount);
			return string.Join("\n", lines);
		}

		public void SetConvenienceVariable(string name, string value)
		{
			Process.RunCommand("-data-evaluate-expression" + Context + " " + GdbCommandRunner.Quote(name + " = " + value));
		}

		internal int GetTypeSize(string type)
		{
			if (string.IsNullOrEmpty(type))
				return 0;
			lock (_TypeSizes)
			{
				if (_TypeSizes.TryGetValue(type, out int size))
					return size;
			}
			int result = Process.TryEvaluateULong("sizeof(" + type + ")", out ulong value, _Thread, _Frame) ? (int)value : 0;
			lock (_TypeSizes)
				_TypeSizes[type] = result;
			return result;
		}
	}

	class GdbExpression : IExpression, IExpressionChildProvider
	{
		readonly ExpressionEvaluatorStateProvider _Context;
		readonly string _VarName;
		readonly string _ShortName;
		readonly string _Type;
		readonly int _ChildCount;
		readonly bool _IsRoot;
		string _Value;
		ExpressionValue _Parsed;

		internal GdbExpression(ExpressionEvaluatorStateProvider context, string shortName, MIValue.Tuple info, bool isRoot)
		{
			_Context = context;
			_VarName = info.GetString("name");
			_ShortName = shortName;
			_Type = info.GetString("type") ?? "";
			_Value = info.GetString("value");
			_ChildCount = info.GetInt("numchild", 0);
			_IsRoot = isRoot;
		}

		public string ShortName => _ShortName;
		public string Type => _Type;
		public IExpressionChildProvider Children => this;
		public bool ChildrenAvailable => _ChildCount > 0;
		public bool IsArray => _Type.EndsWith("]");
		public bool IsCharacterArray => IsArray && IsCharType(_Type.Substring(0, _Type.LastIndexOf('[')));
		public bool HasRawStringValue => IsCharacterArray || (_Type.EndsWith("*") && IsCharType(_Type.Substring(0, _Type.Length - 1)));

		static bool IsCharType(string type)
		{
			type = type.Replace("const", "").Replace("volatile", "").Trim();
			return type == "char" || type == "signed char" || type == "unsigned char";
		}

		public DataOrCode DataOrCode
		{
			get
			{
				if (_Type.Contains("(*)"))
					return DataOrCode.CodePointer;
				if (_Type.EndsWith(")"))
					return DataOrCode.Code;
				return DataOrCode.Data;
			}
		}

		public ulong Size => (ulong)_Context.GetTypeSize(_Type);

		public ExpressionValue Value
		{
			get
			{
				if (_Parsed == null)
					_Parsed = ExpressionValue.Parse(_Value, _Type, _Context.GetTypeSize(_Type));
				return _Parsed;
			}
		}

		public string TryGetFullName()
		{
			if (_IsRoot)
				return _ShortName;
			if (_Context.Process.TryRunCommand("-var-info-path-expression " + _VarName, out MIRecord result))
				return result.Results.GetString("path_expr");
			return null;
		}

		/// <summary>
		/// The first quoted string of a char pointer or array value, unescaped.
		/// </summary>
		public string GetRawStringValue(ExpressionValue value)
		{
			string text = value?.ToString() ?? _Value ?? "";
			int start = text.IndexOf('"');
			if (start < 0)
				return null;
			StringBuilder result = new StringBuilder();
			for (int i = start + 1; i < text.Length && text[i] != '"'; i++)
			{
				if (text[i] == '\\' && i + 1 < text.Length)
				{
					char c = text[++i];
					if (c >= '0' && c <= '7')
					{
						int code = 0;
						for (int n = 0; n < 3 && i < text.Length && text[i] >= '0' && text[i] <= '7'; n++)
							code = code * 8 + (text[i++] - '0');
						i--;
						result.Append((char)code);
					}
					else
						result.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c);
				}
				else
					result.Append(text[i]);
			}
			return result.ToString();
		}

		public bool TrySetValue(string value, out string error)
		{
			if (_Context.Process.TryRunCommand("-var-assign " + _VarName + " " + GdbCommandRunner.Quote(value), out MIRecord result))
			{
				_Value = result.Results.GetString("value");
				_Parsed = null;
				error = null;
				return true;
			}
			error = result?.ErrorMessage;
			return false;
		}

		public int QueryChildrenCount(out ExpressionChildRange firstRange)
		{
			firstRange = null;
			return _ChildCount;
		}

		public ExpressionChildRange QueryChildren(int firstChild, int count)
		{
			if (!_Context.Process.TryRunCommand(string.Format("-var-list-children --all-values {0} {1} {2}", _VarName, firstChild, firstChild + count), out MIRecord result))
				return null;
			List<IExpression> children = new List<IExpression>();
			foreach (MIValue.Tuple child in result.Results.GetList("children")?.Items ?? new List<MIValue>())
				children.Add(new GdbExpression(_Context, child.GetString("exp"), child, false));
			return new ExpressionChildRange(firstChild, children);
		}
	}

	public static class PortableValueRadix
	{
		public const int Invalid = 0;
	}

	public class ValueFormattingOptions
	{
		public readonly int PrimaryRadix;
		public readonly bool Unescape8BitCharacters;
		public readonly bool ShowSecondaryRadix;
		public readonly string GroupSeparator;
		public int SecondaryRadix;

		public ValueFormattingOptions(int primaryRadix, bool unescape8BitCharacters, bool showSecondaryRadix, string groupSeparator)
		{
			PrimaryRadix = primaryRadix;
			Unescape8BitCharacters = unescape8BitCharacters;
			ShowSecondaryRadix = showSecondaryRadix;
			GroupSeparator = groupSeparator;
		}
	}

	/// <summary>
	/// A value as gdb printed it, with integers, pointers and floating-point numbers parsed.
	/// </summary>
	public class ExpressionValue
	{
		public readonly string Text;

		public ExpressionValue(string text)
		{
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}

		public virtual string ToString(ValueFormattingOptions options)
		{
			return Text;
		}

		public class Composite : ExpressionValue
		{
			public Composite(string text)
				: base(text)
			{
			}
		}

		public class FloatingPoint : ExpressionValue
		{
			public readonly double ParsedValue;

			public FloatingPoint(string text, double value)
				: base(text)
			{
				ParsedValue = value;
			}
		}

		public class Integral : ExpressionValue
		{
			public readonly ulong Value;
			public readonly int SizeInBits;
			public readonly bool IsSigned;
			public readonly bool IsPointer;
			public readonly string Suffix;

			public Integral(string text, ulong value, int sizeInBits, bool isSigned, bool isPointer, string suffix)
				: base(text)
			{
				Value = value;
				SizeInBits = sizeInBits;
				IsSigned = isSigned;
				IsPointer = isPointer;
				Suffix = suffix;
			}

			public override string ToString(ValueFormattingOptions options)
			{
				if (options == null || options.PrimaryRadix == 0 || IsPointer)
					return Text;
				string text = Format(options.PrimaryRadix, options.GroupSeparator);
				if (options.ShowSecondaryRadix && options.SecondaryRadix != 0 && options.SecondaryRadix != options.PrimaryRadix)
					text += " (" + Format(options.SecondaryRadix, options.GroupSeparator) + ")";
				return text + Suffix;
			}

			string Format(int radix, string separator)
			{
				ulong value = SizeInBits > 0 && SizeInBits < 64 ? Value & ((1UL << SizeInBits) - 1) : Value;
				if (radix == 10)
				{
					string digits;
					if (IsSigned && !IsPointer)
					{
						long signed = SizeInBits > 0 && SizeInBits < 64 && (value & (1UL << (SizeInBits - 1))) != 0 ? (long)(value | ~((1UL << SizeInBits) - 1)) : (long)value;
						digits = Group(Math.Abs(signed).ToString(CultureInfo.InvariantCulture), 3, separator);
						return signed < 0 ? "-" + digits : digits;
					}
					return Group(value.ToString(CultureInfo.InvariantCulture), 3, separator);
				}
				string prefix = radix == 16 ? "0x" : radix == 8 ? "0" : radix == 2 ? "0b" : "";
				return prefix + Group(Convert.ToString((long)value, radix), radix == 16 ? 4 : radix == 2 ? 8 : 3, separator);
			}

			static string Group(string digits, int size, string separator)
			{
				if (string.IsNullOrEmpty(separator))
					return digits;
				StringBuilder result = new StringBuilder();
				for (int i = 0; i < digits.Length; i++)
				{
					if (i > 0 && (digits.Length - i) % size == 0)
						result.Append(separator);
					result.Append(digits[i]);
				}
				return result.ToString();
			}
		}

		static readonly string[] UnsignedTypes = { "unsigned", "bool", "_Bool", "uint", "size_t" };

		/// <summary>
		/// Reads gdb's text of a value of the given type ("42", "0x4011a6 &lt;main&gt;",
		/// "97 'a'", "{x = 1, y = 2}", "1.5").
		/// </summary>
		public static ExpressionValue Parse(string text, string type, int size)
		{
			if (text == null)
				return null;
			type = (type ?? "").Trim();
			if (text.StartsWith("{") || text.StartsWith("["))
				return new Composite(text);
			string first = text;
			string suffix = "";
			int space = text.IndexOf(' ');
			if (space > 0)
			{
				first = text.Substring(0, space);
				suffix = text.Substring(space);
			}
			bool isPointer = type.EndsWith("*") || type.Contains("(*)");
			if (!isPointer && (type.Contains("float") || type.Contains("double")))
			{
				if (double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
					return new FloatingPoint(text, number);
				return new ExpressionValue(text);
			}
			if (MIValue.TryParseULong(first, out ulong value) && (first.StartsWith("0x") || first.StartsWith("-") || char.IsDigit(first[0])))
			{
				bool isSigned = !isPointer && Array.FindIndex(UnsignedTypes, t => type.Contains(t)) < 0;
				return new Integral(text, value, size * 8, isSigned, isPointer, suffix);
			}
			if (text.StartsWith("0x") && isPointer)
				return new Integral(text, 0, size * 8, false, true, suffix);
			return new ExpressionValue(text);
		}
	}
}
