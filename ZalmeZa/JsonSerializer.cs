/*
 * JsonReader turns text into a JSONObject tree: CStyleTokenizer splits it into tokens, whitespace
 * and comments are filtered out, and ParseValue reads one value from a shared enumerator, handing
 * objects and arrays to the Dictionary and List parsers. JsonSerializer.Deserialize maps such a
 * tree onto a .NET type by reflection. Serialize walks an object's properties and fields and
 * writes the text through JsonWriter. The two attributes rename members or skip them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

public static class JsonReader
{
	///<summary>Decodes a JSON string</summary>
	public static ZalmeZa.FileFormats.JSONObject Parse(string json)
	{
		CStyleTokenizer.TokenType prevToken = CStyleTokenizer.TokenType.Whitespace;
		// Replacing each newline with one space keeps the text's length, so token positions still
		// index into json, which the parsers read characters from.
		var tokens = new CStyleTokenizer(null, null, false).Tokenize(json.Replace('\n', ' ').Replace('\r', ' '), ref prevToken, 0);
		if(tokens == null)
			return null;
		// Whitespace and comments separate values only; the parsers read the other tokens.
		using(var enumerator = tokens.Where(t => t.Type != CStyleTokenizer.TokenType.Whitespace && t.Type != CStyleTokenizer.TokenType.Comment).GetEnumerator())
		{
            // ParseValue expects its first token in Current, so the enumerator must be advanced
            // once before the call.
            enumerator.MoveNext();
            return ParseValue(enumerator, json);
        }
	}

	/// <summary>
	/// Dispatches on the current token's type and, for brackets and operators, on its first
	/// character in json, since tokens carry only positions. The scalar branches advance past their
	/// token, so the caller finds the next token in Current.
	/// </summary>
	internal static ZalmeZa.FileFormats.JSONObject ParseValue(IEnumerator<CStyleTokenizer.Token> tokens, string json)
	{
		if (tokens.Current.Type == CStyleTokenizer.TokenType.Bracket && json[tokens.Current.StartPosition] == '{')
			return ZalmeZa.FileFormats.JSONObject.Dictionary.Parse(tokens, json);
		else if (tokens.Current.Type == CStyleTokenizer.TokenType.Bracket && json[tokens.Current.StartPosition] == '[')
			return ZalmeZa.FileFormats.JSONObject.List.Parse(tokens, json);
		else if (tokens.Current.Type == CStyleTokenizer.TokenType.StringLiteral)
		{
			// A string literal token includes its quotes, which Unescape strips before decoding
			// escapes.
			var ret = new ZalmeZa.FileFormats.JSONObject.String() {Value = Unescape(json.Substring(tokens.Current.StartPosition, tokens.Current.Length))};
			tokens.MoveNext();				
			return ret;
		}
		else if (tokens.Current.Type == CStyleTokenizer.TokenType.Identifier)
		{
			var token = json.Substring(tokens.Current.StartPosition, tokens.Current.Length);

            ZalmeZa.FileFormats.JSONObject result;
			ulong ivalue;
			// Numbers arrive as identifier tokens: a leading digit with a decimal or 0x value
			// gives an Int, e.g. "0x1F" gives 31, while "1.5" fails here and falls through to the
			// float parse.
			if (char.IsDigit(token[0]) && TryParseUnsigned(token, out ivalue))
				result = new ZalmeZa.FileFormats.JSONObject.Int() { Value = (long)ivalue };
			else if (token == "true" || token == "false")
				result = new ZalmeZa.FileFormats.JSONObject.Bool() { Value = token == "true" };
		    else if (token == "null")
		        result = new ZalmeZa.FileFormats.JSONObject.Null();
			else
			{
				double fvalue;
				// Any token that is neither a number nor a keyword, such as an unquoted word, is
				// kept as a String of its raw text.
				if(double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out fvalue))
					result = new ZalmeZa.FileFormats.JSONObject.Float() {Value = fvalue};
				else
					result = new ZalmeZa.FileFormats.JSONObject.String() {Value = token};
			}

			tokens.MoveNext();
			return result;
		}
		else if (tokens.Current.Type == CStyleTokenizer.TokenType.Operator && json[tokens.Current.StartPosition] == '-')
		{
			// The minus is its own operator token, so the value after it is parsed and negated in
			// place: "-5" gives Int -5, and a minus before a string or list throws.
			tokens.MoveNext();
			var val = ParseValue(tokens, json);
			if (val is ZalmeZa.FileFormats.JSONObject.Int)
				(val as ZalmeZa.FileFormats.JSONObject.Int).Value = -(val as ZalmeZa.FileFormats.JSONObject.Int).Value;
			else if (val is ZalmeZa.FileFormats.JSONObject.Float)
				(val as ZalmeZa.FileFormats.JSONObject.Float).Value = -(val as ZalmeZa.FileFormats.JSONObject.Float).Value;
			else
				throw new WriterException("Cannot negate " + val);
			return val;
		}
		else
			throw new WriterException("Unexpected JSON element: " + json.Substring(tokens.Current.StartPosition, tokens.Current.Length) + " at position " + tokens.Current.StartPosition);
	}

	///<summary>Removes backslashes from a escaped JSON string</summary>
	public static string Unescape(string str)
	{
		// Text without surrounding double quotes is returned unchanged; otherwise the quotes are
		// stripped and Regex.Unescape decodes sequences such as \n and \".
		if (string.IsNullOrEmpty(str) || str[0] != '\"' || str[str.Length - 1] != '\"')
			return str;
		return Regex.Unescape(str.Substring(1, str.Length - 2));
	}

	///<summary>Adds backslashes to string to make it a valid JSON string</summary>
	public static string Escape(string str)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Capacity = str.Length + 9;
		stringBuilder.Append("\"");
		foreach (char c in str.ToCharArray())
		{
			switch (c)
			{
				case '\b':
					{
						stringBuilder.Append("\\b");
						// continue goes on to the next character, skipping the plain append at the
						// end of the loop body.
						continue;
					}
				case '\t':
					{
						stringBuilder.Append("\\t");
						continue;
					}
				case '\n':
					{
						stringBuilder.Append("\\n");
						continue;
					}
				case '\v':
					{
						// break leaves only the switch, so a vertical tab is appended unchanged
						// below.
						break;
					}
				case '\f':
					{
						stringBuilder.Append("\\f");
						continue;
					}
				case '\r':
					{
						stringBuilder.Append("\\r");
						continue;
					}
				case '\"':
					{
						stringBuilder.Append("\\\"");
						continue;
					}
				case '\\':
					{
						stringBuilder.Append("\\\\");
						continue;
					}
			}
			stringBuilder.Append(c);
		}
		stringBuilder.Append("\"");
		return stringBuilder.ToString();
	}

	public static bool TryParseUnsigned(string value, out ulong result)
	{
		if (value == null)
		{
			result = 0UL;
			return false;
		}

		// Only the text before the first space is parsed, so "12 ms" yields 12.
		var i = value.IndexOf(' ');
		if (i != -1)
			value = value.Substring(0, i);

		// A lowercase "0x" prefix selects hex, e.g. "0xff" gives 255; with "0X" the decimal parse
		// gets the whole text and fails.
		if (value.StartsWith("0x"))
			return ulong.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier, null, out result);
		return ulong.TryParse(value, out result);
	}

	///<summary>Parses JSON text. C++ style comments are allowed.</summary>
	public static ZalmeZa.FileFormats.JSONObject ParseLines(string path)
	{
		var tokenizer = new CStyleTokenizer(null, null, false);

		// The argument is split as text here, not opened as a file.
		var lines = path.Split(new char[] { '\r', '\n' });
        for (var i = 0; i < lines.Length; ++i)
        {
            var prevToken = CStyleTokenizer.TokenType.Whitespace;
            foreach (var token in tokenizer.Tokenize(lines[i], ref prevToken, 0))
            {
                // A "//" inside a string literal is not cut, because that token's text starts with
                // a quote.
                if (token.GetText(lines[i]).StartsWith("//"))
                {
                    lines[i] = lines[i].Substring(0, token.StartPosition);
                    break;
                }
            }
        }
		return Parse(string.Join("\n", lines));
	}
}

/// <summary>
/// On deserialization Name is a fallback key tried when the field's own name is missing; on
/// serialization, with ApplyAlias set, Name replaces the member name, or the member is dropped when
/// Name is null.
/// </summary>
public class JsonPropertyAttribute : Attribute
{
	public readonly string Name;
	public readonly bool ApplyAlias;
	public JsonPropertyAttribute(string name, bool applyAlias = false)
	{
		Name = name;
		ApplyAlias = applyAlias;
	}
}

/// <summary>
/// Only Deserialize checks this attribute; it leaves a marked field untouched.
/// </summary>
public class JsonIgnoreAttribute : Attribute
{
	public JsonIgnoreAttribute() { }
}

public static class JsonSerializer
{
	///<summary>Deserializes an object from JSON</summary>
	///<param name="json">JSON tree</param>
	///<param name="explicitNulls">If true, null is returned when a value of the expected kind is missing. Otherwise an exception is thrown.</param>
	///<returns>Deserialized object</returns>
	[ExposedMethod]
	public static T Deserialize<T>(ZalmeZa.FileFormats.JSONObject json, bool explicitNulls = false)
	{
		// With explicitNulls false, a JSON node of the wrong kind throws rather than giving null.
		return (T)Deserialize(typeof(T), json, explicitNulls);
	}

	private static bool IsJsonNull(ZalmeZa.FileFormats.JSONObject json)
	{
		// A String holding "null" counts the same as a Null node, so a quoted "null" also reads as
		// null.
		if ((json as ZalmeZa.FileFormats.JSONObject.String)?.Value == "null")
			return true;
		if (json is ZalmeZa.FileFormats.JSONObject.Null)
			return true;
		return false;
	}

	private static object ErrorOrNull(bool allowNulls, string type)
	{
		if (allowNulls)
			return null;
		throw new Exception("Expected a JSON" + type);
	}

	/// <summary>
	/// Branch order matters: string, integer types and enums, int?, bool, floating types, arrays,
	/// string-keyed dictionaries, then any other class or struct, which is filled through its
	/// public fields.
	/// </summary>
	public static object Deserialize(Type type, ZalmeZa.FileFormats.JSONObject json, bool explicitNulls = false)
	{
		if (type == typeof(string))
		{
			// An Int node becomes its decimal text; Float and Bool nodes do not qualify and go to
			// ErrorOrNull.
			if (json is ZalmeZa.FileFormats.JSONObject.Int)
				return (json as ZalmeZa.FileFormats.JSONObject.Int).Value.ToString();
			if (json is ZalmeZa.FileFormats.JSONObject.String)
				return (json as ZalmeZa.FileFormats.JSONObject.String).Value;
			if (IsJsonNull(json))
				return null;
			return ErrorOrNull(explicitNulls, "string");
		}
		if (type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte) || type.IsEnum)
		{
			// A Float node such as 1.5 is rejected here rather than truncated.
			if (!(json is ZalmeZa.FileFormats.JSONObject.Int))
				return ErrorOrNull(explicitNulls, "integer");
			// An enum takes the number as its value. Convert.ChangeType throws an OverflowException
			// when the value does not fit, for example a negative value read into uint.
			if (type.IsEnum)
				return Enum.ToObject(type, (json as ZalmeZa.FileFormats.JSONObject.Int).Value);
			return Convert.ChangeType((json as ZalmeZa.FileFormats.JSONObject.Int).Value, type);
		}
		else if (type == typeof(int?))
		{
			// Any node other than Int gives null, whatever explicitNulls is.
			if (!(json is ZalmeZa.FileFormats.JSONObject.Int))
				return null;
			return (int)(json as ZalmeZa.FileFormats.JSONObject.Int).Value;
		}
		else if (type == typeof(bool))
		{
			if (!(json is ZalmeZa.FileFormats.JSONObject.Bool))
				return ErrorOrNull(explicitNulls, "bool");
			return (json as ZalmeZa.FileFormats.JSONObject.Bool).Value;
		}
		else if (type == typeof(double) || type == typeof(float))
		{
			// Int nodes are widened, so a JSON 3 reads as 3.0.
			if (json is ZalmeZa.FileFormats.JSONObject.Int)
				return Convert.ChangeType((double)((json as ZalmeZa.FileFormats.JSONObject.Int).Value), type);
			if (json is ZalmeZa.FileFormats.JSONObject.Float)
				return Convert.ChangeType((json as ZalmeZa.FileFormats.JSONObject.Float).Value, type);
			return ErrorOrNull(explicitNulls, "double");
		}
		else if (type.IsArray)
		{
			if (IsJsonNull(json))
				return null;
			var array = json as ZalmeZa.FileFormats.JSONObject.List;
			if (array == null)
				return ErrorOrNull(explicitNulls, "list");
			// Each element is deserialized recursively with the array's element type and the same
			// explicitNulls.
			var result = Array.CreateInstance(type.GetElementType(), array.Contents.Length);
			for(int i = 0; i < result.Length; i++)
				result.SetValue(Deserialize(type.GetElementType(), array.Contents[i], explicitNulls), i);
			return result;
		}
		else if(type == typeof(Dictionary<string, string>))
		{
			var obj = json as ZalmeZa.FileFormats.JSONObject.Dictionary;
			if(obj == null)
				return ErrorOrNull(explicitNulls, "object");
			// Values take each node's ToString rather than going through Deserialize.
			return obj.Contents.ToOverridingDictionary(kv => kv.Key, kv => kv.Value.ToString(), null);
		}
		else if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
		{
			var args = type.GetGenericArguments();
			var obj = json as ZalmeZa.FileFormats.JSONObject.Dictionary;
			if(obj == null)
				return ErrorOrNull(explicitNulls, "object");
			// Built through a parameterless constructor and filled by a reflected Add(string,
			// TValue), each value being deserialized as the dictionary's value type.
			var value = (type.GetConstructor(new Type[] { }) ?? throw new Exception(string.Format("No default constructor for {0}", type))).Invoke(new object[] { });
			var add = type.GetMethod("Add", args);
			if (add == null)
				throw new Exception("Failed to get the 'add' method for " + type);
			foreach(var pair in obj.Contents)
				add.Invoke(value, new object[] { pair.Key, Deserialize(args[1], pair.Value, explicitNulls) });
			return value;
		}
		else if(type.IsClass || type.IsValueType)
		{
			object result;
			if (type.IsValueType)
				result = Activator.CreateInstance(type);
			else
				result = type.GetConstructor(new Type[] { }).Invoke(new object[] { });
			
			// A JSON null gives null even for a struct type.
			if (IsJsonNull(json))
				return null;

			var obj = json as ZalmeZa.FileFormats.JSONObject.Dictionary;
			if(obj == null)
				return ErrorOrNull(explicitNulls, "object");
			// Each public field is looked up by its own name first, then by each JsonProperty Name
			// in turn (a null Name looks up the empty key); a field with no matching key keeps its
			// default.
			foreach(var fld in type.GetFields())
			{
				if (!fld.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).IsNullOrEmpty())
					continue;
				var value = obj.TryLookupValue(fld.Name);
				if (value == null)
				{
					foreach (var attr in fld.GetCustomAttributes(typeof(JsonPropertyAttribute), false).OfType<JsonPropertyAttribute>())
					{
						value = obj.TryLookupValue(attr.Name ?? "");
						if (value != null)
							break;
					}
				}

				if (value != null)
					fld.SetValue(result, Deserialize(fld.FieldType, value, explicitNulls));
			}
			return result;
		}
		else
			throw new Exception(string.Format("Type {0} not supported by JSON serializer", type));
	}

	///<summary>Recursively serializes an object into JSON</summary>
	///<param name="root">Object to be serialized</param>
	///<param name="sb">JsonWriter for serialization</param>
	private static void Serialize(object root, JsonWriter sb)
	{
		// A null root, which here can only be an array element or the top value, is written as an
		// empty object.
		if (root == null)
		{
			sb.WriteLine("{}");
			return;
		}
		var type = root.GetType();

		// Numbers, bools and strings are written as JSONObject's formatter writes them, so that
		// JsonReader and Deserialize read them back. An enum is written as its number.
		if (type == typeof(int) || type == typeof(long) || type == typeof(uint) || type == typeof(ulong) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte))
			sb.AppendToLastLine(root.ToString());
		else if (type.IsEnum)
			sb.AppendToLastLine(((Enum)root).ToString("D"));
		else if (type == typeof(bool))
			sb.AppendToLastLine(root.ToString().ToLower());
		else if (type == typeof(double) || type == typeof(float))
			sb.AppendToLastLine(((IFormattable)root).ToString(null, CultureInfo.InvariantCulture));
		else if (type == typeof(string))
			sb.AppendToLastLine("\"" + EscapeString((string)root) + "\"");
		else if (type.IsArray)
		{
			// A comma goes before every element but the first, so no trailing comma is written.
			var first = true;
			sb.AppendToLastLine("[");
			using (sb.IndentScope())
			{
				sb.WriteLine("");
				foreach (var item in (Array)root)
				{
					if (first)
						first = false;
					else
					{
						sb.AppendToLastLine(",");
						sb.WriteLine("");
					}
					Serialize(item, sb);
				}
			}
			sb.WriteLine("]");
		}
		else if (type.IsClass || type.IsValueType)
		{
			sb.AppendToLastLine("{");
			using (sb.IndentScope())
			{
				sb.WriteLine("");
				// first is shared by both loops, so the comma placement carries over from
				// properties to fields.
				var first = true;
				// Properties are written first, then fields. Both skip null values; indexers, which
				// have no single value, are left out.
				foreach (var property in type.GetProperties())
				{
					if (property.GetIndexParameters().Length != 0)
						continue;
					var value = property.GetValue(root, new object[] { });
					if (value == null)
						continue;

					var name = property.Name;
					// Only the first JsonProperty counts; without ApplyAlias it does not change
					// the output.
					var jmember = property.GetCustomAttributes(typeof(JsonPropertyAttribute), false).OfType<JsonPropertyAttribute>().FirstOrDefault();
					if (jmember != null && jmember.ApplyAlias)
					{
						if (jmember.Name != null)
							name = jmember.Name;
						else
							continue;
					}

					if (first)
						first = false;
					else
					{
						sb.AppendToLastLine(",");
						sb.WriteLine("");
					}
					sb.AppendToLastLine("\"" + EscapeString(name) + "\": ");
					Serialize(value, sb);
				}
				foreach (var field in type.GetFields())
				{
					var value = field.GetValue(root);
					if (value == null)
						continue;
					var name = field.Name;
					var jmember = field.GetCustomAttributes(typeof(JsonPropertyAttribute), false).OfType<JsonPropertyAttribute>().FirstOrDefault();
					if (jmember != null && jmember.ApplyAlias)
					{
						if (jmember.Name != null)
							name = jmember.Name;
						else
							continue;
					}

					if (first)
						first = false;
					else
					{
						sb.AppendToLastLine(",");
						sb.WriteLine("");
					}
					sb.AppendToLastLine("\"" + EscapeString(name) + "\": ");
					Serialize(value, sb);
				}
			}
			sb.WriteLine("}");
		}
		else
			throw new Exception("Unsupported object type for JSON serialization");
	}

	///<summary>Escape JSON string</summary>
	public static string EscapeString(string str)
	{
		// Unlike Escape, the result has no surrounding quotes; single quotes and control
		// characters not listed, such as \v, pass through unchanged.
		var output = new StringBuilder();
		foreach (char ch in str)
		{
			switch (ch)
			{
				case '\r':
					output.Append("\\r");
					break;
				case '\n':
					output.Append("\\n");
					break;
				case '\t':
					output.Append("\\t");
					break;
				case '\b':
					output.Append("\\b");
					break;
				case '\f':
					output.Append("\\f");
					break;
				case '\\':
					output.Append("\\\\");
					break;
				case '\"':
					output.Append("\\\"");
					break;
				case '\'':
					output.Append(ch);
					break;
				default:
					output.Append(ch);
					break;
			}
		}
		return output.ToString();
	}

	public static string Serialize(object value)
	{
		// Each call uses a new JsonWriter, so calls share no output.
		var writer = new JsonWriter();
		Serialize(value, writer);
		return writer.ToText();
	}

	public static string[] SerializeLines(object value)
	{
		var writer = new JsonWriter();
		Serialize(value, writer);
		return writer.GetLines();
	}
}
