/*
 * Lets a class declare file extensions for probing, more than once if needed. Each declaration
 * becomes a ByExtension rule whose Score is the given priority.
 */
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ExtensionProbingAttribute : Attribute, IProbingSource
{
	public readonly string Extensions;
	public readonly int Priority;
	
	public ExtensionProbingAttribute(string extensions, int priority) { Extensions = extensions; Priority = priority; }
	public MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule { get { return new MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByExtension { Extensions = Extensions, Score = Priority }; } }
}
