/*
 * Finds theme resource keys by reflection and exposes them as editable color and font settings
 * whose values live in the application's resource dictionary. Static classes in ActiveControl's
 * namespace become groups, and their matching key properties become nodes. On first write a key is
 * replaced by a ResourceHolder that also keeps the value, so reads work without an Application.
 * ApplyThemeToApplication rewrites each node's current value so the values reach the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Reflection;
using MeldeTia.Settings;
using Dravidor.GUI.Portable.CommonThemeKeys;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.Portable;

public class ThemeResourceContainer : BoundSettingContainerBase, ISettingMarker, IEnumerableSetting, IBoundSettingNode
{
	/// <summary>
	/// Serves as the resource dictionary key for one key property and keeps the last value written
	/// to it.
	/// </summary>
	protected class ResourceHolder
	{
		PropertyInfo _prop;
		object _resource;

		public ResourceHolder(PropertyInfo property)
		{
			_prop = property;
		}

		public object Value2 { get => _resource; set => _resource = value; }

		public override string ToString()
		{
			return _prop.Name;
		}
	}
	const bool RoundToLayout = true;

	const string BrushKeySuffix = "BrushKey";
	const string FontKeySuffix = "FontFamilyKey";
	const string SizeKeySuffix = "FontSizeKey";
	readonly Type _activeControlType = typeof(ActiveControl);

	public static readonly ThemeResourceContainer Instance = new ThemeResourceContainer();

	public override IEnumerable<IBoundSettingNode> EnumerateItems()
	{
		var types = _activeControlType.Assembly.GetTypes();
		for (int i = 0; i < types.Length; i++)
		{
			var t = types[i];
			if (t.Namespace != _activeControlType.Namespace)
				continue;

			// Only static classes pass this check, because C# emits them as both abstract and
			// sealed. Fonts is left out here and is handled by CreateFontsContainer and the second
			// pass in ApplyThemeToApplication.
			if (!t.IsAbstract || !t.IsSealed)
				continue;

			if (t == typeof(Dravidor.GUI.Portable.CommonThemeKeys.Fonts))
				continue;

			yield return new ThemeKeysContainer(this, t);
		}
	}

	protected virtual void SetResourceValue(PropertyInfo prop, object value)
	{
		// Reuses a holder already stored in the property. Otherwise it creates one and writes it
		// back when the property has a public setter, so later reads use the same key object.
		ResourceHolder keyHolder = prop.GetValue(null, new object[0]) as ResourceHolder;
		if (keyHolder == null)
		{
			keyHolder = new ResourceHolder(prop);
			if (prop.GetSetMethod(false) != null)
				prop.SetValue(null, keyHolder, new object[0]);
		}

		keyHolder.Value2 = value;

		// Without a running Application, the value is kept only in the holder.
		if (System.Windows.Application.Current != null)
			System.Windows.Application.Current.Resources[keyHolder] = value;
	}

	protected virtual object GetResourceValue(PropertyInfo prop)
	{
		var keyObject = prop.GetValue(null, new object[0]);
		var app = System.Windows.Application.Current;

		// When an Application exists, the dictionary lookup is returned. Without one, the holder's
		// stored copy is returned, and a key that is not yet a holder yields null.
		var res = app?.TryFindResource(keyObject);
		if (app == null)
		{
			var wpfKey = keyObject as ResourceHolder;
			if (wpfKey != null)
			{
				return wpfKey.Value2;
			}
		}
		return res;
	}

	public void NotifyImportCompleted()
	{
	}

	protected interface IRefreshable
	{
		void Refresh();
	}
	class ColorSettingNode : ISettingValueNode<Color>, ISettingBase, IBoundSettingNode, IRefreshable
	{
		readonly ThemeResourceContainer _owner;
		PropertyInfo _brushKeyProperty;
		readonly string _name;

		public ColorSettingNode(ThemeResourceContainer owner, PropertyInfo brushKeyProperty, string name)
		{
			_owner = owner;
			_brushKeyProperty = brushKeyProperty;
			_name = name;
		}

		public Color Value
		{
			get
			{
				var brush = _owner.GetResourceValue(_brushKeyProperty) as SolidColorBrush;
				if (brush != null)
					return brush.Color;
				return default(Color);
			}
			set
			{
				// The default color clears the resource to null rather than storing a transparent
				// brush. The getter maps a missing or non-solid brush back to the default color.
				_owner.SetResourceValue(_brushKeyProperty, value != default(Color) ? new SolidColorBrush(value) : null);
			}
		}

		public void Refresh()
		{
			// Writing the current value back installs the holder key and pushes the value into the
			// application resources.
			Value = Value;
		}

		public string Name { get { return _name; } }
	}

	class FontSettingNode : ISettingValueNode<PortableFontSpecifier>, ISettingBase, IBoundSettingNode, IRefreshable
	{
		readonly ThemeResourceContainer _owner;
		PropertyInfo _fontKeyProperty, _sizeKeyProperty;
		readonly string _name;

		public FontSettingNode(ThemeResourceContainer owner, PropertyInfo fontKeyProperty, PropertyInfo sizeKeyProperty, string name)
		{
			_owner = owner;
			_fontKeyProperty = fontKeyProperty;
			_sizeKeyProperty = sizeKeyProperty;
			_name = name;
		}

		public PortableFontSpecifier Value
		{
			get
			{
				var family = _owner.GetResourceValue(_fontKeyProperty) as FontFamily;
				if (family != null)
				{
					var size = _owner.GetResourceValue(_sizeKeyProperty);

					if (size != null)
						return new PortableFontSpecifier { FontFamily = family.ToString(), Size = (int)Convert.ToDouble(size) };
				}
				return default(PortableFontSpecifier);
			}
			set
			{
				// An incomplete specifier, such as the default one the getter returns when either
				// resource is missing, writes nothing.
				if (value.FontFamily == null || value.Size <= 0)
					return;

				_owner.SetResourceValue(_fontKeyProperty, new FontFamily(value.FontFamily));
				_owner.SetResourceValue(_sizeKeyProperty, (double)value.Size);
			}
		}

		public void Refresh()
		{
			Value = Value;
		}

		public string Name { get { return _name; } }
	}

	public BoundSettingContainerBase CreateFontsContainer()
	{
		return new FontsContainer(new ThemeKeysContainer(this, typeof(Dravidor.GUI.Portable.CommonThemeKeys.Fonts)));
	}

	class FontsContainer : BoundSettingContainerBase
	{
		ThemeKeysContainer _keys;

		public FontsContainer(ThemeKeysContainer keys)
		{
			_keys = keys;
		}

		public override IEnumerable<IBoundSettingNode> EnumerateItems()
		{
			yield return _keys;
		}
	}

	class ThemeKeysContainer : IEnumerableSetting, IBoundSettingNode
	{
		readonly ThemeResourceContainer _owner;
		Type _type;

		public ThemeKeysContainer(ThemeResourceContainer owner, Type type)
		{
			_owner = owner;
			_type = type;
		}

		public string Name { get { return _type.Name; } }

		public IEnumerable<IBoundSettingNode> EnumerateItems()
		{
			foreach (var p in _type.GetProperties(BindingFlags.Public | BindingFlags.Static))
			{
				if (p.PropertyType != typeof(object))
					continue;

				if (!p.CanWrite)
					continue;

				// A property named XBrushKey becomes a color node named X. XFontFamilyKey becomes
				// a font node named X only when an XFontSizeKey property exists on the same type.
				if (p.Name.EndsWith(BrushKeySuffix))
					yield return new ColorSettingNode(_owner, p, p.Name.Substring(0, p.Name.Length - BrushKeySuffix.Length));
				else if (p.Name.EndsWith(FontKeySuffix))
				{
					var prefix = p.Name.Substring(0, p.Name.Length - FontKeySuffix.Length);
					var sz = _type.GetProperty(prefix + SizeKeySuffix);
					if (sz != null)
						yield return new FontSettingNode(_owner, p, sz, prefix);
				}
			}
		}
	}

	public void ApplyThemeToApplication(Application app)
	{
		if (app == null)
			return;

		// Called before any node is refreshed.
		Dravidor.GUI.Portable.CommonThemeKeys.Fonts.ProvideDefaultFonts();
		foreach (var node in EnumerateItems())
		{
			var cls = node as IEnumerableSetting;
			if (cls == null)
				continue;
			foreach (var item in cls.EnumerateItems())
				(item as IRefreshable)?.Refresh();
		}
		// Fonts is excluded from EnumerateItems, so its nodes are refreshed in a separate pass.
		foreach (var item in new ThemeKeysContainer(this, typeof(Dravidor.GUI.Portable.CommonThemeKeys.Fonts)).EnumerateItems())
			(item as IRefreshable)?.Refresh();
	}
}
