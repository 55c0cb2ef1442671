/*
 * Exposes every member of the enum T as a settings node with a foreground and a background colour,
 * stored as brushes in an EnumBrushTable<T>. The constructor reflects over T's public static
 * fields and uses each member's integer value as an index into ValueStore.slots, creating a node
 * and an empty brush pair for it. Each colour node reads and writes its member's slot directly, so
 * settings edits show up in ValueStore at once.
 */
using MeldeTia;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media;

internal class EnumSettingsContainer<T> : BoundSettingContainerBase where T : struct, Enum
{
	readonly EnumValueNode[] Items;
	public readonly EnumBrushTable<T> ValueStore;

	public EnumSettingsContainer()
	{
		var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);
		ValueStore = new EnumBrushTable<T>();
		// Items has one entry per slot of the table; members sharing a value overwrite each
		// other's node, and indices with no member stay null.
		Items = new EnumValueNode[ValueStore.slots.Length];
		foreach (var field in fields)
		{
			int value = Convert.ToInt32(field.GetValue(null));
			Items[value] = new EnumValueNode(this, value, field.Name);
			ValueStore.slots[value] = new BrushTable.BrushPair(null, null);
		}
	}

	public override IEnumerable<IBoundSettingNode> EnumerateItems() => Items;

	class EnumValueNode : IEnumerableSetting, IBoundSettingNode
	{
		EnumSettingsContainer<T> _Parent;
		int _Slot;
		ColorSettingNode[] _Items;
		readonly string _Name;

		public EnumValueNode(EnumSettingsContainer<T> parent, int slot, string name)
		{
			_Parent = parent;
			_Slot = slot;
			_Items = new[] { new ColorSettingNode(this, true), new ColorSettingNode(this, false) };
			_Name = name;
		}

		public string Name => _Name;

		public IEnumerable<IBoundSettingNode> EnumerateItems() => _Items;

		class ColorSettingNode : ISettingValueNode<Color>, ISettingBase, IBoundSettingNode
		{
			EnumValueNode _Parent;
			bool _ForForeground;
			readonly string _Name;

			public ColorSettingNode(EnumValueNode parent, bool forForeground)
			{
				_Parent = parent;
				_ForForeground = forForeground;
				_Name = forForeground ? "Foreground" : "Background";
			}

			public Color Value
			{
				get
				{
					// A null brush, or a brush that is not a SolidColorBrush, reads back as
					// default(Color).
					var pair = _Parent._Parent.ValueStore.slots[_Parent._Slot];
					return ((_ForForeground ? pair.foreground : pair.background) as SolidColorBrush)?.Color ?? default;
				}
				set
				{
					// Storing default(Color) clears the brush to null, which the getter turns back
					// into default, so the two round-trip.
					var newBrush = (value == default) ? (Brush)null : new SolidColorBrush(value);
					// The updated pair returned by WithForeground or WithBackground is stored back
					// into the same slot.
					if (_ForForeground)
						_Parent._Parent.ValueStore.slots[_Parent._Slot] = _Parent._Parent.ValueStore.slots[_Parent._Slot].WithForeground(newBrush);
					else
						_Parent._Parent.ValueStore.slots[_Parent._Slot] = _Parent._Parent.ValueStore.slots[_Parent._Slot].WithBackground(newBrush);
				}
			}

			public string Name => _Name;
		}
	}
}
