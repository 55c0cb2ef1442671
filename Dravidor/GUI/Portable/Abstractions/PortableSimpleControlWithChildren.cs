/*
 * A control base that keeps its own ordered list of child visuals and reports that list to WPF as
 * both its visual and its logical children. Derived classes change children only through the
 * nested ChildCollection: each of its mutators updates the list and attaches or detaches the
 * visuals on the owning control. GetVisualChild, VisualChildrenCount and LogicalChildren all read
 * the same list, so rendering order, hit-test order and logical-tree order follow list order. The
 * inherited AddVisualChild and AddLogicalChild are hidden behind error-level Obsolete members, so
 * derived code that calls them directly does not compile.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
    public class PortableSimpleControlWithChildren : PortableSimpleControl
    {
        protected ChildCollection Children { get; }

        public PortableSimpleControlWithChildren()
        {
            Children = new ChildCollection(this);
        }

        public bool UpdateLogicalChildren { get; protected set; } = true;

        /// <summary>
        /// Attaches a visual as both a visual and a logical child. It calls the base methods
        /// explicitly because the same-named members on this class are marked obsolete as errors.
        /// </summary>
        void DoAddChild(Visual v)
        {
            base.AddVisualChild(v);
            base.AddLogicalChild(v);
        }
        /// <summary>
        /// Logical children are enumerated straight from the child list, so the logical tree holds
        /// exactly what the collection holds.
        /// </summary>
        protected override System.Collections.IEnumerator LogicalChildren => Children.GetEnumerator();
        /// <summary>
        /// Sealed so that derived classes cannot report visual children that differ from the list;
        /// the index passes straight to the list.
        /// </summary>
        protected sealed override Visual GetVisualChild(int index) => Children[index];
        protected sealed override int VisualChildrenCount => Children.Count;
        /// <summary>
        /// Asks for all of the available space, and for none along a dimension the parent does not
        /// limit.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);

        /// <summary>
        /// The true argument makes any call to these members a compile error, and the new keyword
        /// hides the base methods from derived classes.
        /// </summary>
        [Obsolete("Use VisualChildren.Add() instead", true)]
        protected new void AddVisualChild(Visual a) => base.AddVisualChild(a);
        [Obsolete("Use VisualChildren.Add() instead", true)]
        protected new void AddLogicalChild(object a) => base.AddLogicalChild(a);

        public class ChildCollection : IEnumerable<Visual>
        {
            readonly PortableSimpleControlWithChildren _Control;
            List<Visual> _VisualChildren = new List<Visual>();

            public ChildCollection(PortableSimpleControlWithChildren c)
            {
                _Control = c;
            }

            public int Count => _VisualChildren.Count;
            public Visual this[int index] => _VisualChildren[index];

            public IEnumerator<Visual> GetEnumerator() => _VisualChildren.GetEnumerator();

            /// <summary>
            /// Detaches each visual from the control before emptying the list, because the loop
            /// needs the list contents.
            /// </summary>
            public void Clear()
            {
                foreach(var c in _VisualChildren)
                {
                    _Control.RemoveVisualChild(c);
                    _Control.RemoveLogicalChild(c);
                }
                _VisualChildren.Clear();
            }

            public void Remove(Visual a)
            {
                _VisualChildren.Remove(a);
                _Control.RemoveVisualChild(a);
                _Control.RemoveLogicalChild(a);
            }

            /// <summary>
            /// Drops from the list each child that is a TRem contained in items, then detaches
            /// every member of items from the control.
            /// </summary>
            public void RemoveAll<TRem>(HashSet<TRem> items)
                where TRem : Visual
            {
                _VisualChildren.RemoveAll(a => a is TRem r && items.Contains(r));
                foreach(var m in items)
                {
                    _Control.RemoveVisualChild(m);
                    _Control.RemoveLogicalChild(m);
                }
            }


            /// <summary>
            /// chs is walked twice, once to append and once to attach, so it must yield the same
            /// visuals both times.
            /// </summary>
            public void AddRange(IEnumerable<Visual> chs)
            {
                _VisualChildren.AddRange(chs);
                foreach(var c in chs)
                    _Control.DoAddChild(c);
            }

            public void Add(Visual v)
            {
                _VisualChildren.Add(v);
                _Control.DoAddChild(v);
            }

            /// <summary>
            /// The index sets the child's drawing position; attaching it to the control does not
            /// depend on that position.
            /// </summary>
            public void Insert(int index, Visual v)
            {
                _VisualChildren.Insert(index, v);
                _Control.DoAddChild(v);
            }

            /// <summary>
            /// Detaches by index before the list shrinks, since afterwards index + i would point at
            /// other children. For example, index 2 and count 3 detach entries 2, 3 and 4, then
            /// remove them.
            /// </summary>
            public void RemoveRange(int index, int count)
            {
                for(int i = 0; i < count; i++)
                {
                    _Control.RemoveVisualChild(_VisualChildren[index + i]);
                    _Control.RemoveLogicalChild(_VisualChildren[index + i]);
                }
                _VisualChildren.RemoveRange(index, count);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
