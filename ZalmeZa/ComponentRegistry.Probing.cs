using System;

public partial class ComponentRegistry
{
	/// <summary>
	/// Gives the component of interface T2 whose extension rule claims the file, the highest score
	/// first. A rule lists file name endings separated by ';', e.g. ".cmake;CMakeLists.txt", and
	/// they match without regard to case. Null when no rule claims the file.
	/// </summary>
	public IComponentFactory<T1, T2> GetComponentForFile<T1, T2>(string fileName)
	{
		IComponentFactory<T1, T2> best = null;
		int bestScore = int.MinValue;
		foreach (var component in GetComponents<T1, T2>(true))
			foreach (var rule in component.Component.ProbingRules)
			{
				var byExtension = rule as MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByExtension;
				if (byExtension == null || byExtension.Score <= bestScore)
					continue;
				foreach (var ending in byExtension.Extensions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					if (fileName.EndsWith(ending.Trim(), StringComparison.OrdinalIgnoreCase))
					{
						best = component;
						bestScore = byExtension.Score;
						break;
					}
			}
		return best;
	}

	/// <summary>
	/// The types of the assembly that load; one that needs an assembly missing on this machine
	/// leaves out only itself, not the other components of the file.
	/// </summary>
	internal static Type[] GetLoadableTypes(System.Reflection.Assembly assembly)
	{
		try
		{
			return assembly.GetTypes();
		}
		catch (System.Reflection.ReflectionTypeLoadException ex)
		{
			return Array.FindAll(ex.Types, type => type != null);
		}
	}
}
