/*
 * Declares the search commands; each method serves two menu commands through its bool argument, so
 * Find covers Find and Replace, and GoToNextMatch covers the next and previous match.
 */
using MeldeTia.Settings;
using Dravidor.ObjectSystem;
using System.IO.Ports;
using System.Windows.Markup;
using System.Xml.Serialization;

namespace ZalmeZa.Parsing
{
	[CommandNamespace("Search", ParentNamespace = "_Edit/Search")]
	public interface ISearchCommandTarget : ISystematicCommandTarget
	{
		[CommandWithArgument("Find...", false)]
		[AlternateCommandWithArgument("Replace...", true)]
		void Find(ICommandExecutor mods, bool replace);

		[CommandWithArgument("Next Match", false)]
		[AlternateCommandWithArgument("Previous Match", true)]
		void GoToNextMatch(ICommandExecutor mods, bool isBackward);
	}
}
