/*
 * Builds an in-memory tree of named elements: each folder maps child names to elements, and each
 * element records the folder and name it was attached under, so full paths are rebuilt by walking
 * up through parents. Registering by path splits the path into names, then gets or creates each
 * intermediate folder through ProvideSubfolder. It then attaches the item in the last folder under
 * a replacement policy. Subfolder creation, child storage, enumeration and removal go through
 * virtual members, so a derived folder can keep extra bookkeeping in step with the dictionary.
 */
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MeldeTia
{
    /// <summary>
    /// Any of the elements that can be registered by VirtualFolder
    /// </summary>
    public abstract class VirtualPathElement : IVirtualPathElement
    {
        public VirtualFolder Parent { get; private set; }
        public string NameOnly { get; private set; }
        /// <summary>
        /// The name given here lasts only until the element is attached, because OnAttachedToParent
        /// overwrites both name and parent.
        /// </summary>
        public VirtualPathElement(string nameOnly = null)
        {
            NameOnly = nameOnly;
        }
        public void OnAttachedToParent(VirtualFolder parent, string name)
        {
            this.Parent = parent;
            this.NameOnly = name;
        }
        public override string ToString()
        {
            // GetFullPath joins the names of the parents and this element with '/'. A detached
            // element with no name yields null, which is shown as '(unnamed)'.
            return this.GetFullPath() ?? "(unnamed)";
        }
    }

    /// <summary>
    /// This class implements a 'virtual' file system consisting of nested folders, each containing a number of other (nested) folders and objects
    /// </summary>
    public class VirtualFolder : VirtualPathElement, IVirtualItemWithChildren
    {
        /// <summary>
        /// Keyed by each child's own name with the default string comparer, so names are
        /// case-sensitive and one name holds one element.
        /// </summary>
        Dictionary<string, IVirtualPathElement> _Contents = new Dictionary<string, IVirtualPathElement>();
        public VirtualFolder(string nameOnly = null)
            : base(nameOnly)
        {
        }

        /// <summary>
        /// Depth-first, each parent before its children, produced lazily. It goes through
        /// DirectChildren, so an override of that property sets the order, and any nested item with
        /// children is descended into, whether it is a folder or not.
        /// </summary>
        private static IEnumerable<IVirtualPathElement> GetChildrenRecursively(IVirtualItemWithChildren item)
        {
            foreach (var child in item.DirectChildren)
            {
                yield return child;
                if (child is IVirtualItemWithChildren nested)
                    foreach (var c in GetChildrenRecursively(nested))
                        yield return c;
            }
        }

        public IEnumerable<IVirtualPathElement> AllChildrenRecursively => GetChildrenRecursively(this);
        public virtual IEnumerable<IVirtualPathElement> DirectChildren => _Contents.Values;

        protected virtual VirtualFolder DoCreateSubfolder()
        {
            return new VirtualFolder();
        }

        /// <summary>
        /// Returns the folder already registered under the name and throws if a non-folder holds
        /// it. Otherwise it creates one with DoCreateSubfolder, so derived folders get subfolders
        /// of their own type; attaching with Throw cannot conflict because the name was just found
        /// free.
        /// </summary>
        public VirtualFolder ProvideSubfolder(string nameOnly)
        {
            IVirtualPathElement existing;
            if (_Contents.TryGetValue(nameOnly, out existing))
            {
                if (existing is VirtualFolder folder)
                    return folder;
                else
                    throw new Exception($"Cannot create a virtual folder at {nameOnly} because it already contains another item");
            }
            var subfolder = DoCreateSubfolder();
            this.AttachItem(subfolder, nameOnly, ElementReplacementPolicy.Throw);
            return subfolder;
        }

        /// <summary>
        /// With Throw, any existing element under the name makes this throw. With KeepOld, an
        /// existing element of type T is returned unchanged and el is not attached; an existing
        /// folder of another type is replaced by el when el is a folder, after its children move
        /// into el; anything else throws. With Replace the new element overwrites the entry.
        /// </summary>
        private T AttachItem<T>(T el, string nameOnly, ElementReplacementPolicy policy) where T : IVirtualPathElement
        {
            if (_Contents.TryGetValue(nameOnly, out var existing))
            {
                bool replace = false;
                if (policy == VirtualFolder.ElementReplacementPolicy.KeepOld)
                {
                    if (existing is T old)
                        return old;
                    else if ((existing as VirtualFolder) is VirtualFolder oldFolder)
                    {
                        if ((el as VirtualFolder) is VirtualFolder nf)
                        {
                            replace = true;
                            nf.MoveChildrenFrom(oldFolder);
                        }
                    }
                }
                else if (policy == VirtualFolder.ElementReplacementPolicy.Replace)
                    replace = true;

                if (!replace)
                    throw new Exception($"Another object is registered at {this.GetFullPath('/')}/{nameOnly}: {existing}");
            }
            // The element is stored before its parent and name are set; when replacing, the
            // dictionary slot is overwritten.
            DoAddChild(nameOnly, el);
            el.OnAttachedToParent(this, nameOnly);
            return el;
        }

        protected virtual void DoAddChild(string name, IVirtualPathElement child)
        {
            _Contents[name] = child;
        }

        /// <summary>
        /// Each child is re-parented to this folder under its old name, then the source dictionary
        /// is emptied so no child stays registered in two folders.
        /// </summary>
        private void MoveChildrenFrom(VirtualFolder other)
        {
            foreach (var kv in other._Contents)
            {
                DoAddChild(kv.Key, kv.Value);
                kv.Value.OnAttachedToParent(this, kv.Key);
            }
            other._Contents.Clear();
        }

        /// <summary>
        /// Gets a direct child by its name, or null if none is registered.
        /// </summary>
        public IVirtualPathElement TryGetElement(string nameOnly)
        {
            return _Contents.GetOrDefault(nameOnly);
        }

        /// <summary>
        /// Adds an existing item to the folder based on the path. All intermediate virtual folders are created automatically. The path should not include the leading '/'
        /// </summary>
        public T RegisterElementRecursively<T>(string relativePath, T el, ElementReplacementPolicy policy = ElementReplacementPolicy.Throw) where T : IVirtualPathElement
        {
            // Both separators are accepted, so 'a\b/c' becomes 'a', 'b', 'c'. A leading or doubled
            // separator yields an empty name, which becomes a subfolder whose name is the empty
            // string.
            var nameParts = relativePath.Replace('\\', '/').Split('/');
            return RegisterElementRecursively(nameParts, 0, el, policy);
        }
        /// <summary>
        /// Adds an existing item to the folder based on the path components. All intermediate virtual folders are created automatically. The path should not include the leading '/'
        /// </summary>
        public T RegisterElementRecursively<T>(string[] nameParts, T el, ElementReplacementPolicy policy = ElementReplacementPolicy.Throw) where T : IVirtualPathElement
        {
            return RegisterElementRecursively(nameParts, 0, el, policy);
        }

        private T RegisterElementRecursively<T>(string[] nameParts, int startIndex, T el, ElementReplacementPolicy policy) where T : IVirtualPathElement
        {
            // The last name is attached in the current folder, and each earlier name descends into
            // a subfolder, created if missing. For 'a','b','x' the call runs from this folder to a
            // to b and attaches x in b.
            if (startIndex == nameParts.Length - 1)
                return AttachItem(el, nameParts[startIndex], policy);
            else
                return ProvideSubfolder(nameParts[startIndex]).RegisterElementRecursively(nameParts, startIndex + 1, el, policy);
        }

        /// <summary>
        /// Walks the specified path and returns the last element of type <typeparamref name="T"/> found along it. <paramref name="nestedStartOffset"/> receives the offset in the path right after that element.
        /// </summary>
        public T LookupOutermostElementForPath<T>(string path, out int nestedStartOffset) where T : class
        {
            // Example: for 'a/b/c' where b is a T with no folder c below it, the walk visits a,
            // then b (candidate b, offset 4), then c (null). It returns b with offset 4, so
            // path.Substring(4) is 'c'. After a missing name or a non-folder, the element stays
            // null, so nothing deeper can match.
            T candidate = null;
            var element = (IVirtualPathElement)this;
            nestedStartOffset = 0;
            int startIndex = 0;
            while (startIndex < path.Length)
            {
                int sepIndex = path.IndexOfAny(new char[] { '/', '\\' }, startIndex);
                string nameOnly;
                if (sepIndex < 0)
                    nameOnly = path.Substring(startIndex);
                else
                    nameOnly = path.Substring(startIndex, sepIndex - startIndex);

                // With no separator left, pointing at the last character makes the next start
                // equal path.Length and ends the loop. A trailing separator likewise ends the loop
                // without looking up an empty name.
                if (sepIndex < 0)
                    sepIndex = path.Length - 1;

                element = (element as VirtualFolder)?.TryGetElement(nameOnly);
                startIndex = sepIndex + 1;

                if (element is T typedElement)
                {
                    nestedStartOffset = startIndex;
                    candidate = typedElement;
                }
            }
            return candidate;
        }

        /// <summary>
        /// Only the name is used here; the element argument serves overrides that track children by
        /// reference.
        /// </summary>
        public virtual void RemoveChild(string nameOnly, IVirtualPathElement el)
        {
            _Contents.Remove(nameOnly);
        }

        /// <summary>
        /// Selects what AttachItem does when a name is already taken.
        /// </summary>
        public enum ElementReplacementPolicy
        {
            Throw,
            KeepOld,
            Replace,
        }
    }
}
