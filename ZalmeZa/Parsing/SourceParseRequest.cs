/*
 * Defines a hierarchy of parse requests. The base carries the source, the editor and a cancel
 * flag. Core adds the parse context, the immediate span and an optional brace sink, and
 * TypedBraced adds a settable Result whose type each request kind fixes. The concrete kinds differ
 * only in that result type and, for some, one extra value set at construction.
 */
namespace ZalmeZa.Parsing
{
	public class SourceParseRequest
	{
		public readonly IHasPosition Source;
		public readonly ISourceDocument Editor;

		public SourceParseRequest(IHasPosition src, ISourceDocument ed)
		{
			Source = src;
			this.Editor = ed;
		}

		public class Core: SourceParseRequest
		{
			public Core(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces) :base(src, ed)
			{
				Context = context;
				Immediate = immediateContent;
				OptionalBraceSink = braces;
			}

			public readonly ParseContext Context;
			public readonly ImmediateSpan Immediate;
			/// <summary>
			/// May be null; AnalyzeExpression always passes null here.
			/// </summary>
			public readonly IBatchProcessor OptionalBraceSink;
		}

		public class TypedBraced<T1> : Core
		{
			public TypedBraced(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces) : base(src, context, ed, immediateContent, braces)
			{
			}

			/// <summary>
			/// Holds the default of T1 until it is assigned.
			/// </summary>
			public T1 Result { get; set; }
		}

		public class CodeComplete: TypedBraced<ILocationFinder>
		{
			public readonly bool IsExplicit;
			public CodeComplete(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces, bool isExplicit) : base(src, context, ed, immediateContent, braces)
			{
				IsExplicit = isExplicit;
			}
		}
		public class AnalyzeExpression: Core
		{
			public readonly ICaretLocation Expression;
			public HandleContracts.IHasHandle Result { get; set; }
			/// <summary>
			/// Expression analysis passes null for both the immediate span and the brace sink, and
			/// keeps its own Result instead of deriving from TypedBraced.
			/// </summary>
			public AnalyzeExpression(IHasPosition src, ParseContext context, ISourceDocument ed, ICaretLocation expr) : base(src, context, ed, null, null)
			{
				Expression = expr;
			}
		}
		
		public class MethodTip: TypedBraced<IPackageIndex>
		{
			public MethodTip(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces) : base(src, context, ed, immediateContent, braces)
			{
			}
		}

		public class GoTo: TypedBraced<ISymbolResolver>
		{
			public readonly SeverityLevel GoToCommandKind;
			public GoTo(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces, SeverityLevel kind) : base(src, context, ed, immediateContent, braces)
			{
				GoToCommandKind = kind;
			}
		}

		public class DataTip: TypedBraced<ISourceLookup>
		{
			public DataTip(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces) : base(src, context, ed, immediateContent, braces)
			{
			}
		}

		public class Check : TypedBraced<IResolver>
		{
			public Check(IHasPosition src, ParseContext context, ISourceDocument ed, ImmediateSpan immediateContent, IBatchProcessor braces) : base(src, context, ed, immediateContent, braces)
			{
			}
		}
		/// <summary>
		/// Cancel only ever sets this to true; no member here resets it.
		/// </summary>
		public bool Canceled { get; private set; }

		public void Cancel()
		{
			Canceled = true;
		}
	}
}
