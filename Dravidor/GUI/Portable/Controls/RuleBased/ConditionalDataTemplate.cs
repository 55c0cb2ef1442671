/*
 * Defines data templates that accept an item only when its string form equals ExpectedValue, if
 * set, and its type fits DataType, if set, plus a list type holding them.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class ConditionalDataTemplate : DataTemplate
    {
        public string ExpectedValue { get; set; }
        public virtual bool IsMatch(object o, DependencyObject d)
        {
            var ev = ExpectedValue;
            if (ev != null)
            {
                // A null item fails whenever ExpectedValue is set, because a null string never
                // equals a non-null one.
                if (o?.ToString() != ev)
                    return false;
            }

            Type tp = DataType as Type;
            if (tp == null)
                return true;

            // When DataType is a Type, a null item fails, since it has no runtime type to check.
            if (o != null && tp.IsAssignableFrom(o.GetType()))
                return true;

            return false;
        }
    }

    public class ConditionalDataTemplateCollection : List<ConditionalDataTemplate>
    {
    }
}
