using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The findings of the load-time checks of the open projects; they are reported together once
/// every project has been checked.
/// </summary>
public class ProjectStepCollection
{
	readonly List<string> _Problems = new List<string>();

	public string[] Problems => _Problems.ToArray();

	public void Add(string problem) => _Problems.Add(problem);

	public void RunCheckFinished()
	{
		foreach (var problem in _Problems)
			NotificationRouter.Notify(new Notification(problem));
	}
}

public static class BuildStepChecker
{
	/// <summary>
	/// Checks a project once it has loaded: that it loaded, and that the files it lists exist.
	/// </summary>
	public class LoadTimeChecker : IDisposable
	{
		readonly ProjectConfiguration _Project;
		readonly ProjectStepCollection _Steps;

		public LoadTimeChecker(ProjectConfiguration project, ProjectStepCollection steps)
		{
			_Project = project;
			_Steps = steps;
		}

		public void RunChecks()
		{
			if (_Project.GetState().Status != ConfigurationLoadStatus.Loaded)
			{
				_Steps.Add(_Project.GetDescription() + " did not load");
				return;
			}
			var items = new List<ProjectItemDescriptor>();
			_Project.FillItems(items);
			foreach (var item in items)
				if (item.Kind == ModelNodeKind.File && !File.Exists(item.Path))
					_Steps.Add(string.Format("{0}: {1} does not exist", _Project.GetDescription(), item.Path));
		}

		public void Dispose()
		{
		}
	}
}
