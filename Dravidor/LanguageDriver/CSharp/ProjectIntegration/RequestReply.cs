/*
 * Defines the request and reply message types for remote project operations as two
 * XML-serializable class hierarchies, and each subclass gives a readable Summary. Requests load a
 * project, test a connection with a string, fetch new messages, or resolve symbols in a path while
 * carrying unsaved file contents, with lookups grouped by kind over source offsets. Replies return
 * a loaded project's files and referenced projects, exception text and stack, a test string,
 * resolved symbol groups with their references, or build messages.
 */
using System.Xml.Serialization;

namespace Dravidor.LanguageDriver.CSharp.ProjectIntegration
{
	/// <summary>
	/// XmlSerializer can only write or read a derived type through a RemoteProjectRequest reference
	/// if that type is listed here, so each new request subclass needs an entry.
	/// </summary>
	[XmlInclude(typeof(RemoteProjectRequest.LoadProject))]
	[XmlInclude(typeof(RemoteProjectRequest.ProjectSpecificRequest))]
	[XmlInclude(typeof(RemoteProjectRequest.TestConnection))]
	[XmlInclude(typeof(RemoteProjectRequest.ResolveSymbols))]
	[XmlInclude(typeof(RemoteProjectRequest.LoadNewMessages))]
	public abstract class RemoteProjectRequest
	{
		public abstract string Summary { get; }

		public enum MSBuildMessageKind
		{
			Error,
			Warning,
			Info
		}

		public enum ResolveSymbolRequestKind
		{
			LookupSymbolNamesAndKinds,
			LocateSymbolDefinitions,
			LocateSymbolDefinitionsResolvingToFunctionBodies,
			LocateSymbolReferences,
			LocateSymbolOverrides,
			LocateChildClasses,
			LocateSymbolTypeDeclaration,
		}

		public record struct MSBuildMessage(MSBuildMessageKind Kind, string Text);

		public record struct SymbolRequestGroup(ResolveSymbolRequestKind Kind, int[] offsets);

		public struct RequestedFileUpdate
		{
			public string FullPath;
			public byte[] UnsavedContents;
		}

		public class LoadProject : RemoteProjectRequest
		{
			public string FilePath;

			public override string Summary => "Loading project " + FilePath;
		}

		public abstract class ProjectSpecificRequest : RemoteProjectRequest
		{
			public int ProjectIndex;
		}

		public class TestConnection : RemoteProjectRequest
		{
			public string UniqueString;

			public override string Summary => "Testing connection (" + UniqueString + ")";
		}

		public class ResolveSymbols : ProjectSpecificRequest
		{
			public string Path;
			public RequestedFileUpdate[] UpdatedFiles;
			public SymbolRequestGroup[] Requests;

			public override string Summary => "Resolving symbols in " + Path;
		}

		public class LoadNewMessages : RemoteProjectRequest
		{
			public override string Summary => "Loading new messages";
		}
	}

	/// <summary>
	/// The same rule holds for replies: XmlSerializer needs each reply subclass listed here.
	/// </summary>
	[XmlInclude(typeof(RemoteProjectReply.ProjectLoaded))]
	[XmlInclude(typeof(RemoteProjectReply.RemoteException))]
	[XmlInclude(typeof(RemoteProjectReply.TestReply))]
	[XmlInclude(typeof(RemoteProjectReply.SymbolsResolved))]
	[XmlInclude(typeof(RemoteProjectReply.MessagesLoaded))]
	public abstract class RemoteProjectReply
	{
		public abstract string Summary { get; }

		public record struct ResolvedSymbolGroup(int OriginalIndex, ResolvedSymbol[] Symbols);
		/// <summary>
		/// Kind uses Roslyn's SymbolKind, so symbol categories come straight from
		/// Microsoft.CodeAnalysis.
		/// </summary>
		public record struct ResolvedSymbol(int Offset, string FullName, Microsoft.CodeAnalysis.SymbolKind Kind, SymbolReference[] References);

		public enum ReferenceKind
		{
			Other,
			Definition,
			Reference
		}

		/// <summary>
		/// Positions are given both as an absolute Offset and as a Line plus CharOffset.
		/// </summary>
		public record struct SymbolReference(ReferenceKind ReferenceKind, string Path, int Offset, int Line, int CharOffset);

		public class ProjectLoaded : RemoteProjectReply
		{
			public int ProjectIndex;
			public string[] Files;
			public string[] ReferencedProjects;

			public override string Summary => "Project loaded";
		}

		public class RemoteException : RemoteProjectReply
		{
			public string SummaryText;
			public string[] StackTrace;
			public override string Summary => SummaryText;
		}

		public class TestReply : RemoteProjectReply
		{
			public string UniqueString;
			public override string Summary => "Connection test reply (" + UniqueString + ")";
		}

		public class SymbolsResolved : RemoteProjectReply
		{
			public ResolvedSymbolGroup[] Symbols;
			/// <summary>
			/// Counts the groups in Symbols, not the symbols inside them, and a null array gives 0
			/// instead of throwing.
			/// </summary>
			public override string Summary => "Resolved " + (Symbols?.Length ?? 0) + " symbols";
		}

		public class MessagesLoaded : RemoteProjectReply
		{
			public RemoteProjectRequest.MSBuildMessage[] Messages;
			public override string Summary => "Loaded " + (Messages?.Length ?? 0) + " messages";
		}

	}
}
