/*
 * Holds the serializable data of a component registry: the components found in scanned assemblies,
 * with their probing rules, and per-assembly lists of classes marked as chunks.
 * ComponentRegistry.ScanSnapshot builds this data, and the ComponentRegistry constructor reads it
 * back from XML.
 */
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace MeldeTia.Components
{
	[System.Serializable]
	public class ComponentRegistrySnapshot
	{
		public Component[] Components;
		public ChunkContainingAssembly[] VisibleChunks;
		
		/// <summary>
		/// Orders components by ID. A null ID counts as empty, so it sorts first, and a null array
		/// stays null.
		/// </summary>
		public void Sort() { Components = Components == null ? null : Components.OrderBy(component => component.ID ?? "").ToArray(); }
		
		[System.Serializable]
		public struct VisibleChunk
		{
			public string ClassName;
			public string AttributeName;
			public VisibleChunk(string className, string attributeName) { ClassName = className; AttributeName = attributeName; }
			public override string ToString() { return ClassName; }
		}
		
		[System.Serializable]
		public struct ChunkContainingAssembly
		{
			public string AssemblyFile;
			public VisibleChunk[] Chunks;
			public ChunkContainingAssembly(string assemblyFile, VisibleChunk[] chunks) { AssemblyFile = assemblyFile; Chunks = chunks; }
			public override string ToString() { return AssemblyFile; }
		}
		
		/// <summary>
		/// XmlInclude names the three concrete rule types so the XML serializer can write and read
		/// a ProbingRule array holding any of them.
		/// </summary>
		[System.Serializable, XmlInclude(typeof(ByExtension)), XmlInclude(typeof(ByElementName)), XmlInclude(typeof(ByReconstructedModel))]
		public abstract class ProbingRule
		{
			/// <summary>
			/// Score is copied from the Priority of the probing attribute that produced the rule.
			/// </summary>
			public int Score;
			protected ProbingRule() { }
			
			[System.Serializable]
			public class ByExtension : ProbingRule
			{
				public string Extensions;
			}
			
			[System.Serializable]
			public class ByElementName : ProbingRule
			{
				public string ElementNames;
			}
			
			[System.Serializable]
			public class ByReconstructedModel : ProbingRule
			{
				public string ModelID;
			}
		}
		
		[System.Serializable]
		public struct Component
		{
			public string ID;
			public string PrimaryInterface;
			public string AssemblyFile;
			public string ClassName;
			public string UserFriendlyName;
			public string NodeName;
			public string[] ReportedCapabilities;
			public ProbingRule[] ProbingRules;
		}
	}
}
