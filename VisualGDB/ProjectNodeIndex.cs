/*
 * Maps document paths to project nodes for one project tree, locking the dictionary around every
 * access. Nodes update it recursively as children are added or removed, and lookups return the
 * node, its tree path or its owner information.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

internal class ProjectNodeIndex
{
    readonly Dictionary<ZalmeZa.Documents.DocumentPath, ProjectNode> _Nodes = new Dictionary<ZalmeZa.Documents.DocumentPath, ProjectNode>();

    internal NodePath GetItemPath(ZalmeZa.Documents.DocumentPath path)
    {
        lock (_Nodes)
        {
            ProjectNode node = _Nodes.GetOrDefault(path);
            // An unknown path gives a default NodePath.
            if (node == null)
                return default(NodePath);
            return node.GetPath();
        }
    }

    internal ProjectNode FindNode(ZalmeZa.Documents.DocumentPath path)
    {
        lock (_Nodes)
            return _Nodes.GetOrDefault(path);
    }

    internal void UpdateIndex(ProjectNode node, IndexChange change)
    {
        ZalmeZa.Documents.DocumentPath path = node.Path;
        // Nodes without a valid path are not indexed, but their children still are. When the same
        // path is added twice, the later node is kept.
        if (path.IsValid)
        {
            lock (_Nodes)
            {
                if (change == IndexChange.Add)
                    _Nodes[path] = node;
                else
                    _Nodes.Remove(path);
            }
        }

        foreach (ProjectNode child in node.Children)
            UpdateIndex(child, change);
    }

    internal OwnerInfo FindOwnerInfo(ZalmeZa.Documents.DocumentPath path)
    {
        ProjectNode node = FindNode(path);
        if (node != null)
            return node.GetOwnerInfo();
        return null;
    }

    public enum IndexChange
    {
        Add = 0,
        Remove = 1,
    }
}
