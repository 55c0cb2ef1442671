using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Documents;

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// What the C/C++ indexer needs to know about a project: its flags and its source files.
	/// </summary>
	public interface ICodeSenseProvider
	{
		void AttachRelocator(bool caseSensitive, bool enabled);
		void AddRegenerationHandler(EventHandler<CodeSenseRegenerationEventArgs> handler);
		CodeSenseProfile GetActiveCodeSenseProfile();
		ICompilationInputSource ProvideCompilationInput(bool inBackground);
	}

	public interface ICodeSenseProviderOwner
	{
		ICodeSenseProvider ProvideCodeSenseProvider();
	}

	public interface ICodeSenseProviderHost
	{
		ICodeSenseProvider Provider { get; }
		ProviderOutput GetOutput(bool inBackground = true);
	}

	public class ProviderOutput
	{
	}

	public enum EvaluationResult
	{
		Unchanged,
		ReindexingCompleted,
	}

	/// <summary>
	/// The flags and settings that the files of one configuration are indexed with.
	/// </summary>
	public class CodeSenseProfile
	{
		public string ConfigurationAndPlatform;
		public string DefaultCFLAGS, DefaultCXXFLAGS;
		public string Settings = "";
		public string[] ExternalSourceSetFiles;
	}

	public class CodeSenseRegenerationEventArgs : EventArgs
	{
		public CodeSenseProfile CodeSenseProfile;
		public bool ForceFullReindex;
		public EvaluationResult EvaluationResult;
		public bool ConfigurationHasDependencyChanged;
	}

	public interface ICompilationInputSource
	{
	}

	/// <summary>
	/// The source files of a project, with whether each is indexed.
	/// </summary>
	public class CompilationInput : ICompilationInputSource
	{
		readonly SourceFile[] _Files;

		public CompilationInput(SourceFile[] files)
		{
			_Files = files;
		}

		public SourceFile[] GetSourceFiles() => _Files;

		public struct SourceFile
		{
			public DocumentPath Path;
			public bool IsIndexed;
		}
	}

	public class CodeSenseRequest
	{
	}

	public class CodeSenseCompilationInput
	{
		public readonly CodeSenseProfile Profile;
		public readonly CompilationInput Input;

		public CodeSenseCompilationInput(CodeSenseProfile profile, CompilationInput input)
		{
			Profile = profile;
			Input = input;
		}
	}

	/// <summary>
	/// Files added to and removed from the index, with the reasons for re-indexing others.
	/// </summary>
	public class ChangedSourceFileReasons
	{
		public readonly DocumentPath[] Added, Removed;
		public readonly List<string> Reasons;

		public ChangedSourceFileReasons(DocumentPath[] added, DocumentPath[] removed, List<string> reasons)
		{
			Added = added;
			Removed = removed;
			Reasons = reasons;
		}
	}

	public interface ICodeSenseProcessor<TInput, TChange>
	{
		RichICodeSenseProcessingListener<TInput, TChange> Output { get; set; }
		TInput CreateInput(CodeSenseRequest request);
	}

	/// <summary>
	/// The indexer's side: told when the whole input must be read again, or which files changed.
	/// </summary>
	public interface RichICodeSenseProcessingListener<TInput, TChange>
	{
		void ReportStatus(object status);
		void ReportFiles(TChange changes);
	}

	public static class CodeSenseUtils
	{
		/// <summary>
		/// The external source set files that the new profile adds, relative to the project directory.
		/// </summary>
		public static List<string> BuildReplacementReasons(string projectDirectory, CodeSenseProfile oldProfile, CodeSenseProfile newProfile)
		{
			var oldFiles = oldProfile.ExternalSourceSetFiles ?? Array.Empty<string>();
			return (newProfile.ExternalSourceSetFiles ?? Array.Empty<string>()).Except(oldFiles).Select(f => Path.IsPathRooted(f) ? f : Path.Combine(projectDirectory, f)).ToList();
		}
	}

	/// <summary>
	/// Lists a project's C/C++ files for the indexer; a reload makes it index them all again.
	/// </summary>
	public class CodeSenseProviderBase : ICodeSenseProvider
	{
		static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".h", ".hpp", ".hxx" };

		readonly Func<IEnumerable<string>> _ListFiles;
		readonly Func<string> _Configuration;
		bool _CaseSensitive;
		event EventHandler<CodeSenseRegenerationEventArgs> Regenerated;

		public CodeSenseProviderBase(Func<IEnumerable<string>> listFiles, Func<string> configuration)
		{
			_ListFiles = listFiles;
			_Configuration = configuration;
		}

		public void AttachRelocator(bool caseSensitive, bool enabled) => _CaseSensitive = caseSensitive;

		public void AddRegenerationHandler(EventHandler<CodeSenseRegenerationEventArgs> handler) => Regenerated += handler;

		public CodeSenseProfile GetActiveCodeSenseProfile() => new CodeSenseProfile { ConfigurationAndPlatform = _Configuration() };

		public ICompilationInputSource ProvideCompilationInput(bool inBackground)
		{
			var files = _ListFiles().Where(f => SourceExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
			return new CompilationInput(files.Select(f => new CompilationInput.SourceFile { Path = new DocumentPath(f, null, _CaseSensitive), IsIndexed = true }).ToArray());
		}

		/// <summary>
		/// Tells the indexer that the files or flags changed.
		/// </summary>
		public void NotifyRegenerated(bool forceFullReindex)
		{
			Regenerated?.Invoke(this, new CodeSenseRegenerationEventArgs { CodeSenseProfile = GetActiveCodeSenseProfile(), ForceFullReindex = forceFullReindex, EvaluationResult = EvaluationResult.ReindexingCompleted });
		}

		public void NotifyReloaded() => NotifyRegenerated(true);
	}
}
