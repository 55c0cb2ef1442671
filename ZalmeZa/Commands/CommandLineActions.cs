/*
 * Defines XML-serializable custom actions: an abstract base, a reference to an external action
 * list, and a command-line action that may target one remote host. CommandLineAction builds quoted
 * command lines for display, for remote shells through BuildCommandLine, and for ShellCommand
 * requests. It also parses one typed line back into a command and its arguments. The clone-based
 * helpers return changed copies and leave the stored action as it was.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System;
using MeldeTia.Tools;

namespace ZalmeZa.Commands
{
	/// <summary>
	/// A generic custom action
	/// </summary>
	[XmlInclude(typeof(CommandLineAction)), XmlInclude(typeof(ExternalActionListReference))]
	public abstract class CustomActionBase
	{
		public bool SkipWhenRunningCommandList;
		[XmlIgnore]
		public virtual int IconIndex => 0;
		[XmlIgnore]
		public string TypeName => GetType().Name;

		/// <summary>
		/// MemberwiseClone copies fields only, so reference fields such as RemoteHost or
		/// Environment stay shared with the source object.
		/// </summary>
		public CustomActionBase ShallowClone()
		{
			return (CustomActionBase)this.MemberwiseClone();
		}
	}

	public class CustomActionCondition
	{
		public string Expression;
		public string Value;
	}

	public class ExternalActionListReference : CustomActionBase
	{
		public string RelativePath;
		public CustomActionCondition Condition;

	}

	public abstract class CustomActionWithSingleHost : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;

		/// <summary>
		/// True only when RemoteHost is set and Valid, that is, it has a host name and a transport
		/// other than None. The value is computed, so it is kept out of the XML.
		/// </summary>
		[XmlIgnore]
		public bool IsRemote => RemoteHost?.Valid ?? false;
		[XmlIgnore]
		public string UserFriendlyComputerName => RemoteHostSettings.GetUserFriendlyComputerName(RemoteHost);
	}

	[Serializable]
	public class CommandLineAction : CustomActionWithSingleHost
	{
		public string Command;
		public string Arguments;
		public string WorkingDirectory;
		public ModifiedEnvirionment Environment;
		public bool? BackgroundMode;

		/// <summary>
		/// A null RemoteHost reads as the local computer. Any non-null host, even one that is not
		/// Valid, is described through its own ToString.
		/// </summary>
		public override string ToString()
		{
			string bgLabel = (BackgroundMode ?? false) ? " [background]" : "";
			if (Command == null)
				return "Undefined command-line command";
			if (RemoteHost == null)
				return String.Format("Run \"{0} {1}\" in directory \"{2}\" on local computer", Command, Arguments, WorkingDirectory) + bgLabel;
			else
				return String.Format("Run \"{0} {1}\" in directory \"{2}\" on {3}", Command, Arguments, WorkingDirectory, RemoteHost.ToString()) + bgLabel;
		}

		public CommandLineAction Clone()
		{
			return (CommandLineAction)this.MemberwiseClone();
		}

		/// <summary>
		/// Quotes Command only when it contains a space and does not already start with a quote.
		/// For example, Command my tool with Arguments -v gives "my tool" -v. The space is always
		/// added, so empty Arguments leave a trailing space.
		/// </summary>
		[XmlIgnore]
		public string CommandLine
		{
			get
			{
				var formattedCommand = Command;
				var unformatted = Command;
				if (unformatted != null && unformatted.Contains(' ') && !unformatted.StartsWith("\""))
					formattedCommand = "\"" + unformatted + "\"";

				return formattedCommand + " " + Arguments;
			}
		}

		/// <summary>
		/// Joins the two parts with one space only when both are present, so a part that stands
		/// alone comes back unchanged.
		/// </summary>
		public string TrimmedCommandLine
		{
			get
			{
				if (Command.IsNullOrEmpty()) return Arguments;
				if (Arguments.IsNullOrEmpty()) return Command;
				return Command + " " + Arguments;
			}
		}
		public override int IconIndex => 1;

		/// <summary>
		/// Appends after any existing arguments with one separating space. Null or empty Arguments
		/// are replaced outright.
		/// </summary>
		public void AppendArguments(string arguments)
		{
			if (string.IsNullOrEmpty(Arguments))
				Arguments = arguments;
			else
				Arguments = Arguments + " " + arguments;
		}

		/// <summary>
		/// Changes this instance and returns it for chaining. ReplaceHost works on a copy instead.
		/// </summary>
		public CommandLineAction ReplaceRemoteHost(RemoteHostSettings remoteHost)
		{
			RemoteHost = remoteHost;
			return this;
		}

		/// <summary>
		/// Works on a clone and leaves the given action unchanged. A null action yields a fresh
		/// action that carries only the host.
		/// </summary>
		public static CommandLineAction ReplaceHost(CommandLineAction commandLineAction, RemoteHostSettings remoteHost)
		{
			var result = commandLineAction?.Clone() ?? new CommandLineAction();
			result.ReplaceRemoteHost(remoteHost);
			return result;
		}

		/// <summary>
		/// Appends the pieces in order: one source clause per init file, a cd into the working
		/// directory if one is given, the command, then the arguments. The command stays unquoted
		/// when it is a lone reference such as ${CC} with no spaces, or when it contains '=',
		/// because the || is applied after the &amp;&amp; chain. A null command adds an empty
		/// piece.
		/// </summary>
		public static string BuildCommandLine(string command, string arguments, string workingDirectory, IEnumerable<string> initFiles)
		{
			var result = "";
			foreach (var f in initFiles ?? new string[0])
				StringHelpers.AppendWithSeparator(ref result, "source \"" + f + "\" &&", " ");
			if (!string.IsNullOrEmpty(workingDirectory))
				StringHelpers.AppendWithSeparator(ref result, "cd \"" + workingDirectory + "\" && ", " ");
			if (command == null)
				StringHelpers.AppendWithSeparator(ref result, "", " ");
			else if(command.StartsWith("${") &&  command.EndsWith("}") && !command.Contains(" ") || command.Contains("="))
				StringHelpers.AppendWithSeparator(ref result, command, " ");
			else
				StringHelpers.AppendWithSeparator(ref result, "\"" + command + "\"", " ");
			StringHelpers.AppendWithSeparator(ref result, arguments, " ");
			return result;
		}

		/// <summary>
		/// Uses the quoted CommandLine. AsTargetID is non-null only for SSH hosts, and the working
		/// directory is resolved against the optional base.
		/// </summary>
		public ShellCommand ToPortableProcessRequest(string workingDirectoryBase = null)
		{
			return new ShellCommand(CommandLine, RemoteHost?.AsTargetID, PathApi.Combine(workingDirectoryBase, WorkingDirectory, PathSemanticsFlags.Default), Environment);
		}

		public CommandLineAction WithFullPath(string rootDir)
		{
			var clone = Clone();
			clone.WorkingDirectory = PathApi.Combine(rootDir, WorkingDirectory, PathSemanticsFlags.Default);
			return clone;
		}

		/// <summary>
		/// Tokenizes only to find where the first token ends. That token becomes Command, and the
		/// rest of the original text, trimmed, becomes Arguments, so quoting and inner spacing are
		/// kept. For gcc  -o out main.c this gives Command gcc and Arguments -o out main.c.
		/// </summary>
		public static CommandLineAction FromSingleLine(string singleLine)
		{
			var tokens = StringHelpers.SplitCommandLineWithSpans(singleLine, false);
			if (tokens.Count < 2)
			{
				return new CommandLineAction()
				{
					Command = tokens.FirstOrDefault().Text,
				};
			}

			return new CommandLineAction()
			{
				Command = tokens.FirstOrDefault().Text,
				Arguments = singleLine.Substring(tokens[0].End).Trim(),
			};
		}
	}

	public class SimpleCustomActionList : List<CustomActionBase>
	{
		public SimpleCustomActionList()
		{
		}

		public SimpleCustomActionList(IEnumerable<CustomActionBase> actions) : base(actions)
		{
		}

		/// <summary>
		/// Summarizes the count, for example (empty), (1 action) or (3 actions).
		/// </summary>
		public override string ToString()
		{
			if (this.Count == 0)
				return "(empty)";
			if (this.Count == 1)
				return "(1 action)";
			return $"({Count} actions)";
		}
	}
}
