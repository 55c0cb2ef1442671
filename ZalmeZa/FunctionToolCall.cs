/*
 * Wraps one tool call given as a JSON dictionary, taking its id from "id" and its function name
 * from "function.name", and keeps the dictionary for formatting. CompleteWithText records the
 * reply text and status, which HasReply and Describe then read. FormatCall renders the call as
 * Name(args), reading "function.arguments" either as JSON text that FormatFunctionCallForDisplay
 * rewrites into key = value form, or as a parsed dictionary whose entries are written one by one.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats;
using ZalmeZa.Tools.CallableTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class FunctionToolCall : ToolCallBase
{
	public readonly string Id, FunctionName;
	public readonly JSONObject.Dictionary RawCall;

	public string Reply;

	/// <summary>
	/// A null dict leaves Id, FunctionName and RawCall all null; FunctionName is set only when
	/// "function.name" is a JSON string node.
	/// </summary>
	public FunctionToolCall(JSONObject.Dictionary dict)
	{
		Id = dict?.TryGetString("id");
		var function = dict?.TryLookupByPath("function.name") as JSONObject.String;
		FunctionName = function?.Value;
		RawCall = dict;
    }

    public override void CompleteWithText(string content, ToolCompletionStatus status)
    {
		// Null content keeps HasReply false and makes Describe print <no reply>, even though the
		// status is recorded.
		Reply = content;
		CompletionStatus = status;
    }
	/// <summary>
	/// Format function call in readable form: FunctionName(arg1=value1, arg2=value2, ...)
	/// </summary>
	public string FormatCall()
	{
		var sb = new StringBuilder();
		sb.Append(FunctionName ?? "unknown_tool");
		sb.Append("(");

		// Arguments given as a JSON string are reformatted as text, and a parsed dictionary goes
		// to argsDict to be walked below; any other node kind leaves the parentheses empty.
		var functionNode = RawCall?.TryLookupByPath("function.arguments") as JSONObject.String;
		JSONObject.Dictionary argsDict = null;
		if (functionNode != null)
		{
			sb.Append(FormatFunctionCallForDisplay(functionNode.Value));
		}
		else
		{
            if (RawCall?.TryLookupByPath("function.arguments") is JSONObject.Dictionary argsNode)
				argsDict = argsNode;
        }

		if (argsDict != null)
		{
			bool first = true;
			foreach (var kvp in argsDict.Contents)
			{
                if (!first)
                    sb.Append(", ");
                sb.Append(kvp.Key).Append("=");

                // Format value appropriately
                if (kvp.Value is JSONObject.String strVal)
                {
                    sb.Append(strVal.Value);
                }
                else if (kvp.Value is JSONObject.Int intVal)
                {
                    sb.Append(intVal.Value);
                }
                else if (kvp.Value is JSONObject.Bool boolVal)
                {
                    sb.Append(boolVal.Value.ToString().ToLower());
                }
                else
                {
                    // Any other node kind is written as its JSON text, and a null value prints as
                    // null.
                    sb.Append(kvp.Value?.Format(JSONObject.FormatFlags.None) ?? "null");
                }

			    first = false;
			}
		}

		sb.Append(")");
		return sb.ToString();
	}

	/// <summary>
	/// Format function call arguments for readable display, removing JSON noise.
	/// </summary>
	private string FormatFunctionCallForDisplay(string functionCall)
	{
		// Example: {"path": "a.txt", "n": 2} loses its outer braces; each top-level quoted key
		// before a colon goes through JsonReader.Unescape and is followed by " = ", while the text
		// between keys, including quoted values and commas, is copied unchanged.
		functionCall = functionCall.Trim();

		// Remove outer braces if present
		if (functionCall.StartsWith("{"))
			functionCall = functionCall.Substring(1);
		if (functionCall.EndsWith("}"))
			functionCall = functionCall.Substring(0, functionCall.Length - 1);

		functionCall = functionCall.Trim();

		var result = new StringBuilder();
		bool inString = false;
		int bracketDepth = 0;
		int braceDepth = 0;
		int i = 0;
		int lastNonProceeded = 0;

		while (i < functionCall.Length)
		{
			char c = functionCall[i];

			// Handle string state
			if (inString)
			{
				// A backslash inside a string skips itself and the next character, so an escaped
				// quote does not end the string.
				if (c == '\\')
				{
					// Skip escaped character
					i += 2;
					continue;
				}
				if (c == '"')
					inString = false;
				i++;
				continue;
			}

			// Outside string - detect key-value pairs
			if (c == '"')
			{
				inString = true;
				i++;
				continue;
			}

			// The depth counts stop colons inside nested arrays or objects from counting as
			// top-level separators, so nested keys are copied unchanged.
			if (c == '[')
				bracketDepth++;
			else if (c == ']')
				bracketDepth--;
			else if (c == '{')
				braceDepth++;
			else if (c == '}')
				braceDepth--;

			// Handle key-value pair separator
			if (c == ':' && bracketDepth == 0 && braceDepth == 0)
			{
				// Found a colon - this is a key-value separator
				int j = i - 1;
				// Skip trailing whitespace before colon
				while (j >= lastNonProceeded && functionCall[j] == ' ')
					j--;

				// Find start of quoted key
				if (j >= lastNonProceeded && functionCall[j] == '"')
				{
					// Scans back to the key's opening quote, skipping quotes preceded by a
					// backslash, and never goes past lastNonProceeded.
					int keyStart = j - 1;
					while (keyStart >= lastNonProceeded)
					{
						if (functionCall[keyStart] == '"' && (keyStart == 0 || functionCall[keyStart - 1] != '\\'))
							break;
						keyStart--;
					}

					// Add everything before this key pair
					result.Append(functionCall, lastNonProceeded, keyStart - lastNonProceeded);

                    // Add unescaped key
                    string formattedKey = JsonReader.Unescape(functionCall.Substring(keyStart, j - keyStart + 1));
                    result.Append(formattedKey);
					result.Append(" = ");

					// Skip to after colon and whitespace
					i++;
					// Only the space character is skipped here and before the colon, so tabs or
					// newlines stay in the output.
					while (i < functionCall.Length && functionCall[i] == ' ')
						i++;
					lastNonProceeded = i;
					continue;
				}
			}

			i++;
		}

		// Append remaining content
		if (lastNonProceeded < functionCall.Length)
			result.Append(functionCall, lastNonProceeded, functionCall.Length - lastNonProceeded);

		return result.ToString();
	}

    /// <summary>
    /// Format both call and result for display
    /// </summary>
    public string Describe()
    {
        return FormatCall() + " => " + (Reply ?? "<no reply>");
    }
    public bool HasReply => Reply != null;
}
