/*
 * Finds a presentation rule, an image or an animation, for an enum icon value. Custom image caches
 * registered per enum type, which decode byte arrays into bitmaps, are consulted first; otherwise
 * a rule container built from the type's IconEnumAttribute maps the member to a path expression,
 * and the attached IKeyedStore resolves that expression to images. Containers are published in a
 * virtual folder; trees passed to AttachTree or LoadTreeFile are copied into one overrides tree
 * and applied to it, and Register applies the matching subfolder to later containers. An icon pack
 * loader named by the attribute supplies a base path for "@" paths and an overrides file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia;
using MeldeTia.Settings;
using Dravidor.GUI.Portable.Controls.RuleBased;
using System.Windows.Media.Imaging;
using System.IO;
using Dravidor.GUI.Portable;
using System.Reflection;
using MeldeTia.Collections;
using MeldeTia.Tools;

public class IconProvider : IRuleLookup
{
	public const string UndefinedValue = "UNDEFINED";

	SettingsTree _OverridesTree;
	IKeyedStore _AttachedResolver;

	/// <summary>
	/// Types without the attribute are cached as null, so the attribute lookup runs once per type.
	/// </summary>
	EnumRuleContainer GetCacheForEnum(Type t)
	{
		if (!_CachesByEnumerationType.TryGetValue(t, out var result))
		{
			var attr = t.GetCustomAttributes(typeof(IconEnumAttribute), true)?.FirstOrDefault() as IconEnumAttribute;
			if (attr != null)
				result = Register(t, attr.Path, attr.ForcedSize, attr.CustomLoaderType);

			_CachesByEnumerationType[t] = result;
		}

		return result;
	}

	/// <summary>
	/// Unlike the lazy lookup, explicit registration throws for a type that lacks
	/// IconEnumAttribute.
	/// </summary>
	public void RegisterTypes(params Type[] types)
	{
		foreach (var t in types)
		{
			var attr = t.GetCustomAttributes(typeof(IconEnumAttribute), true)?.FirstOrDefault() as IconEnumAttribute;
			if (attr != null)
				Register(t, attr.Path, attr.ForcedSize, attr.CustomLoaderType);
			else
				throw new Exception("No IconEnumAttribute on " + t);
		}
	}

	EnumRuleContainer Register(Type t, string path, int forcedSize, Type loader = null)
	{
		// Registration happens once per type; a type already cached, even as null by an earlier
		// lookup, is returned as it stands.
		if (_CachesByEnumerationType.TryGetValue(t, out var result))
			return result;

		RuleBasedIconPackDefinition loadingContext = default;
		if (loader != null)
		{
			// The loader is created through its parameterless constructor; if it is not an
			// IIconPackSource the context stays default and the container counts as local.
			if (Activator.CreateInstance(loader) is IIconPackSource loaderInstance)
				loadingContext = loaderInstance.GetSmallIconsLayout();
		}

		result = new EnumRuleContainer(t, forcedSize, loadingContext);
		_IconFolder.RegisterElementRecursively(path, _CachesByEnumerationType[t] = result, default(VirtualFolder.ElementReplacementPolicy));

		if (_OverridesTree != null)
		{
			var subfolder = _OverridesTree.Root.LookupOutermostElementForPath<VirtualFolder>(path, out var length);
			if (subfolder != null && length == path.Length)
				SettingsStoreBase.SettingTreeUtil.ApplyFolderValues(_OverridesTree, result, subfolder,
					new SettingsTree.SettingLinkResolver(_OverridesTree), SettingsStoreBase.CreateDefaultFormatter());
		}

		// The pack's overrides file is loaded after the container is in the folder, so its values
		// reach the new container.
		if (loadingContext.IsRegistered())
			LoadTreeFile(loadingContext.OverridesFile);

		return result;
	}

	public SettingsTree BuildTree()
	{
		SettingsTree tree = new SettingsTree(false);
		SettingsStoreBase.SettingTreeUtil.BuildFolderTree(tree.Root, _IconFolder, null, SettingsStoreBase.CreateDefaultFormatter());
		// Folders left without values are dropped from the exported tree.
		tree.RemoveEmptyFolders();
		return tree;
	}

	public void AttachResolver(IKeyedStore resolver)
	{
		// Re-attaching the same resolver is allowed; switching to a different one throws.
		if (_AttachedResolver != null && _AttachedResolver != resolver)
			throw new Exception("Icon resolver already attached");

		_AttachedResolver = resolver;
	}

	public bool HasRules
	{
		get => _CachesByEnumerationType.Values.Any(c => c != null && c.HasValues);
	}

	public void LoadTreeFile(string fileName)
	{
		if (!File.Exists(fileName))
			return;

		var res = SettingsTree.Load(fileName, false);
		AttachTree(res);
	}

	public void AttachTree(SettingsTree tree)
	{
		if (_OverridesTree == null)
			_OverridesTree = new SettingsTree(false);

		_OverridesTree.CopyFrom(tree);
		// The whole overrides tree is applied to the entire folder each time, not just the newly
		// copied tree.
		SettingsStoreBase.SettingTreeUtil.ApplyTreeValues(_OverridesTree, _IconFolder, _OverridesTree.Root, new SettingsTree.SettingLinkResolver(_OverridesTree), SettingsStoreBase.CreateDefaultFormatter());
	}

	public PresentationRule LookupRule(object icon)
	{
		var t = icon?.GetType();
		if (t == null)
			return null;

		// A custom cache result is used only when it produced an image; otherwise lookup falls
		// back to the enum rule container.
		if (_CachesByValueType.Count > 0)
		{
			if (_CachesByValueType.TryGetValue(t, out var typedCache))
			{
				var typedResult = typedCache.GetRule(icon);
				if (typedResult?.Image != null)
					return typedResult;
			}
		}

		return GetCacheForEnum(t)?.GetRule(Convert.ToInt32(icon), _AttachedResolver);
	}


	public void RegisterCustomIcons<T>(Func<T, byte[]> resourceByID, int forcedSize) where T : struct, Enum
	{
		_CachesByValueType.GetOrInsert(typeof(T), t => new ImageCache(o => o is T ? resourceByID((T)o) : null, forcedSize));
	}

	public void RegisterCustomIcons(Type enumType, Func<object, byte[]> resourceByID, int forcedSize)
	{
		_CachesByValueType.GetOrInsert(enumType, t => new ImageCache(o => o?.GetType() == enumType ? resourceByID(o) : null, forcedSize));
	}

	public SizedImage GetImage(object icon)
	{
		if (icon == null)
			return default;

		var pr = this.LookupRule(icon);
		// ResourceKey is set only for single-path rules, which carry the resolved source path.
		return new SizedImage(pr?.Image, pr?.ForcedImageSize, (pr as KeyedPresentationRule)?.ResourceKey);
	}

	VirtualFolder _IconFolder = new VirtualFolder(null);
	Dictionary<Type, EnumRuleContainer> _CachesByEnumerationType = new Dictionary<Type, EnumRuleContainer>();
	Dictionary<Type, ImageCache> _CachesByValueType = new Dictionary<Type, ImageCache>();

	public class EnumRuleContainer : BoundSettingContainerBase, ISettingMarker, IEnumerableSetting, IBoundSettingNode
	{
		readonly Type _EnumType;
		readonly int _ForcedSize;
		public readonly RuleBasedIconPackDefinition source;

		/// <summary>
		/// Reports true when at least one member has a defined value.
		/// </summary>
		public bool HasValues => _Items.Any(item => item != null && !item.IsUndefined);

		CompactArray<EnumRuleNode> _Items = new CompactArray<EnumRuleNode>(1024, 4, 3);

		public EnumRuleContainer(Type enumerationType, int forcedSize, RuleBasedIconPackDefinition loadingContext)
		{
			_EnumType = enumerationType;
			_ForcedSize = forcedSize;
			source = loadingContext;

			foreach (var fld in _EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var value = Convert.ToInt32(fld.GetValue(null));
				if (value == 0)
					continue;	//Ignore None types

				_Items.ProvideSlot(value) = new EnumRuleNode(this, fld);
			}
		}

		public override IEnumerable<IBoundSettingNode> EnumerateItems() => _Items.WhereNotNullArray();

		public PresentationRule GetRule(int value, IKeyedStore resolver)
		{
			return _Items?.TryGet(value)?.BuildRule(resolver, _ForcedSize);
		}

		/// <summary>
		/// A container is local when no icon pack source was registered for its type.
		/// </summary>
		public bool IsLocal() => !source.IsRegistered();

		class EnumRuleNode : ISettingValueNode<string>, ISettingBase, IBoundSettingNode
		{
			readonly FieldInfo _ItemField;
			readonly EnumRuleContainer _Parent;
			PresentationRule _Cache;
			string _Value = UndefinedValue;

			public EnumRuleNode(EnumRuleContainer parent, FieldInfo itemField)
			{
				_Parent = parent;
				_ItemField = itemField;
			}

			public string Name => _ItemField.Name;

			public string Value
			{
				get => _Value;
				set => _Value = value;
			}

			public bool IsUndefined => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

			SizedImage ResolveRelativeIconPath(IKeyedStore provider, string path)
			{
				// With a registered pack, "@icons/a.png" and BasePath "pack/" give
				// "pack/icons/a.png"; without a provider the result is an empty SizedImage.
				if (_Parent.source.IsRegistered() && path != null && path.StartsWith("@"))
					path = _Parent.source.BasePath + path.Substring(1);

				return provider == null ? default : provider.Lookup(path);
			}

			public PresentationRule BuildRule(IKeyedStore provider, int forcedSize)
			{
				if (IsUndefined)
					return null;

				// The built rule is kept in _Cache, so later calls return it directly; overlay
				// rules are the exception.
				if (_Cache == null)
				{
					string pathExpression = Value;

					// "${name}" placeholders are expanded from the provider's Entries.
					if (pathExpression.Contains("${"))
						pathExpression = EnvironmentSyntax.Expand(pathExpression, EnvironmentSyntax.DollarBraces, l => provider?.Entries?.GetOrDefault(l));

					if (pathExpression.Contains("{"))
					{
						// A "{start-end}" range becomes animation frames: "img{1-3}.png" resolves
						// img1.png, img2.png and img3.png at a 200 interval, and frames whose
						// image has no source are skipped.
						Regex re = new Regex("^(.*?)(\\{(\\d+)-(\\d+)\\})(.*?)$");
						var match = re.Match(pathExpression);
						if (match.Success)
						{
							var prefix = match.Groups[1].Value;
							var start = int.Parse(match.Groups[3].Value);
							var end = int.Parse(match.Groups[4].Value);
							var suffix = match.Groups[5].Value;
							AnimatedImageCollection collection = new AnimatedImageCollection() { Interval = 200 };
							for (int i = start; i <= end; i++)
							{
								var reconstitutedExpression = string.Format("{0}{1}{2}", prefix, i, suffix);
								var image = ResolveRelativeIconPath(provider, reconstitutedExpression);
								if (image.Source != null)
									collection.Images.Add(image.Source);
							}
							_Cache = new PresentationRule() { Animation = collection };
						}
					}

					if (_Cache == null)
					{
						// "a + b" overlays two resolved images; this rule is returned without
						// being cached, so it is composed again on each call.
						var addition = StringHelpers.SplitKeyValue(pathExpression, " + ", null, null);
						if (addition.Key != null)
						{
							var img1 = ResolveRelativeIconPath(provider, addition.Key);
							var img2 = ResolveRelativeIconPath(provider, addition.Value);
							return new PresentationRule { Image = ImageComposer.Overlay(img1.Source, img2.Source), ForcedImageSize = forcedSize };
						}

						var icon = ResolveRelativeIconPath(provider, pathExpression);
						_Cache = new KeyedPresentationRule { Image = icon.Source, ForcedImageSize = forcedSize, ResourceKey = icon.SourcePath };
					}
				}

				return _Cache;
			}
		}
	}

	class KeyedPresentationRule : PresentationRule
	{
		public string ResourceKey;
	}

	/// <summary>
	/// Decodes each integer value's image bytes once and stores the resulting rule by value.
	/// </summary>
	class ImageCache
	{
		Func<object, byte[]> _ResourceByID;
		int _ForcedSize;
		CompactArray<PresentationRule> _Items = new CompactArray<PresentationRule>(1024, 4, 3);

		public ImageCache(Func<object, byte[]> resourceByID, int forcedSize)
		{
			_ResourceByID = resourceByID;
			_ForcedSize = forcedSize;
		}

		public PresentationRule GetRule(object value)
		{
			int intValue = Convert.ToInt32(value);
			// A failed or null decode still stores an empty rule, so that value is not decoded
			// again.
			if (_Items.TryGet(intValue) == null && value != null)
			{
				var rule = new PresentationRule();
				try
				{
					var data = _ResourceByID(value);
					if (data != null)
					{
						var bmp = new BitmapImage();
						bmp.BeginInit();
						var stream = new MemoryStream(data);
						bmp.StreamSource = stream;
						bmp.EndInit();
						rule.Image = bmp;
						rule.ForcedImageSize = _ForcedSize;
					}
				}
				catch
				{
				}
				_Items.ProvideSlot(intValue) = rule;
			}
			return _Items[intValue];
		}
	}
}
