using System;
using System.IO;
using System.Reflection;
using CppProjectEngine.Interfaces;

namespace MelriLor
{
	/// <summary>
	/// The files the program is started with (the installer associates source files with it): each becomes an editor
	/// document tokenized by the language driver that the component registry gives for its name.
	/// </summary>
	public static class SourceFiles
	{
		/// <summary>
		/// The registry of the program's components; the program is scanned into the folder when its file is missing
		/// or older than the program.
		/// </summary>
		public static ComponentRegistry LoadRegistry(string folder)
		{
			string program = typeof(SourceFiles).Assembly.Location;
			string registryFile = Path.Combine(folder, ComponentRegistry.RegistryFileName);
			if (File.GetLastWriteTimeUtc(registryFile) < File.GetLastWriteTimeUtc(program))
			{
				Directory.CreateDirectory(folder);
				XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(Path.GetDirectoryName(program), new[] { program }), registryFile);
			}
			return new ComponentRegistry(Path.GetDirectoryName(program), registryFile);
		}

		/// <summary>
		/// A file that no language driver claims takes the document driver of the code services driver that claims it
		/// (CMake).
		/// </summary>
		public static EditorDocument Open(ComponentRegistry registry, string path)
		{
			var document = new EditorDocument(null, new TextDocument(File.ReadAllText(path)), false, null, null);
			document.Editor = registry.GetComponentForFile<DriverInitArgs, IDriverInfo>(path)?.Convert(new DriverInitArgs(null, null))?.CreateSession(new SessionContext(), new ScopeInfo())
				?? OpenCodeServices(registry, path);
			return document;
		}

		/// <summary>
		/// The C/C++ service is built only for a project, so a lone C/C++ file stays plain text.
		/// </summary>
		static ILanguageService2 OpenCodeServices(ComponentRegistry registry, string path)
		{
			try
			{
				return registry.GetComponentForFile<VisualGdbLanguageServiceProps, ICodeOrganizationService>(path)?.Convert(new VisualGdbLanguageServiceProps())?.CreateDocumentDriver(new SessionContext(), null);
			}
			catch (TargetInvocationException)
			{
				return null;
			}
		}
	}
}
