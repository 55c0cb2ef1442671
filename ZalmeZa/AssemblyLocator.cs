using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

/// <summary>
/// Resolves listed assemblies from known local files when normal probing fails.
/// </summary>
public class AssemblyLocator
{
    bool _EventSubscribed;
    Dictionary<string, string> _KnownAssemblies = new Dictionary<string, string>();
    public AssemblyLocator()
    {
    }

    /// <summary>
    /// Subscribes to the AssemblyResolve event and resolves requests for the given assembly by looking 
    /// it up in the directory of the given calling assembly.
    /// </summary>
    public void RegisterAssemblyDirectory(string targetAssemblyName, Assembly callingAssembly)
    {
        if (callingAssembly != null && callingAssembly.Location != null)
            RegisterAssemblyDirectory(targetAssemblyName, Path.GetDirectoryName(callingAssembly.Location));
    }

    /// <summary>
    /// Subscribes to the AssemblyResolve event and resolves requests for the given assembly by looking 
    /// it up in the given directory.
    /// </summary>
    public void RegisterAssemblyDirectory(string targetAssemblyName, string directory)
    {
        if (directory == null)
            return;
        // The file must exist at registration time; otherwise the call is ignored and the name is
        // not registered.
        string fileName = Path.Combine(directory, targetAssemblyName + ".dll");
        if (File.Exists(fileName))
        {
            _KnownAssemblies[targetAssemblyName] = fileName;
            // The handler is attached once, however many names are registered, and is never
            // detached.
            if (!_EventSubscribed)
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(OnAssemblyResolve);
                _EventSubscribed = true;
            }
        }
    }

    Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        // Only the simple name before the first comma is compared, so any version, culture or key
        // in the request is ignored.
        string takenPart = StringHelpers.BeforeFirst(args.Name, ',', null);
        string fullName;
        if (takenPart != null && _KnownAssemblies.TryGetValue(takenPart, out fullName))
            return Assembly.LoadFrom(fullName);
        else
            return null;
    }
}
