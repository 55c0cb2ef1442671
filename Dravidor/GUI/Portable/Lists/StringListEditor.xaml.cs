/*
 * Edits a plain sequence of strings by exposing it as the Array property and feeding it to the
 * base editor as an EditableList. A new Array value builds a new list. Each later change in that
 * list is written back to Array through ProcessListChange.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Dravidor.GUI.Portable.Lists
{
    public class StringListEditor : GenericListEditor
    {
        public StringListEditor()
        {
        }
        
        public static readonly TypedProperty<IEnumerable<string>> ArrayProperty = DependencyPropertyFactory<IEnumerable<string>>.RegisterFrameworkProperty<StringListEditor>(nameof(Array), null, PropertyOptions.Required);
        public IEnumerable<string> Array
        {
            get => ArrayProperty.GetValue(this);
            set => ArrayProperty.SetValue(this, value);
        }

        /// <summary>
        /// Writes the list's values back to Array only when this call holds _Breaker first. This
        /// keeps the Array change it causes from building a new list inside OnPropertyChanged.
        /// </summary>
        void ProcessListChange(EditableList newList)
        {
            using (var l = _Breaker.Acquire())
                if (l.IsFirstHolder)
                    Array = newList.Values;
        }

        readonly ReferenceCounter _Breaker = new ReferenceCounter();
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ArrayProperty.IsProperty(e.Property))
                using (var l = _Breaker.Acquire())
                    if (l.IsFirstHolder)
                    {
                        // Each new Array gets a fresh EditableList and its own ItemsChanged
                        // handler. Assigning it to List then rebuilds the base model's items.
                        var newList = new EditableList(e.NewValue as IEnumerable<string>, true);
                        newList.ItemsChanged += () => ProcessListChange(newList);
                        List = newList;
                    }
			
        }
    }
}
