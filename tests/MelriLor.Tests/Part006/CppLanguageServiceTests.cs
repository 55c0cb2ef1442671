using System;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using Xunit;

namespace MelriLor.Tests.Part006
{
	public class CppLanguageServiceTests
	{
		[Fact]
		public void CppServiceStartsOnTheEngineAndPushesItsSettings()
		{
			var project = new CppProject("/src/app/app.vgdbproj", null);
			var indexer = project.FileTracker.GetIndexer();
			var service = Part004.Drivers.Registry.GetComponentForFile<VisualGdbLanguageServiceProps, ICodeOrganizationService>("/src/app/main.cpp").Convert(new VisualGdbLanguageServiceProps { Project = project });

			Assert.IsType<CppLanguageService>(service);
			Assert.Same(project.GetServiceHost().GetSettings<CppLanguageServiceSettings>().GetCurrent(), indexer.CurrentSettings);
			var changed = new CppLanguageServiceSettings();
			project.GetServiceHost().GetSettings<CppLanguageServiceSettings>().Set(changed);
			Assert.Same(changed, indexer.CurrentSettings);
			((IDisposable)service).Dispose();
			Assert.Null(indexer.CurrentSettings);
			project.GetServiceHost().GetSettings<CppLanguageServiceSettings>().Set(new CppLanguageServiceSettings());
			Assert.Null(indexer.CurrentSettings);
		}

		[Fact]
		public void ProjectDocumentInvalidatesOnlyReparseableDocuments()
		{
			var project = new CppProject("/src/app/app.vgdbproj", null);
			var reparseable = new ReparseableDocumentState();
			project.FileTracker.Documents.Add(new TrackedDocument(reparseable));
			project.FileTracker.Documents.Add(new TrackedDocument(new DocumentState()));

			new ProjectDocument(project, null, 0).RefreshItems();

			Assert.False(reparseable.IsValid);
		}
	}
}
