/*
 * Represents JSON values as an in-memory tree: an abstract base with nested subclasses for
 * objects, lists, strings, integers, floats, booleans and null. Text output is built by a
 * Formatter that every node's DoFormat appends to, recursing through children with an indent level
 * carried in an immutable FormattingContext. The Parse methods consume a CStyleTokenizer token
 * stream that must already sit on the opening bracket, and they leave it past the closing bracket.
 * Path access splits strings like "a.b[0]" into name and index components and walks the tree
 * through DoLookupChild and SetValueForPathComponent, creating missing containers on the way when
 * setting.
 */
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalmeZa.FileFormats
{
	/// <summary>
	/// Subclasses must implement DoFormat; only Dictionary and List override the path hooks, so the
	/// other node types end any path walk.
	/// </summary>
	public abstract class JSONObject
	{
		#region Formatting
		[Flags]
		public enum FormatFlags
		{
			None = 0,
			/// <summary>
			/// BeginNewLine and WriteSpace both check this flag, so setting it also drops
			/// indentation, not just line breaks.
			/// </summary>
			SuppressWhitespaces = 0x1, //!< Suppresses new lines and all spaces after commas and colons.
		}

		/// <summary>
		/// The default value has IndentLevel 0; IncreaseIndent returns a new copy, so a nested call
		/// cannot change its caller's level.
		/// </summary>
		protected struct FormattingContext
		{
			public readonly int IndentLevel;
			public FormattingContext(int indentLevel) { IndentLevel = indentLevel; }
			public FormattingContext IncreaseIndent() { return new FormattingContext(IndentLevel + 1); }
		}
		protected class Formatter
		{
			FormatFlags _Flags;
			StringBuilder _Builder = new StringBuilder();

			public Formatter(FormatFlags flags) { _Flags = flags; }

			public override string ToString() { return _Builder.ToString(); }

			/// <summary>
			/// The context is ignored here; indentation is written only by BeginNewLine.
			/// </summary>
			public void Write(string s, FormattingContext context)
			{
				_Builder.Append(s);
			}

			internal void BeginNewLine(FormattingContext context)
			{
				if ((_Flags & FormatFlags.SuppressWhitespaces) == 0)
				{
					_Builder.Append("\n");
					// For example, IndentLevel 2 appends a newline followed by 4 spaces.
					_Builder.Append(new string(' ', context.IndentLevel * 2));
				}
			}

			internal void WriteSpace(FormattingContext context)
			{
				if ((_Flags & FormatFlags.SuppressWhitespaces) == 0)
					_Builder.Append(" ");
			}
		}
		protected abstract void DoFormat(Formatter f, FormattingContext context);
		#endregion

		#region Cloning
		/// <summary>
		/// MemberwiseClone copies fields only, so reference fields such as List.Contents stay
		/// shared between the original and the clone.
		/// </summary>
		public virtual JSONObject ShallowClone()
		{
			return (JSONObject)this.MemberwiseClone();
		}
		#endregion

		public string Format(FormatFlags flags = FormatFlags.None) { var f = new Formatter(flags); DoFormat(f, default(FormattingContext)); return f.ToString(); }

		public class Dictionary : JSONObject
		{
			public readonly System.Collections.Generic.Dictionary<string, JSONObject> Contents;

			#region Constructor
			public Dictionary() : this(null) { }
			public Dictionary(System.Collections.Generic.Dictionary<string,JSONObject> contents) { Contents = contents ?? new System.Collections.Generic.Dictionary<string, JSONObject>(); }
			#endregion

			#region Simple setters
			/// <summary>
			/// The indexer has a setter only. A helper whose Value is null removes the key, so
			/// assigning a null string, null array or null nullable deletes the entry instead of
			/// storing a JSON null.
			/// </summary>
			public JSONObjectHelper this[string key]
			{
				set
				{
					if (value.Value == null)
						Contents.Remove(key);
					else
						Contents[key] = value.Value;
				}
			}
			#endregion
			#region Cloning
			public override JSONObject ShallowClone()
			{
				// The clone gets its own key table, but the child nodes are the same objects as in
				// the original.
				return new Dictionary(new System.Collections.Generic.Dictionary<string, JSONObject>(Contents));
			}
			#endregion

			#region Structure modifications and lookups
			/// <summary>
			/// Index components always return null here, so a path like "[0]" can never step into a
			/// Dictionary.
			/// </summary>
			protected override JSONObject DoLookupChild(JSONPath.PathComponent c)
			{
				if (c.Type == JSONPath.PathComponent.ComponentType.Name)
					return TryLookupValue(c.Name);
				return null;
			}

			protected override void SetValueForPathComponent(JSONPath.PathComponent c, JSONObject value)
			{
				if (c.Type != JSONPath.PathComponent.ComponentType.Name)
					throw new Exception("Dictionaries do not support indexed access");
				// This overwrites any existing entry; it is the step TrySetByPath uses both for
				// the final value and for newly created containers.
				Contents[c.Name] = value;
			}
			#endregion

			#region	Serialization
			/// <summary>
			/// Precondition: elements.Current is the '{' token. After each value the loop inspects
			/// Current directly, so ParseValue is expected to leave the token after the value as
			/// Current.
			/// </summary>
			internal static JSONObject.Dictionary Parse(System.Collections.Generic.IEnumerator<CStyleTokenizer.Token> elements, string json)
			{
				if (elements.Current.Type != CStyleTokenizer.TokenType.Bracket || json[elements.Current.StartPosition] != '{')
					throw new WriterException("JSON object does not start with '{' at offset " + elements.Current.StartPosition);
				var contents = new System.Collections.Generic.Dictionary<string, JSONObject>();
				// Input that ends right after '{' yields an empty object rather than an error.
				if (!elements.MoveNext())
					return new Dictionary(contents);

				while (true)
				{
					// A '}' here covers both an empty object and a closing brace after a trailing
					// comma.
					if (elements.Current.Type == CStyleTokenizer.TokenType.Bracket && json[elements.Current.StartPosition] == '}')
						break;
					else if (elements.Current.Type != CStyleTokenizer.TokenType.StringLiteral)
						throw new WriterException("Expected a string within a JSON list at offset " + elements.Current.StartPosition);

					var key = JsonReader.Unescape(json.Substring(elements.Current.StartPosition, elements.Current.Length));
					if (!elements.MoveNext() || elements.Current.Type != CStyleTokenizer.TokenType.Operator || json[elements.Current.StartPosition] != ':')
						throw new WriterException("Expected a ':' within a JSON list at offset " + elements.Current.StartPosition);
					
					if (!elements.MoveNext())
						throw new WriterException("Unexpected end of JSON stream at offset " + elements.Current.StartPosition);
					
					// If a key appears twice, the later value replaces the earlier one.
					var value = JsonReader.ParseValue(elements, json);
					contents[key] = value;
					// A non-operator token, such as '}', ends the loop and is checked below. An
					// operator other than ',' also ends the loop and then fails that check.
					if (elements.Current.Type != CStyleTokenizer.TokenType.Operator)
						break;
					else if (json[elements.Current.StartPosition] == ',')
					{
						// A stream that ends right after a comma returns the pairs parsed so far.
						if (!elements.MoveNext())
							return new Dictionary(contents);
					}
					else break;
				}

				if (elements.Current.Type != CStyleTokenizer.TokenType.Bracket || json[elements.Current.StartPosition] != '}')
					throw new WriterException("Expected ',' or '}' within a JSON list at offset " + elements.Current.StartPosition);
				else
					elements.MoveNext();

				return new Dictionary(contents);
			}
			#endregion

			#region High-level getters and setters
			/// <summary>
			/// Returns the existing entry if it has type T and throws if it has another type. If
			/// the key is missing, a new T is stored and returned so the caller can fill it in
			/// place. For example, ProvideValue&lt;Dictionary&gt;("opts") on an empty object adds
			/// an empty Dictionary under "opts".
			/// </summary>
			public T ProvideValue<T>(string key) where T : JSONObject, new()
			{
				JSONObject ret;
				if (Contents.TryGetValue(key, out ret))
				{
					var obj = ret as T;
					if (obj == null)
						throw new Exception(key + " is not a " + typeof(T).Name);
					return obj;
				}
				else
				{
					var obj = new T();
					Contents[key] = obj;
					return obj;
				}
			}

			public JSONObject TryLookupValue(string key)
			{
				if (key == null)
					return null;
				JSONObject ret;
				if (Contents.TryGetValue(key, out ret))
					return ret;
				return null;
			}

			public string TryGetString(string key)
			{
				// String here is the nested JSONObject.String, not System.String.
				var s = TryLookupValue(key) as String;
				return (s == null) ? null : s.Value;
			}

            public int? TryGetInt32(string key)
            {
                var v = TryLookupValue(key);
                // Int values are narrowed from long to int. A String value such as "42" is parsed.
                // Any other type, or a missing key, gives null.
                var i = v as Int;
                if (i != null)
                    return (int) i.Value;
                var s = v as String;
                int ret;
                if (s != null && int.TryParse(s.Value, out ret))
                    return ret;
                return null;
            }
            public bool? TryGetBool(string key)
            {
                var v = TryLookupValue(key);
                // A Bool node is returned as is; otherwise a String value is run through
                // bool.TryParse, which accepts "true" or "False" in any letter case.
                var b = v as Bool;
                if (b != null)
                    return b.Value;
                var s = v as String;
                bool ret;
                if (s != null && bool.TryParse(s.Value, out ret))
                    return ret;
                return null;
            }

            /// <summary>
            /// These overloads skip null, which leaves any existing entry untouched, whereas
            /// assigning null through the indexer removes it.
            /// </summary>
            public void SetIfPresent(string key, string value) { if (value != null) this[key] = value; }
            public void SetIfPresent(string key, int? value) { if (value != null) this[key] = value.Value; }
            public void SetIfPresent(string key, bool? value) { if (value != null) this[key] = value.Value; }
			public void SetIfPresent(string key, JSONObject value) { if (value != null) this[key] = value; }

			public JSONObject TryLookupValueRecursively(string key)
			{
				if (key == null)
					return null;
				// "a.b.c" descends through nested Dictionaries only. A missing key or a
				// non-Dictionary part midway returns null, and a key that itself contains '.'
				// cannot be reached this way.
				var parts = key.Split('.');
				var obj = (JSONObject)this;
				foreach (var k in parts)
				{
					var dict = obj as Dictionary;
					if (dict == null)
						return null;
					obj = dict.TryLookupValue(k);
				}
				return obj;
			}

			#endregion
			#region Formatting
			/// <summary>
			/// Writes "{", each pair on its own line at the inner indent with ", " between pairs,
			/// then "}" on a line at the outer indent. An empty object formats as "{", newline, two
			/// spaces, newline, "}" at level 0, or as "{}" with SuppressWhitespaces.
			/// </summary>
			protected override void DoFormat(Formatter f, FormattingContext context)
			{
				f.Write("{", context);
				var INC = context.IncreaseIndent();
				f.BeginNewLine(INC);

				var pairs = Contents?.ToArray() ?? new System.Collections.Generic.KeyValuePair<string, JSONObject>[0];
				if (pairs.Length>0)
					for (int i=0;i<pairs.Length;i++)
					{
						f.Write(JsonReader.Escape(pairs[i].Key), INC);
						f.Write(":", INC);
						f.WriteSpace(INC);
						pairs[i].Value.DoFormat(f, INC);
						if (i != pairs.Length - 1)
						{
							f.Write(",", INC);
							f.BeginNewLine(INC);
							continue;
						}
					}
				f.BeginNewLine(context);
				f.Write("}", context);
			}
			#endregion
			#region Setting two-level configuration options
			/// <summary>
			/// Sets JSON value according to the expression. Semicolons may be used to separate multiple options.
			/// </summary>
			public void SetByExpressionIfNotEmpty(string expression, bool treatAsSemicolonSeparatedList)
			{
				if (expression.IsNullOrEmpty())
					return;

				if (treatAsSemicolonSeparatedList)
				{
					// For example, "a.b=1;c=true" splits into two terms. Each is handled with the
					// flag false, so it is not split again.
					foreach (var term in expression.Split(';'))
						SetByExpressionIfNotEmpty(term, false);
				}
				else
				{
					var kv = StringHelpers.SplitKeyValueTrimmed(expression, '=', null, null);
					// A term that yields no key is ignored.
					if (kv.Key == null)
						return;
                    // The right side is parsed as JSON and stored at the left side read as a path,
                    // so "a.b[0]=5" creates the missing containers through TrySetByPath.
                    var parsed = JsonReader.Parse(kv.Value);
					TrySetByPath(kv.Key, parsed);
				}
			}
            #endregion
            #region JSONObjectHelper
            /// <summary>
            /// The implicit conversions let the indexer accept plain ints, longs, strings, bools,
            /// arrays and nullables. A null string, array or nullable becomes a helper with a null
            /// Value, which the indexer treats as removal.
            /// </summary>
            public struct JSONObjectHelper
            {
                public readonly JSONObject Value;
                public JSONObjectHelper(JSONObject value) { Value = value; }
                public static implicit operator JSONObjectHelper(long i1) { return new JSONObjectHelper(new Int { Value = i1 }); }
                public static implicit operator JSONObjectHelper(int i1) { return new JSONObjectHelper(new Int { Value = i1 }); }
                public static implicit operator JSONObjectHelper(string v) { return (v == null) ? default(JSONObjectHelper) : new JSONObjectHelper(new String { Value = v }); }
                public static implicit operator JSONObjectHelper(bool v) { return new JSONObjectHelper(new Bool { Value = v }); }
                public static implicit operator JSONObjectHelper(JSONObject v) { return new JSONObjectHelper(v); }
                public static implicit operator JSONObjectHelper(JSONObject[] v) { return (v == null) ? default(JSONObjectHelper) : new JSONObjectHelper(new JSONObject.List(v)); }
                public static implicit operator JSONObjectHelper(long? v) { return (v == null) ? new JSONObjectHelper(null) : new JSONObjectHelper(new Int { Value = v.Value }); }
                public static implicit operator JSONObjectHelper(int? v) { return (v == null) ? new JSONObjectHelper(null) : new JSONObjectHelper(new Int { Value = v.Value }); }
                public static implicit operator JSONObjectHelper(bool? v) { return (v == null) ? new JSONObjectHelper(null) : new JSONObjectHelper(new Bool { Value = v.Value }); }
            }
            #endregion
        }

		public class String : JSONObject
		{
			public string Value;
			public override string ToString() { return Value; }
            protected override void DoFormat(Formatter f, FormattingContext context) { f.Write(JsonReader.Escape(Value), context); }
        }
		public class Int : JSONObject
		{
			public long Value;
			public override string ToString() { return Value.ToString(); }
            protected override void DoFormat(Formatter f, FormattingContext context) { f.Write(Value.ToString(), context); }
        }
		public class Float : JSONObject
		{
			public double Value;
			public override string ToString() { return Value.ToString(); }
            /// <summary>
            /// Invariant culture keeps '.' as the decimal separator in the output whatever the
            /// current culture is.
            /// </summary>
            protected override void DoFormat(Formatter f, FormattingContext context) { f.Write(Value.ToString(CultureInfo.InvariantCulture), context); }
        }
		public class Bool : JSONObject
		{
			public bool Value;
			public override string ToString() { return Value.ToString(); }
            /// <summary>
            /// bool.ToString yields "True" or "False"; lowering the case gives the JSON literals.
            /// </summary>
            protected override void DoFormat(Formatter f, FormattingContext context) { f.Write(Value.ToString().ToLower(), context); }
        }
		public class Null : JSONObject
		{
			public override string ToString() { return "(null)"; }
            protected override void DoFormat(Formatter f, FormattingContext context) { f.Write("null", context); }
        }

		public class List : JSONObject
		{
			public JSONObject[] Contents;

			public List() { }
			public List(IEnumerable<JSONObject> contents) { Contents = contents?.ToArray(); }
			/// <summary>
			/// Unlike the IEnumerable constructor, which copies through ToArray, this one keeps the
			/// given array itself. WrapInts and the JSONObjectHelper array conversion resolve to
			/// this overload.
			/// </summary>
			internal List(JSONObject[] contents) { Contents = contents; }

            /// <summary>
            /// Elements that are not Int are skipped, so a list holding "1" and 2 unwraps to [2]. A
            /// null Contents gives an empty array.
            /// </summary>
            public int[] UnwrapInts()
            {
                if (Contents == null)
                    return new int[0];
                var ret = new System.Collections.Generic.List<int>();
                foreach (var c in Contents)
                {
                    var i = c as Int;
                    if (i != null)
                        ret.Add((int)i.Value);
                }
                return ret.ToArray();
            }

            public static List WrapInts(int[] Dimensions)
            {
                if (Dimensions == null)
                    return null;
                JSONObject[] ret = Dimensions.Select(v => (JSONObject)new Int { Value = v }).ToArray();
                return new List(ret);
            }

            #region Structure modifications and lookups
			protected override JSONObject DoLookupChild(JSONPath.PathComponent c)
			{
				if (c.Type == JSONPath.PathComponent.ComponentType.Index)
					return Contents.TryGet(c.Index);
				return null;
			}

			/// <summary>
			/// With three elements, index 3 appends, indices 0 to 2 replace, and index 4 throws.
			/// Growing by one lets TrySetByPath set "x[0]" on a freshly created empty List.
			/// </summary>
			protected override void SetValueForPathComponent(JSONPath.PathComponent c, JSONObject value)
			{
				if (c.Type != JSONPath.PathComponent.ComponentType.Index)
					throw new Exception("Lists do not support named access");
				int length = Contents == null ? 0 : Contents.Length;
				if (c.Index > length)
					throw new Exception("Index out of range");
				if (c.Index == length)
					AddSlow(value);
				else
					Contents[c.Index] = value;
			}
			#endregion

			#region	Serialization
			/// <summary>
			/// Precondition: Current is the '[' token. "[]" is consumed as empty, a trailing comma
			/// before ']' is accepted, and a stream that ends after '[' or ',' returns the elements
			/// parsed so far.
			/// </summary>
			internal static JSONObject.List Parse(System.Collections.Generic.IEnumerator<CStyleTokenizer.Token> elements, string json)
			{
				if (elements.Current.Type != CStyleTokenizer.TokenType.Bracket || json[elements.Current.StartPosition] != '[')
					throw new WriterException("JSON list does not start with '[' at offset " + elements.Current.StartPosition);
				var contents = new System.Collections.Generic.List<JSONObject>();
				if (!elements.MoveNext())
					return new JSONObject.List(contents);

				if (elements.Current.Type == CStyleTokenizer.TokenType.Bracket && json[elements.Current.StartPosition] == ']')
				{
					elements.MoveNext();
					return new JSONObject.List(contents);
				}

				do
				{
					contents.Add(JsonReader.ParseValue(elements, json));
					// After each value there must be ',' or ']'; anything else throws.
					if (elements.Current.Type == CStyleTokenizer.TokenType.Operator && json[elements.Current.StartPosition] == ',')
					{
						if (!elements.MoveNext())
							break;
						if (elements.Current.Type == CStyleTokenizer.TokenType.Bracket && json[elements.Current.StartPosition] == ']')
						{
							elements.MoveNext();
							break;
						}
						continue;
					}
					else if (elements.Current.Type == CStyleTokenizer.TokenType.Bracket && json[elements.Current.StartPosition] == ']')
					{
						elements.MoveNext();
						break;
					}
					else
						throw new WriterException("Expected ',' or ']' within a JSON list at offset " + elements.Current.StartPosition);
				} while (true);

				return new JSONObject.List(contents);
			}
			#endregion

			public override string ToString()
			{
				return string.Format("JSON list of {0} elements", Contents?.Length ?? 0);
			}

			protected override void DoFormat(Formatter f, FormattingContext context)
			{
				f.Write("[", context);
				var INC = context.IncreaseIndent();
				f.BeginNewLine(INC);

				if (Contents != null && Contents.Length != 0)
					for (int i = 0; i < Contents.Length; i++)
					{
						Contents[i].DoFormat(f, INC);
						if (i != Contents.Length - 1)
						{
							f.Write(",", INC);
							f.BeginNewLine(INC);
							continue;
						}
					}
				f.BeginNewLine(context);
				f.Write("]", context);
			}

			/// <summary>
			/// Each call replaces Contents with a new array, so adding n elements one at a time
			/// copies the list n times.
			/// </summary>
			public void AddSlow(JSONObject o) { Contents = Contents.EnsureNotNull().AppendSlow(o).ToArray(); }

		}

		#region Advanced getters and setters
		public void TrySetByPath(string path, string newValue) { TrySetByPath(path, new String { Value = newValue }); }
		public void TrySetByPath(string path, bool newValue) { TrySetByPath(path, new Bool { Value = newValue }); }
		public void TrySetByPath(string path, long newValue) { TrySetByPath(path, new Int { Value = newValue }); }
		/// <summary>
		/// Walks every component except the last. Where a child is missing, it creates a List if
		/// the next component is an index and a Dictionary otherwise. For "a.b[0]" on an empty
		/// object, this creates Dictionary "a", then List "b", then appends the value at index 0.
		/// An existing scalar on the path throws through the base SetValueForPathComponent.
		/// </summary>
		public void TrySetByPath(string path, JSONObject newValue)
		{
			var pathElements = JSONPath.SplitPathIntoComponents(path).ToArray();
			if (pathElements.Length == 0)
				throw new Exception("No path components provided");

			JSONObject current = this;
			for (int i = 0; i < pathElements.Length - 1; i++)
			{
				var element = pathElements[i];
				var next = pathElements[i + 1];
				var child = current.DoLookupChild(element);
				if (child == null)
				{
					if (next.Type == JSONPath.PathComponent.ComponentType.Index)
						current.SetValueForPathComponent(element, child = new List());
					else
						current.SetValueForPathComponent(element, child = new Dictionary());
				}
				current = child;
			}
			current.SetValueForPathComponent(pathElements.Last(), newValue);
		}
		/// <summary>
		/// Scalar nodes cannot hold children, so setting through them throws.
		/// </summary>
		protected virtual void SetValueForPathComponent(JSONPath.PathComponent c, JSONObject value) { throw new Exception("Setting value by path component is not supported for this type"); }

		/// <summary>
		/// Returning null here ends TryLookupByPath at any scalar node.
		/// </summary>
		protected virtual JSONObject DoLookupChild(JSONPath.PathComponent c) { return null; }

		/// <summary>
		/// An empty path yields no components and returns this node itself; any missing step
		/// returns null.
		/// </summary>
		public JSONObject TryLookupByPath(string path)
		{
			JSONObject current = this;
			foreach (var element in JSONPath.SplitPathIntoComponents(path))
			{
				current = current.DoLookupChild(element);
				if (current == null)
					return null;
			}
			return current;
		}

		protected static class JSONPath
		{
			public struct PathComponent
			{
				public enum ComponentType
				{
					Name,
					Index
				}
				public readonly ComponentType Type;
				public readonly string Name;
				public readonly int Index;

				public PathComponent(string name)
				{
					Type = ComponentType.Name;
					Name = name;
					Index = 0;
				}
				public PathComponent(int index)
				{
					Type = ComponentType.Index;
					Name = null;
					Index = index;
				}
            }
			/// <summary>
			/// This is a lazy iterator, so malformed paths throw only when they are enumerated. The
			/// search starts at idx + 1, so the delimiter at a component's start stays part of it.
			/// For "a.b[0]" the components are "a", ".b" trimmed to "b", and "[0]" as index 0.
			/// </summary>
			public static IEnumerable<PathComponent> SplitPathIntoComponents(string path)
			{
				for (int idx = 0; idx < path.Length;)
				{
					var next = path.IndexOfAny(new[] { '.', '[' }, idx + 1);
					if (next == -1)
						next = path.Length;

					var component = path.Substring(idx, next - idx);

					if (component.Length > 0 && component[0] == '[') //array
					{

						// The first ']' must be the last character, so "[1]x" throws. A
						// non-numeric index such as "[x]" makes int.Parse throw.
						if (component.IndexOf(']') != component.Length - 1)
							throw new Exception("Unexpected JSON path: " + path);
						var index = int.Parse(component.Substring(1, component.Length - 2));
						yield return new PathComponent(index);
					}
					else
						yield return new PathComponent(component.TrimStart('.'));

					idx = next;
				}
			}
        }
		#endregion
	}
}
