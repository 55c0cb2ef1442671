/*
 * Extends the reflection-based settings wrapper so that Brush and SolidColorBrush members appear
 * as color settings and PortableFontSpecifier members appear as font settings. Nested objects are
 * wrapped by this same class. Readonly fields are dropped, and all other members, including
 * read-only properties, are handled by the base wrapper.
 */
using MeldeTia.Settings;
using MeldeTia.Text;
using Dravidor.GUI.Portable.Theming;
using System;
using System.Windows;
using System.Windows.Media;
using System.Reflection;

public class ThemedReflectedSettingWrapper : ReflectedSettingChunkWrapper, ISettingMarker, IEnumerableSetting, IBoundSettingNode
{
	public ThemedReflectedSettingWrapper(object realSettings, string name = null, ReflectedSettingChunkWrapper.StructFieldContext context = default(ReflectedSettingChunkWrapper.StructFieldContext), ObservableSettingsPageAttribute attribute = null)
		: base(realSettings, name, context, attribute)
	{
	}

	protected override IEnumerableSetting CreateNestedWrapper(string name, object valueToWrap, ReflectedSettingChunkWrapper.StructFieldContext context = default(ReflectedSettingChunkWrapper.StructFieldContext), ObservableSettingsPageAttribute attribute = null)
	{
		return new ThemedReflectedSettingWrapper(valueToWrap, name, context, attribute);
	}

	protected override IBoundSettingNode TryCreateItem(FieldInfo field)
	{
		// Returning null drops the field; it is not passed to the base class.
		if (field.IsInitOnly)	//Such fields are likely that we don't want to expose
			return null;
		var fieldType = field.FieldType;

		if (fieldType == typeof(System.Windows.Media.Brush) || fieldType == typeof(System.Windows.Media.SolidColorBrush))
			return new BrushSettingNode(this, field.Name, () => field.GetValue(Object) as System.Windows.Media.Brush, v => field.SetValue(Object, v));

		if (fieldType == typeof(PortableFontSpecifier))
			return new DirectFieldWrapper<PortableFontSpecifier>(this, field);

		return base.TryCreateItem(field);
	}

	protected override IBoundSettingNode TryCreateItem(PropertyInfo property)
	{
		// Read-only properties skip the themed checks and go straight to the base class.
		if (property.CanWrite)
		{
			var propType = property.PropertyType;
			if (propType == typeof(System.Windows.Media.Brush) || propType == typeof(System.Windows.Media.SolidColorBrush))
				return new BrushSettingNode(this, property.Name, () => property.GetValue(Object, new object[0]) as System.Windows.Media.Brush, v => property.SetValue(Object, v, new object[0]));

			if (propType == typeof(PortableFontSpecifier))
				return new DirectPropertyWrapper<PortableFontSpecifier>(this, property);
		}
		return base.TryCreateItem(property);
	}

	/// <summary>
	/// Forwards to the wrapped object only when it implements IImportAware; otherwise it does
	/// nothing.
	/// </summary>
	public void NotifyImportCompleted()
	{
		(Object as IImportAware)?.OnImportCompleted();
	}

	/// <summary>
	/// Exposes a brush member as a Color through the supplied getter and setter delegates.
	/// </summary>
	class BrushSettingNode : ISettingValueNode<Color>, ISettingBase, IBoundSettingNode
	{

		ReflectedSettingChunkWrapper _parent;
		readonly Func<System.Windows.Media.Brush> _getter;
		readonly Action<System.Windows.Media.Brush> _setter;
		readonly string _name;

		public BrushSettingNode(ReflectedSettingChunkWrapper parent, string name, Func<System.Windows.Media.Brush> getter, Action<System.Windows.Media.Brush> setter)
		{
			_parent = parent;
			_getter = getter;
			_setter = setter;
			_name = name;
		}

		public Color Value
		{
			get
			{
				var brush = _getter() as SolidColorBrush;
				if (brush != null)
					return brush.Color;
				return default(Color);
			}
			set
			{
				// The default color is stored as a SolidColorBrush of that fully transparent
				// color, not as null. Any non-solid brush reads back as the default color.
				_setter(new SolidColorBrush(value));
			}
		}

		public string Name { get { return _name; } }
	}
}
