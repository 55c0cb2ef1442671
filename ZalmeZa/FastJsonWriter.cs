/*
 * Builds JSON text by appending straight into one StringBuilder, with no tree held in memory. A
 * root ObjectWriter or ArrayWriter is obtained once from the writer. Every nested writer it hands
 * out appends to that same buffer: its constructor writes the opening bracket and Dispose writes
 * the closing one. Because the buffer is shared, a nested writer must be disposed before its
 * parent writes anything else. The text is a complete document only after the root is disposed.
 */
using System;
using System.Text;

public class FastJsonWriter
{
    private readonly StringBuilder builder = new StringBuilder();
    /// <summary>
    /// Set by the first BeginObject or BeginArray, so one writer produces at most one root value;
    /// nothing resets it.
    /// </summary>
    private bool started;

    public string GetJson()
    {
        // Returns whatever has been appended so far, so calling it before the root writer is
        // disposed gives unbalanced text.
        return builder.ToString();
    }

    public ObjectWriter BeginObject()
    {
        if (started)
        {
            throw new InvalidOperationException("FastJSONWriter has already been started");
        }

        started = true;
        return new ObjectWriter(this);
    }

    public ArrayWriter BeginArray(bool multiline = false)
    {
        if (started)
        {
            throw new InvalidOperationException("FastJSONWriter has already been started");
        }

        started = true;
        return new ArrayWriter(this, multiline);
    }

    /// <summary>
    /// Object names and string values both go through this path: passed to
    /// JsonSerializer.EscapeString, then wrapped in double quotes.
    /// </summary>
    private static void AppendQuoted(StringBuilder target, string value)
    {
        target.Append('"');
        target.Append(JsonSerializer.EscapeString(value));
        target.Append('"');
    }

    public string ToJsonText()
    {
        return builder.ToString().ToString();
    }

    public class ObjectWriter : IDisposable
    {
        private readonly FastJsonWriter owner;
        /// <summary>
        /// Cleared by the first separator call, so a comma goes before every member except the
        /// first.
        /// </summary>
        private bool isFirst = true;

        internal ObjectWriter(FastJsonWriter owner)
        {
            this.owner = owner;
            this.owner.builder.Append('{');
        }

        private void WriteSeparator()
        {
            if (!isFirst)
            {
                owner.builder.Append(',');
            }

            isFirst = false;
        }

        private void WriteName(string name)
        {
            WriteSeparator();
            FastJsonWriter.AppendQuoted(owner.builder, name);
            owner.builder.Append(':');
        }

        public void WriteField(string name, string value)
        {
            WriteName(name);
            FastJsonWriter.AppendQuoted(owner.builder, value);
        }

        public void WriteField(string name, long value)
        {
            WriteName(name);
            owner.builder.Append(value);
        }

        public void WriteField(string name, ulong value)
        {
            WriteName(name);
            owner.builder.Append(value);
        }

        public void WriteField(string name, bool value)
        {
            WriteName(name);
            owner.builder.Append(value ? "true" : "false");
        }

        /// <summary>
        /// Writes the name and colon first, and the returned writer then appends its opening brace
        /// right after them; disposing that writer closes the member.
        /// </summary>
        public ObjectWriter BeginNestedObject(string name)
        {
            WriteName(name);
            return new ObjectWriter(owner);
        }

        public ArrayWriter BeginNestedArray(string name, bool multiline = false)
        {
            WriteName(name);
            return new ArrayWriter(owner, multiline);
        }

        /// <summary>
        /// Appends a closing brace on every call, so disposing twice writes two braces.
        /// </summary>
        public void Dispose()
        {
            owner.builder.Append('}');
        }

        /// <summary>
        /// Only the first and last characters of the trimmed text are checked. The check runs
        /// before the name is written, so a rejected argument leaves the buffer unchanged.
        /// </summary>
        public void WriteRawObject(string name, string objectJSON)
        {
            string trimmed = objectJSON?.Trim();
            if (trimmed == null || !trimmed.StartsWith("{") || !trimmed.EndsWith("}"))
            {
                throw new ArgumentException("Preformatted object must start with '{' and end with '}'", "objectJSON");
            }

            WriteName(name);
            owner.builder.Append(trimmed);
        }
    }

    public class ArrayWriter : IDisposable
    {
        private readonly FastJsonWriter owner;
        /// <summary>
        /// When set, a newline goes after the opening bracket, after each comma and before the
        /// closing bracket, with no indentation. Values 1 and 2 give "[\n1,\n2\n]"; without it they
        /// give "[1,2]".
        /// </summary>
        private readonly bool multiline;
        private bool isFirst = true;

        internal ArrayWriter(FastJsonWriter owner, bool multiline)
        {
            this.owner = owner;
            this.multiline = multiline;
            this.owner.builder.Append('[');
            if (this.multiline)
            {
                this.owner.builder.Append('\n');
            }
        }

        private void WriteSeparator()
        {
            if (!isFirst)
            {
                owner.builder.Append(',');
                if (multiline)
                {
                    owner.builder.Append('\n');
                }
            }

            isFirst = false;
        }

        public void WriteValue(string value)
        {
            WriteSeparator();
            FastJsonWriter.AppendQuoted(owner.builder, value);
        }

        public void WriteValue(long value)
        {
            WriteSeparator();
            owner.builder.Append(value);
        }

        public void WriteValue(ulong value)
        {
            WriteSeparator();
            owner.builder.Append(value);
        }

        public void WriteValue(bool value)
        {
            WriteSeparator();
            owner.builder.Append(value ? "true" : "false");
        }

        /// <summary>
        /// The nested object counts as one element, so it gets a leading comma when it follows
        /// another value.
        /// </summary>
        public ObjectWriter BeginObject()
        {
            WriteSeparator();
            return new ObjectWriter(owner);
        }

        public ArrayWriter BeginNestedArray(bool nestedMultiline = false)
        {
            WriteSeparator();
            return new ArrayWriter(owner, nestedMultiline);
        }

        public void Dispose()
        {
            if (multiline)
            {
                owner.builder.Append('\n');
            }

            owner.builder.Append(']');
        }
    }
}
