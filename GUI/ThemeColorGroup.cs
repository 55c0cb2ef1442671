/*
 * Keeps one color set per enum type, each holding an entry per public enum member keyed by its
 * integer value, and hands these sets out as typed brush maps or editors. AddColorSet builds a
 * set, stores it and registers it with the ThemeManager as a settings subtree named group\set, and
 * also as a color collection when the group was created for theming. Lookups convert enum values
 * to int and return null for an unregistered type, an unknown code or a color that was never set.
 */
using MeldeTia.Settings;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

public class ThemeColorGroup : ColorSourceBase, IThemeBrushSource, IColorRegistry
{
	ThemeManager _Manager;
	readonly string _Name;
	readonly bool _RegisterForTheming;
	Dictionary<Type, StaticColorSet> _ColorSets = new Dictionary<Type, StaticColorSet>();

	public ThemeColorGroup(ThemeManager manager, string name, bool registerForTheming)
	{
		_Manager = manager;
		_Name = name;
		_RegisterForTheming = registerForTheming;
	}

	public int Generation => _Manager.Revision;

	public Color? GetTokenColor(object token)
	{
		if (token == null)
			return null;

		// The runtime type of the token chooses the set, so the token must be a boxed value of a
		// registered enum.
		if (_ColorSets.TryGetValue(token.GetType(), out var set))
			return set.GetColor(Convert.ToInt32(token));

		return null;
	}

	void AddSet(Type type, StaticColorSet set, string name)
	{
		_ColorSets[type] = set;
		_Manager.RegisterSubtree(_Name + "\\" + name, set);
		if (_RegisterForTheming)
			_Manager.RegisterColorCollection(type, set);
	}

	[ExposedMethod]
	public IEnumBrushMap<TColorCode> GetBrushProvider<TColorCode>() where TColorCode : Enum
	{
		var result = _ColorSets.GetOrDefault(typeof(TColorCode)) as IEnumBrushMap<TColorCode>;
		if (result == null)
			throw new Exception(typeof(TColorCode) + " is not registered with the color manager");
		return result;
	}

	[ExposedMethod]
	public IEnumBrushEditor<TColorCode> AddColorSet<TColorCode>(string name, RegistrationFlags flags = RegistrationFlags.SkipZeroValue) where TColorCode : Enum
	{
		// A second registration of the same enum type throws unless AllowExisting is passed, in
		// which case the existing set is returned and the new name and flags are ignored.
		if (_ColorSets.TryGetValue(typeof(TColorCode), out var existing))
		{
			if ((flags & RegistrationFlags.AllowExisting) != 0)
				return (IEnumBrushEditor<TColorCode>)existing;

			throw new Exception(string.Format("{0} is already registered", typeof(TColorCode)));
		}

		// With the default SkipZeroValue flag, a member whose value is 0 gets no entry, so both
		// its color and its brush read as null.
		var set = new TypedColorSet<TColorCode>((flags & RegistrationFlags.SkipZeroValue) != 0);
		AddSet(typeof(TColorCode), set, name);
		return set;
	}

	void IColorRegistry.AddColorSet<TColorCode>(string name, RegistrationFlags flags)
	{
		AddColorSet<TColorCode>(name, flags);
	}

	class StaticColorSet : BoundSettingContainerBase, IIndexedBrushSource
	{
		Type _EnumType;
		Dictionary<int, ColorEntry> _Entries = new Dictionary<int, ColorEntry>();

		public StaticColorSet(Type enumType, bool skipZeroValue)
		{
			_EnumType = enumType;
			foreach (var field in enumType.GetFields(BindingFlags.Static | BindingFlags.Public))
			{
				int value = Convert.ToInt32(field.GetValue(null));
				// Members that share a value share one entry, and the field read last sets its
				// name.
				if (!skipZeroValue || value != 0)
					_Entries[value] = new ColorEntry(field);
			}
		}

		public Brush GetBrush2(int code) => _Entries.GetOrDefault(code)?.Brush;

		protected void SetColor(int code, Color color)
		{
			var entry = _Entries.GetOrDefault(code);
			if (entry != null)
				entry.Value = color;
		}

		public override IEnumerable<IBoundSettingNode> EnumerateItems() => _Entries.Values.ToArray();

		internal Color? GetColor(int code)
		{
			if (_Entries.TryGetValue(code, out var entry))
			{
				Color color = entry.Value;
				// The default Color, with every channel zero, counts as unset and is reported as
				// null.
				if (color == default(Color))
					return null;
				return color;
			}

			return null;
		}

		protected class ColorEntry : ISettingValueNode<Color>, ISettingBase, IBoundSettingNode
		{
			Color _Value;
			Brush _Brush;
			readonly string _Name;

			public ColorEntry(FieldInfo field)
			{
				_Name = field.Name;
			}

			public Color Value
			{
				get => _Value;
				set
				{
					// Assigning an equal color keeps the cached brush; a change drops it, so the
					// next Brush read builds a new one.
					if (_Value == value)
						return;
					_Value = value;
					_Brush = null;
				}
			}

			public string Name => _Name;

			public Brush Brush
			{
				get
				{
					// Built on first read and reused afterwards; stays null while the color is the
					// default.
					if (_Brush == null && _Value != default(Color))
						_Brush = new SolidColorBrush(_Value);
					return _Brush;
				}
			}
		}
	}

	class TypedColorSet<TColorCode> : StaticColorSet, IEnumBrushMap<TColorCode>, IEnumBrushEditor<TColorCode> where TColorCode : Enum
	{
		public TypedColorSet(bool skipZeroValue)
			: base(typeof(TColorCode), skipZeroValue)
		{
		}

		public Brush GetBrush(TColorCode code) => GetBrush2(Convert.ToInt32(code));

		public void SetColor(TColorCode code, Color color) => base.SetColor(Convert.ToInt32(code), color);
	}
}
