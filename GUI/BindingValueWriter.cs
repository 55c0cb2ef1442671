/*
 * Writes a value back through a WPF data binding to its source object, using reflection to resolve
 * a dotted binding path to the object that owns the last segment and the property on it.
 * SetBoundValue builds a writer for an element's binding and, if nothing was written, can set the
 * dependency property directly. TrySetValue calls SetBoundValue again when the resolved owner is
 * itself an element, so a write can pass through a chain of bindings.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;

public class BindingValueWriter
{
	public readonly object Target;
	public readonly PropertyInfo TargetProperty;
	public readonly BindingExpression Binding;

	/// <summary>
	/// Walks each path segment but the last, starting from DataItem or, when that is null,
	/// sourceObject. For example, path "Settings.Width" gives Target = DataItem.Settings and
	/// TargetProperty = its Width. Any exception, including a null intermediate value, is swallowed
	/// and leaves the writer unbound.
	/// </summary>
	public BindingValueWriter(BindingExpression expression, object sourceObject=null)
	{
		Binding = expression;
		if (expression != null)
		{
			try
			{
				var segments = expression.ParentBinding.Path.Path.Split('.');
				if(segments.Length == 1)
				{
					Target = expression.DataItem ?? sourceObject;
					TargetProperty = Target?.GetType().GetProperty(segments[0]);
				}
				else
				{
					object source = expression.DataItem ?? sourceObject;
					foreach(string s in segments.Take(segments.Length - 1))
					{
						var prop = source.GetType().GetProperty(s);
						source = prop.GetValue(source, new object[0]);
						if(source == null)
							throw new Exception("No target for " + prop.Name);
					}
					TargetProperty = source.GetType().GetProperty(segments.Last());
					Target = source;
				}
			}
			catch
			{
			}
		}
	}

	public static void SetBoundValue(FrameworkElement element, DependencyProperty property, object value, BindingWriteFlags flags = BindingWriteFlags.FallBackToSetValue)
	{
		// FallBackToDataContext falls back to DataContext when the binding has no DataItem;
		// FallBackToSetValue sets the dependency property directly when no bound source could be
		// written.
		bool useDataContext = (flags & BindingWriteFlags.FallBackToDataContext) != 0;
		if (!new BindingValueWriter(element.GetBindingExpression(property), useDataContext ? element.DataContext : null).TrySetValue(value) && (flags & BindingWriteFlags.FallBackToSetValue) != 0)
			element.SetValue(property, value);
	}

	public bool IsBound => TargetProperty != null && Target != null;

	public bool TrySetValue(object value)
	{
		if(!IsBound)
			return false;

		// If the owner is an element with a dependency property of the same name, the write goes
		// through that property's own binding, and true is returned whatever that write did.
		if (Target is FrameworkElement element)
		{
			foreach (PropertyDescriptor disctoried in TypeDescriptor.GetProperties(element, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) }))
			{
				if (disctoried.Name == TargetProperty.Name && DependencyPropertyDescriptor.FromProperty(disctoried) is DependencyPropertyDescriptor descriptor)
				{
					SetBoundValue(element, descriptor.DependencyProperty, value, BindingWriteFlags.FallBackToSetValue);
					return true;
				}
			}
		}

		var valueType = value?.GetType();
		var converters = valueType?.GetCustomAttributes(typeof(TypeConverterAttribute), false)?.FirstOrDefault();
		// A converter is used only when the value's own type declares TypeConverterAttribute
		// (inherited attributes are ignored) and the property type cannot take the value as it is.
		// A null value skips this step.
		if (converters is TypeConverterAttribute conv && !TargetProperty.PropertyType.IsAssignableFrom(valueType))
		{	TypeConverter instance = Activator.CreateInstance(Type.GetType(conv.ConverterTypeName)) as TypeConverter;
			if (instance == null)
				throw new Exception("Failed to create a type converter for " + conv.ConverterTypeName);
			value = instance.ConvertTo(value, TargetProperty.PropertyType);
		}

		{	TargetProperty.SetValue(Target, value);
			return true;
		}
	}

}
