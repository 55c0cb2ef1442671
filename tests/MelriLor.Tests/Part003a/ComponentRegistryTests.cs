using System;
using System.IO;
using System.Linq;
using MeldeTia.Components;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public interface IGreeter
	{
		string Greet();
	}

	[Component("greeter", typeof(string), typeof(IGreeter), FriendlyName = "Greeter")]
	[ExtensionProbing(".greet", 5)]
	[VisibleChunk("greeting")]
	public class Greeter : IGreeter
	{
		readonly string _name;
		public Greeter(string name) { _name = name; }
		public string Greet() => "hello " + _name;
	}

	[Component("broken", typeof(int), typeof(IGreeter))]
	public class GreeterWithoutIntConstructor : IGreeter
	{
		public GreeterWithoutIntConstructor(string name) { }
		public string Greet() => null;
	}

	public class ComponentRegistryTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-components-" + Guid.NewGuid().ToString("N"));

		public ComponentRegistryTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		[Fact]
		public void ScannedPlugInComponentsAreCreatedByIdAndInterface()
		{
			string plugIn = typeof(Greeter).Assembly.Location;
			string basePath = Path.GetDirectoryName(plugIn);
			string registryFile = Path.Combine(root, ComponentRegistry.RegistryFileName);
			XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(basePath, new[] { plugIn, Path.Combine(root, "missing.dll") }), registryFile);

			var registry = new ComponentRegistry(basePath, registryFile);
			Assert.Equal("hello world", registry.GetComponent<string, IGreeter>("greeter").Convert("world").Greet());
			Assert.Null(registry.GetComponent<string, IGreeter>("broken"));
			Assert.Null(registry.GetComponent<string, IDisposable>("greeter"));
			Assert.Equal(new[] { plugIn }, registry.AssemblyFiles.Select(Path.GetFullPath));
			Assert.Equal("Greeter", registry.GetComponentForFile<string, IGreeter>("a.GREET").Component.UserFriendlyName);
			var chunk = registry.AllVisibleChunks.Single();
			Assert.Equal(typeof(Greeter).FullName, chunk.Chunks.Single().ClassName);
		}
	}
}
