/*
 * Lets a class declare a model ID for probing, more than once if needed. Each declaration becomes
 * a ByReconstructedModel rule scored by the given priority.
 */
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ModelProbingAttribute : Attribute, IProbingSource
{
	public readonly string ModelId;
	public readonly int Priority;
	
	public ModelProbingAttribute(string modelId, int priority) { ModelId = modelId; Priority = priority; }
	public MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule { get { return new MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByReconstructedModel { ModelID = ModelId, Score = Priority }; } }
}
