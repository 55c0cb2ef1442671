/*
 * Exposes a settings object as a tree of bound setting nodes by reflecting over its public
 * instance fields and properties. EnumerateItems walks the fields first and the properties after.
 * Each one becomes a leaf wrapper for int, bool, string, DateTime or enum values, a nested wrapper
 * for expanded classes and structs, or a dictionary wrapper whose entries become nested wrappers.
 * Leaf wrappers read and write straight through to the wrapped object on every access. Struct
 * fields are wrapped as boxed copies, so each of those nested wrappers keeps a StructFieldContext
 * naming its parent and field, which Reset uses to copy the box back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace MeldeTia.Settings
{
	public class ReflectedSettingChunkWrapper : BoundSettingContainerBase, IPageSettings, IResettableSettingNode
	{
		/// <summary>
		/// The wrapped instance that leaf wrappers read and write by reflection; for a struct field
		/// it is the boxed copy taken from the parent's field.
		/// </summary>
		public readonly object Object;
		private readonly string _NameOverride;

		public Text.ObservableSettingsPageAttribute PageAttribute { get; }

		/// <summary>
		/// An omitted context is an empty StructFieldContext, which makes Reset do nothing. An
		/// explicit pageAttribute wins over one declared on the object's type, which is searched
		/// with inheritance.
		/// </summary>
		public ReflectedSettingChunkWrapper(object obj, string nameOverride = null, StructFieldContext context = new StructFieldContext(), Text.ObservableSettingsPageAttribute pageAttribute = null)
		{
			Object = obj;
			_NameOverride = nameOverride;
			FieldContext = context;
			PageAttribute = pageAttribute;
			if (PageAttribute == null)
				PageAttribute = obj.GetType().GetCustomAttributes(typeof(Text.ObservableSettingsPageAttribute), true).FirstOrDefault() as Text.ObservableSettingsPageAttribute;
		}

		/// <summary>
		/// Nested and dictionary-entry wrappers pass the field name or dictionary key here, so they
		/// are named after it.
		/// </summary>
		public override string Name => _NameOverride ?? base.Name;

		public readonly StructFieldContext FieldContext;

		/// <summary>
		/// Called once the loaded values are set: a boxed struct copy is written back into its
		/// parent's field, so the values reach the settings object.
		/// </summary>
		public void Reset()
		{
			// With an empty context Field is null and nothing is written. For a struct nested in a
			// struct, the parent's Object is itself a box, so this Reset must run before the
			// parent's for the change to reach the outer object.
			FieldContext.Field?.SetValue(FieldContext.Parent.Object, Object);
		}

		#region List generation

		/// <summary>
		/// Returns null for readonly fields and for any type other than int, bool, string, DateTime
		/// or an enum, so EnumerateItems skips those fields.
		/// </summary>
		protected virtual IBoundSettingNode TryCreateItem(FieldInfo fld)
		{
			if (fld.IsInitOnly)
				return null;

			var type = fld.FieldType;
			if (type == typeof(int))
				return new DirectFieldWrapper<int>(this, fld);
			if (type == typeof(bool))
				return new DirectFieldWrapper<bool>(this, fld);
			if (type == typeof(string))
				return new DirectFieldWrapper<string>(this, fld);
			if (type == typeof(DateTime))
				return new DirectFieldWrapper<DateTime>(this, fld);
			if (type.IsEnum)
				return new EnumFieldWrapper(this, fld);

			return null;
		}

		/// <summary>
		/// Only settable properties of type int, bool or DateTime get a wrapper; any other property
		/// yields null and is skipped.
		/// </summary>
		protected virtual IBoundSettingNode TryCreateItem(PropertyInfo fld)
		{
			if (!fld.CanWrite)
				return null;

			var type = fld.PropertyType;
			if (type == typeof(int))
				return new DirectPropertyWrapper<int>(this, fld);
			if (type == typeof(bool))
				return new DirectPropertyWrapper<bool>(this, fld);
			if (type == typeof(DateTime))
				return new DirectPropertyWrapper<DateTime>(this, fld);
			return null;
		}

		/// <summary>
		/// Enum values travel as boxed object because the concrete enum type is only known at
		/// runtime; EnumType lets callers recover it.
		/// </summary>
		class EnumFieldWrapper : DirectFieldWrapper<object>, ISettingValue, ISettingBase, IBoundSettingNode
		{
			public EnumFieldWrapper(ReflectedSettingChunkWrapper chunk, FieldInfo field) : base(chunk, field)
			{
			}

			public Type EnumType => _Field.FieldType;
		}

		/// <summary>
		/// Virtual hook used for both expanded fields and dictionary entries, so a subclass can
		/// supply its own wrapper; a null result makes EnumerateItems skip the item.
		/// </summary>
		protected virtual IEnumerableSetting CreateNestedWrapper(string name, object obj, StructFieldContext context, Text.ObservableSettingsPageAttribute pageAttribute)
		{
			return new ReflectedSettingChunkWrapper(obj, name, context, pageAttribute);
		}

		#endregion

		#region Reflection internals

		/// <summary>
		/// Records where a boxed struct was read from; when default-constructed, both Parent and
		/// Field are null.
		/// </summary>
		public struct StructFieldContext
		{
			public readonly ReflectedSettingChunkWrapper Parent;
			public readonly FieldInfo Field;

			public StructFieldContext(ReflectedSettingChunkWrapper parent, FieldInfo field)
			{
				Parent = parent;
				Field = field;
			}
		}

		protected class DirectFieldWrapper<T> : ISettingValueNode<T>, ISettingBase, IBoundSettingNode, IAttributeLookup
		{
			protected readonly ReflectedSettingChunkWrapper _Chunk;
			protected readonly FieldInfo _Field;

			public DirectFieldWrapper(ReflectedSettingChunkWrapper chunk, FieldInfo field)
			{
				_Chunk = chunk;
				_Field = field;
			}

			/// <summary>
			/// Every get and set goes through reflection against the chunk's current Object, so no
			/// value is cached in the wrapper.
			/// </summary>
			public T Value
			{
				get { return (T)_Field.GetValue(_Chunk.Object); }
				set { _Field.SetValue(_Chunk.Object, value); }
			}

			public string Name => _Field.Name;

			public U TryGetAttribute<U>() where U : Attribute
			{
				return _Field.GetCustomAttributes(typeof(U), true).FirstOrDefault() as U;
			}
		}

		protected class DirectPropertyWrapper<T> : ISettingValueNode<T>, ISettingBase, IBoundSettingNode, IAttributeLookup
		{
			private readonly PropertyInfo _Property;
			private readonly ReflectedSettingChunkWrapper _Chunk;

			public DirectPropertyWrapper(ReflectedSettingChunkWrapper chunk, PropertyInfo field)
			{
				_Property = field;
				_Chunk = chunk;
			}

			public T Value
			{
				get { return (T)_Property.GetValue(_Chunk.Object, null); }
				set { _Property.SetValue(_Chunk.Object, value, null); }
			}

			public string Name => _Property.Name;

			public U TryGetAttribute<U>() where U : Attribute
			{
				return _Property.GetCustomAttributes(typeof(U), true).FirstOrDefault() as U;
			}
		}

		/// <summary>
		/// T is the dictionary's value type. When entries are listed, null or empty keys are
		/// skipped.
		/// </summary>
		private class DictionaryWrapper<T> : ISettingsProvider, IEnumerableSetting, IBoundSettingNode, IPageSettings where T : new()
		{
			private readonly ReflectedSettingChunkWrapper _Chunk;
			private Dictionary<string, T> _Dictionary;

			public DictionaryWrapper(ReflectedSettingChunkWrapper chunk, string name, Dictionary<string, T> obj, Text.ObservableSettingsPageAttribute pageAttribute)
			{
				_Chunk = chunk;
				Name = name;
				_Dictionary = obj;
				PageAttribute = pageAttribute;
			}

			public string Name { get; }
			public Text.ObservableSettingsPageAttribute PageAttribute { get; }

			public IEnumerable<IBoundSettingNode> EnumerateItems()
			{
				foreach (var kv in _Dictionary)
				{
					if (string.IsNullOrEmpty(kv.Key))
						continue;
					yield return _Chunk.CreateNestedWrapper(kv.Key, kv.Value, new StructFieldContext(), null);
				}
			}

			/// <summary>
			/// Wraps the entry stored under name, obtained through GetOrInsertNew, with an empty
			/// struct context.
			/// </summary>
			public IBoundSettingNode ProvideNode(string name)
			{
				var d = _Dictionary.GetOrInsertNew(name);
				return _Chunk.CreateNestedWrapper(name, d, new StructFieldContext(), null);
			}
		}

		#endregion

		public override IEnumerable<IBoundSettingNode> EnumerateItems()
		{
			var rt = Object.GetType();
			foreach (var fld in rt.GetFields())
			{
				if (fld.IsStatic)
					continue;

				if (fld.GetCustomAttributes(typeof(XmlIgnoreAttribute), true)?.Any() == true)
					continue;

				var fldType = fld.FieldType;
				// For example, a DateTime field is a value type, but it is declared in a different
				// assembly from the settings type, so it skips this branch and becomes a leaf
				// through TryCreateItem. A struct defined alongside the settings type is expanded
				// here even without ExpandedAttribute.
				if (fld.GetCustomAttributes(typeof(ExpandedAttribute), true)?.Any() == true
					|| typeof(ValueType).IsAssignableFrom(fldType) && !fldType.IsEnum && fldType.Assembly == fld.DeclaringType.Assembly)
				{
					var att = fld.GetCustomAttributes(typeof(Text.ObservableSettingsPageAttribute), false).FirstOrDefault() as Text.ObservableSettingsPageAttribute;

					//ReflectedSettingChunkWrapper works with any class, but we want to distinguish polymorphic classes (interfaces) from real classes
					//Real classes are treated as in-place objects, just like structures, not as polymorphisms.

					//Structures are different from classes:
					//(1) They have an additional field layer (struct-> field)
					//(2) Structures can only be modified if you pass the parent object to SetValue().
					//We use a special node wrapper to solve this problem.

					if (fld.FieldType.IsClass)
					{
						// A class field, readonly or not, is expanded here; its object is edited in
						// place, so no parent context is needed and the reference itself is never
						// replaced. A null field has no object to expand.
						var value = fld.GetValue(Object);
						if (value == null)
							continue;
						var nested = CreateNestedWrapper(fld.Name, value, new StructFieldContext(), att);
						if (nested == null)
							continue;
						yield return nested;
					}
					else if (fld.FieldType.IsValueType && !fld.FieldType.IsEnum)
					{
						// GetValue boxes a copy of the struct, so edits land in that copy; the
						// context lets Reset write it back into this object's field.
						var nested = CreateNestedWrapper(fld.Name, fld.GetValue(Object), new StructFieldContext(this, fld), att);
						if (nested == null)
							continue;
						yield return nested;
					}
				}
				else if (fld.GetCustomAttributes(typeof(DictionarySettingAttribute), true)?.Any() == true)
				{
					var att = fld.GetCustomAttributes(typeof(Text.ObservableSettingsPageAttribute), false).FirstOrDefault() as Text.ObservableSettingsPageAttribute;

					var dict = fld.GetValue(Object) as IDictionary;
					if (dict == null)
						continue;

					// Index 1 of the runtime dictionary's generic arguments is its value type. The
					// wrapper is built through reflection because that type is only known here,
					// and its constructor expects a Dictionary<string, T> of exactly that type.
					var valueType = dict.GetType().GetGenericArguments()[1];
					var wrapper = typeof(DictionaryWrapper<>).MakeGenericType(valueType).GetConstructors()[0].Invoke(new object[] {this, fld.Name, dict, att});
					yield return (IBoundSettingNode)wrapper;
				}
				else
				{
					var imp = TryCreateItem(fld);
					if (imp == null)
						continue;
					yield return imp;
				}
			}

			// Properties are listed only after every field has been handled.
			foreach (var prp in rt.GetProperties())
			{
				var imp = TryCreateItem(prp);
				if (imp == null)
					continue;
				yield return imp;
			}
		}
	}
}
