/*
 * Flag set of path transformations combined bitwise; SubstituteSysrootAndVariables equals 3, and
 * Default enables variable substitution only.
 */
using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	[Flags]
	public enum AutoPathTransformationTypes
	{
		None,
		SubstituteVariables = 1,
		SubstituteSysroot = 2,
		SubstituteSysrootAndVariables = SubstituteVariables | SubstituteSysroot,
		MapEmptyPath = 4,

		Default = SubstituteVariables,
	}
}
