/*
 * Lets a class declare element names for probing, more than once if needed. Each declaration
 * becomes a ByElementName rule whose Score is the given priority.
 */
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ElementNameProbingAttribute : Attribute, IProbingSource
{
	public readonly string ElementNames;
	public readonly int Priority;
	
	public ElementNameProbingAttribute(string elementNames, int priority) { ElementNames = elementNames; Priority = priority; }
	public MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule { get { return new MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByElementName { ElementNames = ElementNames, Score = Priority }; } }
}
