/*
 * Hands out theme colors per enum type and also keeps the window icon URI, default style
 * dictionaries and factories for default settings chunks. For a type, a color lookup first tries a
 * table registered through RegisterLazySettings, then a table from RegisterSettings with theming
 * on, and separately finds any color collection that a ThemeColorGroup registered.
 * GetColorProvider prefers that collection over the table. A lazy table is built on its first
 * lookup and kept until ResetBrushCache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Settings;
using MeldeTia.Tools;

public class ThemeManager : SettingsHostBase
{
	string _AppIconUri;
	public readonly ThemeColorGroup CommonColors;
	TextStyleSet _FontSettings;
	readonly List<string> _DefaultStyleSources = new List<string>();
	Dictionary<Type, IIndexedBrushSource> _CachedColorContainers = new Dictionary<Type, IIndexedBrushSource>();
	readonly Dictionary<Type, BrushTable> _CommonColorTypes = new Dictionary<Type, BrushTable>();
	readonly Dictionary<Type, LazyBrushSource> _DeferredCommonColors = new Dictionary<Type, LazyBrushSource>();
	readonly Dictionary<Type, Func<object>> _GenericObjectFactories = new Dictionary<Type, Func<object>>();

	public ThemeManager(string appIconUri)
	{
		_AppIconUri = appIconUri;
		// Created for theming, so each set added to CommonColors is also registered with
		// RegisterColorCollection and found by color lookups.
		CommonColors = new ThemeColorGroup(this, "Common Colors", true);
	}

	public void ApplyWindowIcon(Window window)
	{
		// Only fills in a missing icon; any exception from building the URI or image is ignored
		// and leaves the icon unset.
		if (window.Icon == null && _AppIconUri != null)
		{
			try
			{
				window.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(_AppIconUri));
			}
			catch (Exception)
			{
			}
		}
	}

	public void AddPackResource(Assembly assembly, string relativePath)
	{
		_DefaultStyleSources.Add("pack://application:,,,/" + assembly.GetName().Name + ";component/" + relativePath);
	}

	public void ApplyDefaultStyles(FrameworkElement element)
	{
		// Runs only for an element without a style; each call creates a new dictionary from every
		// source and merges it into that element's resources.
		if (_DefaultStyleSources.Count > 0 && element.Style == null)
		{
			foreach (var src in _DefaultStyleSources)
			{
				var rd = new ResourceDictionary { Source = new Uri(src) };
				element.Resources.MergedDictionaries.Add(rd);
			}

			if (element is Window)
			{
				// The style keyed by the Window type is looked up through the just-merged
				// dictionaries; if none is found, the as cast leaves Style null.
				element.Style = element.FindResource(typeof(Window)) as Style;
				return;
			}
			else if (element is IStyleApplicable)
			{
				(element as IStyleApplicable).ApplyDefaultStyle();
				return;
			}
			else if (element.TryFindResource(element.GetType()) == null && element is System.Windows.Controls.UserControl uc)
			{
				if (uc.TryFindResource(typeof(System.Windows.Controls.UserControl)) is Style style)
					uc.Style = style;
			}
		}
	}

	[ExposedMethod]
	public EnumBrushTable<TColorEnum> RegisterSettings<TColorEnum>(string sectionName, bool registerForTheming) where TColorEnum : struct, Enum
	{
		var chunk = new EnumSettingsContainer<TColorEnum>();
		RegisterSubtree(sectionName, chunk);

		if (registerForTheming)
			_CommonColorTypes[typeof(TColorEnum)] = chunk.ValueStore;
		return chunk.ValueStore;
	}

	public void RegisterLazySettings<TColorEnum>(Func<EnumBrushTable<TColorEnum>> getColorsToThemeAgainst) where TColorEnum : struct, Enum
	{
		// Replaces any earlier lazy registration for the same enum; the delegate is not called
		// until a lookup needs it.
		_DeferredCommonColors[typeof(TColorEnum)] = new LazyBrushSource(() => getColorsToThemeAgainst.Invoke());
	}

	public void ResetBrushCache()
	{
		foreach (var i in _DeferredCommonColors.Values)
			i.ClearCache();
	}

	public static Color? ParseColor(string s) => SettingsHostBase.ValueFormatter.ParseColor(s);

	protected override ReflectedSettingChunkWrapper CreateChunkWrapper<T>(T chunk)
	{
		if (chunk == null) throw new ArgumentNullException(nameof(chunk));
		return new ThemedReflectedSettingWrapper(chunk, null, default(ReflectedSettingChunkWrapper.StructFieldContext), null);
	}

	internal void RegisterColorCollection(Type type, IIndexedBrushSource coll)
	{
		_CachedColorContainers[type] = coll ?? throw new ArgumentNullException(nameof(coll));
	}

	/// <summary>
	/// Returns null when no collection is registered for the enum type of code; code itself must be
	/// non-null.
	/// </summary>
	public Brush GetBrush3(Enum code) => GetColorLookup(code.GetType()).ColorCollection?.GetBrush2(Convert.ToInt32(code));
	
	internal ColorLookup GetColorLookup(Type type)
	{
		if(type == null)
			return new ColorLookup(null, null);

		//First we search all dynamic color sets. If none of them returns a collection for the requested type, look among statically (common) colors.
		BrushTable delayedProviderInstance = _DeferredCommonColors.GetOrDefault(type)?.GetBrushSource();

		// A lazy registration, when it yields a table, hides any table registered for the same
		// type through RegisterSettings.
		if (delayedProviderInstance == null)
			delayedProviderInstance = _CommonColorTypes.GetOrDefault(type);

		var value = _CachedColorContainers.GetOrDefault(type);
		return new ColorLookup(delayedProviderInstance, value);
	}

	[ExposedMethod]
	public IEnumBrushMap<TColorCode> GetColorProvider<TColorCode>(LookupOptions mode) where TColorCode : Enum
	{
		var col = GetColorLookup(typeof(TColorCode));
		// A registered color collection that already implements the typed map is returned as is,
		// ahead of any table.
		if (col.ColorCollection is IEnumBrushMap<TColorCode> result)
			return result;

		if (col.BrushSource != null)
			return new BoundColorProvider<TColorCode>(col.BrushSource, (mode & LookupOptions.UseAlternate) != 0);

		// With neither source present, the method throws only when ThrowIfMissing is set, and
		// otherwise returns null.
		if ((mode & LookupOptions.ThrowIfMissing) != 0)
			throw new Exception("Failed to query colors for " + typeof(TColorCode).Name);

		return null;
	}

	public BrushTable GetColorSource<TColorCode>() => GetColorLookup(typeof(TColorCode)).BrushSource;

	internal TextStyleSet GetFontSettings(Type type)
	{
		if (type == typeof(FontSettingsTarget))
		{
			if (_FontSettings == null)
			{
				// Slot 1 is bold, 2 underlined and 3 both, so bit 0 means bold and bit 1 means
				// underline; slot 0 is left unassigned. The set is built once and shared.
				var runs = new TextStyleSet.StyleRun[4];
				runs[1] = new TextStyleSet.StyleRun { fontWeight = FontWeights.Bold };
				runs[2] = new TextStyleSet.StyleRun { underline = true };
				runs[3] = new TextStyleSet.StyleRun { fontWeight = FontWeights.Bold, underline = true };
				_FontSettings = new TextStyleSet(type, runs);
			}

			return _FontSettings;
		}

		return null;
	}

	public void RegisterValueFactory<TObject>(Func<TObject> factory)
	{
		_GenericObjectFactories[typeof(TObject)] = () => factory.Invoke();
	}

	protected override T CreateDefaultChunk<T>()
	{
		// If no factory is registered, or the factory returns null or an object of another type, a
		// new instance is made through the parameterless constructor.
		return _GenericObjectFactories.GetOrDefault(typeof(T))?.Invoke() as T ?? Activator.CreateInstance<T>();
	}

	[ExposedMethod]
	public IEditableValue<T> ProvideReflectableChunk<T>(string sectionName, T defaultValue) where T : class, new()
	{
		return this.DoProvideReflectableChunk<T>(sectionName, defaultValue);
	}

	class LazyBrushSource
	{
		readonly Func<BrushTable> _GetColorsToThemeAgainst;
		BrushTable _Cached;

		public LazyBrushSource(Func<BrushTable> getColorsToThemeAgainst)
		{
			_GetColorsToThemeAgainst = getColorsToThemeAgainst;
		}

		public BrushTable GetBrushSource()
		{
			// A null result is not cached, so the delegate runs again on every call until it
			// returns a table.
			if (_Cached == null)
				_Cached = _GetColorsToThemeAgainst();

			return _Cached;
		}

		public void ClearCache() => _Cached = null;
	}

	internal struct ColorLookup
	{
		public BrushTable BrushSource;
		public IIndexedBrushSource ColorCollection;
		public bool IsDefined => (BrushSource != null || ColorCollection != null);

		public ColorLookup(BrushTable brushSource, IIndexedBrushSource colorCollection)
		{
			BrushSource = brushSource;
			ColorCollection = colorCollection;
		}
	}

	class BoundColorProvider<TColorCode> : IEnumBrushMap<TColorCode> where TColorCode : Enum
	{
		BrushTable _Table;
		bool _UseAlternate;

		public BoundColorProvider(BrushTable table, bool useAlternate)
		{
			_Table = table;
			_UseAlternate = useAlternate;
		}

		public Brush GetBrush(TColorCode code)
		{
			int index = Convert.ToInt32(code);
			var pair = _Table.slots.TryGet(index);
			// Without UseAlternate the code's slot gives its foreground brush, and with it the
			// background brush.
			if (!_UseAlternate)
				return pair.foreground;
			return pair.background;
		}
	}

	[Flags]
	public enum LookupOptions
	{
		None = 0,
		ThrowIfMissing = 1,
		UseAlternate = 2,
	}
}
