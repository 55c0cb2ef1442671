using System;
using System.IO;
using System.Linq;
using MeldeTia.Components;
using Dravidor.LanguageDriver.CSharp;
using Xunit;

namespace MelriLor.Tests.Part002
{
	public class DriverRegistryTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "melrilor-registry-" + Guid.NewGuid().ToString("N"));

		public DriverRegistryTests() => Directory.CreateDirectory(root);

		public void Dispose() => Directory.Delete(root, true);

		[Fact]
		public void RegistryGivesTheCSharpDriverForACsFileAndItTokenizesAndOutlinesIt()
		{
			var program = typeof(CSharpLanguageDriver).Assembly.Location;
			var basePath = Path.GetDirectoryName(program);
			var registryFile = Path.Combine(root, ComponentRegistry.RegistryFileName);
			XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(basePath, new[] { program }), registryFile);

			var drivers = new ComponentRegistry(basePath, registryFile).GetComponents<DriverInitArgs, IDriverInfo>(true);
			var forCs = drivers.Single(d => d.Component.ProbingRules.OfType<ComponentRegistrySnapshot.ProbingRule.ByExtension>().Any(r => r.Extensions.Split(';').Contains(".cs")));
			Assert.Equal("csharp", forCs.Component.ID);

			var driver = forCs.Convert(new DriverInitArgs(null, null));
			Assert.Equal(typeof(CSharpTokenType), driver.TokenType);
			var request = driver.CreateSession(new SessionContext(), null).CreateTokenizationRequestTemplate();
			request.Name = "class C { }";
			IMatchableNode state = null;
			Assert.Equal(4, driver.CreateSession(new SessionContext(), null).Tokenizer.TokenizeLine(request, ref state).Count());
			Assert.Equal("C", driver.OutlineParser.ComputeSemanticOutline(new LocatedReference("class C { }", 0), null).TopLevelNodes.Single().Name.PrimaryName);
		}
	}
}
