/*
 * Maps enum types to containers of per-member vector geometry strings and publishes them in a
 * virtual folder under the path given by IconEnumAttribute. A container is built the first time a
 * type is asked for, or explicitly by RegisterType. AttachTree applies a settings tree to the
 * whole folder, and Register later applies the attached tree's matching subfolder to containers
 * created after that. GetSettingResult turns an enum value into its member's geometry, rescaled to
 * a requested height, and BuildTree exports the folder as a new settings tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using MeldeTia;
using MeldeTia.Collections;
using MeldeTia.Settings;
using MeldeTia.Tools;

public class IconEnumRegistry
{
	public const string UndefinedValue = "UNDEFINED";

	SettingsTree _AttachedTree;

	EnumIconContainer GetContainerForEnum(Type t)
	{
		// A null result is cached for types without the attribute too, so the attribute lookup
		// runs once per type and IsRegistered stays false for them.
		if (!_ContainersByEnumerationType.TryGetValue(t, out var result))
		{
			var attr = t.GetCustomAttributes(typeof(IconEnumAttribute), true)?.FirstOrDefault() as IconEnumAttribute;
			if (attr != null)
				result = Register(t, attr.Path, attr.ForcedSize);

			_ContainersByEnumerationType[t] = result;
		}

		return result;
	}

	public bool IsRegistered(Type t)
	{
		return GetContainerForEnum(t) != null;
	}

	public void RegisterType(Type enumType, string rootFolder, int forcedSize)
	{
		Register(enumType, rootFolder, forcedSize);
	}

	EnumIconContainer Register(Type t, string path, int forcedSize)
	{
		var result = new EnumIconContainer(t, forcedSize);
		// The container goes into the type dictionary and the icon folder in one step, so a second
		// registration of the same type replaces the dictionary entry.
		_IconFolder.RegisterElementRecursively(path, _ContainersByEnumerationType[t] = result, default(VirtualFolder.ElementReplacementPolicy));

		if (_AttachedTree != null)
		{
			var subfolder = _AttachedTree.Root.LookupOutermostElementForPath<VirtualFolder>(path, out var length);
			// Values are applied only when the lookup matched the whole path, meaning the attached
			// tree has a folder exactly at this registration path.
			if (subfolder != null && length == path.Length)
				SettingsStoreBase.SettingTreeUtil.ApplyFolderValues(_AttachedTree, result, subfolder,
					new SettingsTree.SettingLinkResolver(_AttachedTree), SettingsStoreBase.CreateDefaultFormatter());
		}

		return result;
	}

	public SettingsTree BuildTree()
	{
		SettingsTree tree = new SettingsTree(false);
		SettingsStoreBase.SettingTreeUtil.BuildFolderTree(tree.Root, _IconFolder, null, SettingsStoreBase.CreateDefaultFormatter());
		return tree;
	}

	public bool HasAnyValues
	{
		get => _ContainersByEnumerationType.Values.Any(c => c != null && c.HasValues);
	}

	VirtualFolder _IconFolder = new VirtualFolder(null);
	Dictionary<Type, EnumIconContainer> _ContainersByEnumerationType = new Dictionary<Type, EnumIconContainer>();

	public void AttachTree(SettingsTree tree)
	{
		_AttachedTree = tree;
		SettingsStoreBase.SettingTreeUtil.ApplyTreeValues(tree, _IconFolder, tree.Root, new SettingsTree.SettingLinkResolver(tree), SettingsStoreBase.CreateDefaultFormatter());
	}

	public IconGeometry GetSettingResult(object value, IndexHolder size)
	{
		if (value == null)
			return default;

		// An unregistered type, or a member with no node, yields default(IconGeometry).
		return GetContainerForEnum(value.GetType())?.Resolve(Convert.ToInt32(value), size) ?? default;
	}

	public class EnumIconContainer : BoundSettingContainerBase
	{
		readonly Type _EnumType;
		readonly int _ForcedSize;

		/// <summary>
		/// Reports true when at least one member has a defined value.
		/// </summary>
		public bool HasValues => _Items.Any(item => item != null && !item.IsUndefined);

		CompactArray<GeometryNode> _Items = new CompactArray<GeometryNode>(1024, 4, 3);

		public EnumIconContainer(Type enumerationType, int forcedSize)
		{
			_EnumType = enumerationType;
			_ForcedSize = forcedSize;

			foreach (var fld in _EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var value = Convert.ToInt32(fld.GetValue(null));
				// Because zero-valued members get no node, resolving 0 always yields default.
				if (value == 0)
					continue;	//Ignore None types

				_Items.ProvideSlot(value) = new GeometryNode(this, fld);
			}
		}

		public override IEnumerable<IBoundSettingNode> EnumerateItems() => _Items.WhereNotNullArray();

		public IconGeometry Resolve(int value, IndexHolder size)
		{
			return _Items?.TryGet(value)?.BuildSetting(_ForcedSize, size) ?? default;
		}

		class GeometryNode : ISettingValueNode<string>, ISettingBase, IBoundSettingNode
		{
			readonly FieldInfo _ItemField;
			double _BaseHeight;
			/// <summary>
			/// A node starts as UndefinedValue, so HasValues stays false until settings assign real
			/// geometry.
			/// </summary>
			string _Value = UndefinedValue;

			public GeometryNode(EnumIconContainer parent, FieldInfo itemField)
			{
				_ItemField = itemField;
			}

			public string Name => _ItemField.Name;

			public string Value
			{
				get => _Value;
				set => _Value = value;
			}

			public bool IsUndefined => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

			/// <summary>
			/// Splits on single spaces and multiplies each token that parses as an
			/// invariant-culture number, so "M 0 0 L 10 20" with factor 2 becomes "M 0 0 L 20 40".
			/// After an "A" or "a" token only the next token is scaled and the four after it are
			/// left unchanged; other tokens such as commands are kept as they are.
			/// </summary>
			static string ScaleGeometry(string geometry, double factor)
			{
				string[] tokens = geometry.Split(' ');
				for (int i = 0; i < tokens.Length; i++)
				{
					if (tokens[i] == "A" || tokens[i] == "a")
					{
						if (double.TryParse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var radius))
							tokens[i + 1] = (radius * factor).ToString(CultureInfo.InvariantCulture);
						i += 5;
					}
					else if (double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
						tokens[i] = (number * factor).ToString(CultureInfo.InvariantCulture);
				}
				return string.Join(" ", tokens);
			}

			public IconGeometry BuildSetting(int forcedSize, IndexHolder size)
			{
				if (IsUndefined)
					return default;

				// Value has the form "geometry|key=value;key=value"; only the key linejoin is
				// read, case-insensitively, and text that does not parse as a PenLineJoin falls
				// back to Miter, its default.
				var parts = Value.Split('|');
				var geometryText = parts[0];
				var lineJoin = PenLineJoin.Miter;

				if (parts.Length > 1)
				{
					foreach (var option in parts[1].Split(';'))
					{
						var kv = StringHelpers.SplitKeyValue(option, '=', null, null);
						if (kv.Key.ToLower() == "linejoin")
							lineJoin = EnumParser<PenLineJoin>.TryParse(kv.Value).GetValueOrDefault();
					}
				}

				// The unscaled height is measured once and cached for later calls.
				if (_BaseHeight == 0)
					_BaseHeight = new IconGeometry(Geometry.Parse(geometryText), PenLineJoin.Miter).Size.Height;

				// The factor maps the base height to the requested size: a 16-unit-high geometry
				// with size.Index 24 is scaled by 1.5, turning "L 10 16" into "L 15 24".
				geometryText = ScaleGeometry(geometryText, size.Index / _BaseHeight);
				return new IconGeometry(Geometry.Parse(geometryText), lineJoin);
			}
		}
	}
}
