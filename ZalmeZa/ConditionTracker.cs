/*
 * Tracks if/elseif/else/endif nesting as a stack with the innermost active branch on top.
 * ProcessCommand must be given each command in source order. The branches of one if chain share a
 * BranchGroup, so the whole chain can be reached from its current branch. GetBranches returns the
 * open branches, innermost first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ConditionTracker
{
	Stack<ConditionalBranch> _sections = new Stack<ConditionalBranch>();

	public bool HasOpenBlocks => _sections.Count > 0;

	public ConditionalBranch[] GetBranches() => _sections.ToArray();

	public class ConditionalBranch
	{
		public readonly CommandInvocation Command;
		public readonly BranchGroup Group;

		/// <summary>
		/// The new branch adds itself to the group, or to a new group when none is passed in.
		/// </summary>
		public ConditionalBranch(CommandInvocation command, BranchGroup group = null)
		{
			Group = group ?? new BranchGroup();
			Command = command;
			Group.Branches.Add(this);
		}

		public override string ToString() => Command.ToString();
	}

	public class BranchGroup
	{
		public List<ConditionalBranch> Branches = new List<ConditionalBranch>();
	}

	public bool ProcessCommand(CommandInvocation stmt)
	{
		// The keyword is lowercased, so matching ignores case.
		string keyword = stmt.Name.ToLower();

		switch (keyword)
		{
			case "if":
				_sections.Push(new ConditionalBranch(stmt));
				return true;

			case "elseif":
			case "else":
				// An else or elseif with no open if is ignored and returns false.
				if (_sections.Count <= 0)
					break;

				var lastSection = _sections.Pop();

				// An else branch stores a default invocation, so its Command has no name. Example:
				// if(A) followed by elseif(B) leaves one stack entry, the elseif branch, whose
				// group holds both branches.
				if (stmt.Name.ToLower() == "else")
					lastSection = new ConditionalBranch(default(CommandInvocation), lastSection.Group);
				else
					lastSection = new ConditionalBranch(stmt, lastSection.Group);

				_sections.Push(lastSection);
				return true;
			case "endif":
				// endif returns false even when it closes a block, and an unmatched endif is
				// ignored.
				if (_sections.Count > 0)
					_sections.Pop();
				break;
		}

		return false;
	}
}
