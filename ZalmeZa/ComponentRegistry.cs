/*
 * Loads a component registry snapshot from XML, indexes its components by ID and interface name,
 * and hands out factories that load a component's assembly and construct it on first use.
 * ScanSnapshot builds a new snapshot by loading the given assemblies in a temporary AppDomain and
 * reading ComponentAttribute, probing and chunk attributes from their types. GetComponent looks up
 * one component by ID and interface type. GetComponents returns every component for an interface,
 * optionally only those with probing rules. Each registration caches one factory, and each factory
 * caches the constructor it found.
 */
using System.Linq;
using MeldeTia.Tools;

public partial class ComponentRegistry
{
	public const string RegistryFileName = "ComponentRegistry.xml";
	public string BasePath;
	private readonly MeldeTia.Components.ComponentRegistrySnapshot _snapshot;
	protected readonly System.Collections.Generic.Dictionary<ComponentKey, ComponentRegistration> Entries = new System.Collections.Generic.Dictionary<ComponentKey, ComponentRegistration>();
	
	public ComponentRegistry(string basePath, string registryFile)
	{
		BasePath = basePath;
		_snapshot = XmlSerializationHelper.LoadFile<MeldeTia.Components.ComponentRegistrySnapshot>(registryFile, new System.Type[0]);
		// An entry later in the snapshot replaces an earlier one with the same ID and interface
		// name, because the indexer assignment overwrites.
		foreach (var component in _snapshot.Components)
			Entries[new ComponentKey(component)] = new ComponentRegistration(this, component);
	}
	
	public MeldeTia.Components.ComponentRegistrySnapshot.ChunkContainingAssembly[] AllVisibleChunks { get { return _snapshot.VisibleChunks; } }
	/// <summary>
	/// T2 is the interface type; its full name plus id forms the lookup key. T1 is the single
	/// constructor argument type, and null is returned when nothing matches.
	/// </summary>
	public IComponentFactory<T1, T2> GetComponent<T1, T2>(string id)
	{
		var key = new ComponentKey(id, typeof(T2));
		ComponentRegistration registration;
		if (!Entries.TryGetValue(key, out registration))
			return null;
		return registration.GetInstance<T1, T2>();
	}
	/// <summary>
	/// Joins each component's relative assembly path onto BasePath and drops duplicates, so an
	/// assembly holding several components is listed once.
	/// </summary>
	public System.Collections.Generic.IEnumerable<string> AssemblyFiles { get { return _snapshot.Components.Select(component => GetAssemblyPath(component)).Distinct(); } }
	
	public static MeldeTia.Components.ComponentRegistrySnapshot ScanSnapshot(string basePath, string[] assemblyFiles)
	{
		// The separate domain lets the scanned assemblies be unloaded afterwards instead of
		// staying loaded in the caller's domain. Its base directory is the folder holding this
		// assembly, so the scanner type can be loaded there.
		var domain = System.AppDomain.CreateDomain("AssemblyScanningDomain", null, new System.AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) });
		try
		{
			// AssemblyScanner derives from MarshalByRefObject, so Scan runs inside the new domain
			// and only the serializable snapshot is passed back.
			return ((AssemblyScanner)domain.CreateInstanceAndUnwrap(System.Reflection.Assembly.GetExecutingAssembly().FullName, typeof(AssemblyScanner).FullName)).Scan(basePath, assemblyFiles);
		}
		finally
		{
			// Unloading sits in finally, so the domain is released even when Scan throws.
			System.AppDomain.Unload(domain);
			System.GC.Collect();
		}
	}
	
	public System.Collections.Generic.List<IComponentFactory<T1, T2>> GetComponents<T1, T2>(bool withProbingRulesOnly)
	{
		var result = new System.Collections.Generic.List<IComponentFactory<T1, T2>>();
		// Only the interface name is needed here, so the key is built with a null ID.
		string interfaceName = new ComponentKey(null, typeof(T2)).InterfaceName;
		foreach (var entry in Entries)
			if (entry.Key.InterfaceName == interfaceName)
			{
				var instance = entry.Value.GetInstance<T1, T2>();
				// A component is skipped only when withProbingRulesOnly is set and its rule array
				// is null or empty.
				if (instance != null)
					if (!withProbingRulesOnly || !instance.Component.ProbingRules.IsNullOrEmpty())
						result.Add(instance);
			}
		return result;
	}
	
	private string GetAssemblyPath(MeldeTia.Components.ComponentRegistrySnapshot.Component component) { return System.IO.Path.Combine(BasePath, component.AssemblyFile); }
	
	/// <summary>
	/// Factory for one component. It resolves the class in the component's assembly, calls the
	/// constructor that takes a single T1, and returns the result as T2.
	/// </summary>
	private class ComponentInstance<T1, T2> : ComponentInstanceBase, IComponentFactory<T1, T2>
	{
		private ComponentRegistration _registration;
		private System.Reflection.ConstructorInfo _constructor;
		
		public ComponentInstance(ComponentRegistration registration) { _registration = registration; }
		public MeldeTia.Components.ComponentRegistrySnapshot.Component Component { get { return _registration.ComponentInfo; } }
		public string Label { get { return _registration.Directory; } }
		public T2 Convert(T1 argument)
		{
			//CreateInstance is really slow hence doing it just once
			if (_constructor == null)
			{
				// Loads the assembly from BasePath plus the stored relative path and finds the
				// public constructor taking exactly one T1. Keeping the result lets later calls
				// skip this lookup.
				_constructor = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(_registration.Registry.BasePath, _registration.ComponentInfo.AssemblyFile)).GetType(_registration.ComponentInfo.ClassName).GetConstructor(new[] { typeof(T1) });
				if (_constructor == null)
					throw new System.Exception("Failed to locate object constructor for " + Component.ID);
			}
			return (T2)_constructor.Invoke(new object[] { argument });
		}
	}
	
	/// <summary>
	/// Identity of a registration: the interface's full name plus the component ID. The struct has
	/// only these two fields, so as a dictionary key it compares by both values.
	/// </summary>
	protected struct ComponentKey
	{
		public readonly string InterfaceName;
		public readonly string Id;
		public ComponentKey(MeldeTia.Components.ComponentRegistrySnapshot.Component component) { InterfaceName = component.PrimaryInterface; Id = component.ID; }
		/// <summary>
		/// Uses the interface type's full name, the same form the scanner stores as
		/// PrimaryInterface, so a key built from a type matches a key built from a snapshot entry.
		/// </summary>
		public ComponentKey(string id, System.Type interfaceType) { InterfaceName = interfaceType.FullName; Id = id; }
		public override string ToString() { return Id + " [" + InterfaceName + "]"; }
	}
	
	protected class ComponentRegistration
	{
		public readonly ComponentRegistry Registry;
		public readonly MeldeTia.Components.ComponentRegistrySnapshot.Component ComponentInfo;
		/// <summary>
		/// Created on the first GetInstance call and reused after that.
		/// </summary>
		private ComponentInstanceBase _instance;
		
		public ComponentRegistration(ComponentRegistry registry, MeldeTia.Components.ComponentRegistrySnapshot.Component componentInfo) { Registry = registry; ComponentInfo = componentInfo; }
		public string Directory { get { return System.IO.Path.GetDirectoryName(System.IO.Path.Combine(Registry.BasePath, ComponentInfo.AssemblyFile)); } }
		public IComponentFactory<T1, T2> GetInstance<T1, T2>()
		{
			if (_instance == null)
				_instance = new ComponentInstance<T1, T2>(this);
			// The cast through object lets the stored base type be returned as the generic factory
			// interface.
			return (IComponentFactory<T1, T2>)(object)_instance;
		}
	}
	
	private class AssemblyScanner : System.MarshalByRefObject
	{
		public MeldeTia.Components.ComponentRegistrySnapshot Scan(string basePath, string[] assemblyFiles)
		{
			var components = new System.Collections.Generic.List<MeldeTia.Components.ComponentRegistrySnapshot.Component>();
			var chunksByAssembly = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MeldeTia.Components.ComponentRegistrySnapshot.VisibleChunk>>();
			foreach (string file in assemblyFiles)
				try
				{
					System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(file);
					// AssemblyFile is stored relative to basePath where possible, and
					// GetAssemblyPath later joins it back onto BasePath. A path unrelated to
					// basePath is kept as given.
					string relativePath = PathApi.GetRelativePath2(basePath, file, PathApi.PathMode.ReturnTargetIfUnrelated, MeldeTia.Tools.PathSemanticsFlags.Default);
					foreach (System.Type type in GetLoadableTypes(assembly))
					{
						foreach (object attribute in type.GetCustomAttributes(false))
						{
							var componentAttribute = attribute as ComponentAttribute;
							if (componentAttribute != null)
							{
								try
								{
									// A component must have a constructor taking its declared
									// argument type. If it has none, the type is reported on the
									// console and left out, and scanning continues with the next
									// type.
									if (type.GetConstructor(new[] { componentAttribute.ConstructorArgType }) == null)
										throw new System.Exception(string.Format("{0} does not have a constructor taking {1}", type, componentAttribute.ConstructorArgType.FullName));
									// ProbingRules gathers one rule from each own or inherited
									// attribute implementing IProbingSource, and the resulting
									// array is passed through NullIfEmpty.
									components.Add(new MeldeTia.Components.ComponentRegistrySnapshot.Component
									{
										ID = componentAttribute.ComponentId,
										NodeName = componentAttribute.NodeName,
										UserFriendlyName = componentAttribute.FriendlyName,
										PrimaryInterface = new ComponentKey(componentAttribute.ComponentId, componentAttribute.InterfaceType).InterfaceName,
										AssemblyFile = relativePath,
										ClassName = type.FullName,
										ProbingRules = type.GetCustomAttributes(true).OfType<IProbingSource>().Select(source => source.Rule).ToArray().NullIfEmpty(),
										ReportedCapabilities = componentAttribute.Capabilities
									});
								}
								catch (System.Exception ex)
								{
									System.Console.WriteLine("[" + type.Name + "]: " + ex.Message);
								}
							}
							// Chunk marker attributes are recorded for each assembly whether or
							// not the type is also a component.
							if (attribute is VisibleChunkAttribute || attribute is ContainingChunkAttribute)
								chunksByAssembly.GetOrInsertNew(relativePath).Add(new MeldeTia.Components.ComponentRegistrySnapshot.VisibleChunk(type.FullName, attribute.GetType().FullName));
						}
					}
				}
				catch (System.Exception ex)
				{
					// A failure while loading or reading one assembly is written to the console,
					// and the remaining files are still scanned.
					System.Console.WriteLine("[" + System.IO.Path.GetFileName(file) + "]: " + ex.Message);
				}
			
			// Chunks within each assembly are sorted by class name.
			return new MeldeTia.Components.ComponentRegistrySnapshot
			{
				Components = components.ToArray(),
				VisibleChunks = chunksByAssembly.Select(pair => new MeldeTia.Components.ComponentRegistrySnapshot.ChunkContainingAssembly(pair.Key, pair.Value.OrderBy(chunk => chunk.ClassName).ToArray())).ToArray()
			};
		}
	}
}

public class Identifier
{
	public readonly string Value;
	public Identifier(string value) { Value = value; }
}
