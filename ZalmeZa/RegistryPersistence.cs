/*
 * Copies the public instance fields of an object to and from a registry key by reflection,
 * recursing into subkeys named after fields whose types count as nested sections. Ints and enums
 * are stored as integers, bools as 0 or 1, and strings as text. SaveToRegistry deletes values that
 * equal the defaults, and on load a missing value leaves the field's current value in place.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

public static class RegistryPersistence
{
	public static void LoadFromRegistry(object instance, RegistryKey key, Assembly ownerAssembly)
	{
		if (key == null)
			return;

		foreach (var f in instance.GetType().GetFields())
		{
			if (f.IsStatic)
				continue;
			var type = f.FieldType;
			if (type.IsEnum)
			{
				object raw = key.GetValue(f.Name);
				if (raw is int)
					f.SetValue(instance, (int)raw);
			}

			if (type.IsClass || type.IsValueType)
			{
				// A field counts as a nested section when its type shares an assembly with the
				// instance, the declaring type or ownerAssembly, is an enum, or carries
				// PersistedSetting or PersistedSection. Its current object is loaded from a subkey
				// of the same name. Writing the object back matters for value types, because the
				// loaded object is a boxed copy.
				if (type.Assembly == instance.GetType().Assembly || type.Assembly == f.DeclaringType.Assembly || type.Assembly == ownerAssembly || type.IsEnum || IsPersistable(type))
				{
					object obj = f.GetValue(instance);
					if (obj != null)
						LoadFromRegistry(obj, key.OpenSubKey(f.Name), ownerAssembly);
					f.SetValue(instance, obj);
					continue;
				}
			}

			var registryValue = key.GetValue(f.Name);
			if (registryValue == null)
				continue;
			// A value of the wrong registry kind is ignored, so a string stored for an int field
			// leaves the field unchanged.
			if (type == typeof(int))
			{
				if (registryValue is int)
					f.SetValue(instance, (int)registryValue);
			}
			else if (type == typeof(bool))
			{
				if (registryValue is int)
					f.SetValue(instance, (int)registryValue != 0);
			}
			else if (type == typeof(string))
				f.SetValue(instance, registryValue.ToString());
			else
				throw new Exception($"Cannot load field {f.Name} of unsupported type {type}");
		}
	}

	public static void SaveToRegistry(object instance, RegistryKey key, Assembly ownerAssembly, object defaultInstance = null)
	{
		if (key == null)
			return;

		foreach (var f in instance.GetType().GetFields())
		{
			if (f.IsStatic)
				continue;
			var type = f.FieldType;
			if (type.IsEnum || type == typeof(int))
			{
				int val = (int)f.GetValue(instance);
				if (defaultInstance != null && (int)f.GetValue(defaultInstance) == val)
					key.DeleteValue(f.Name, false);
				else
					key.SetValue(f.Name, val);
			}
			else
			{
				if (type.IsClass || type.IsValueType)
				{
					if (type.Assembly == instance.GetType().Assembly || type.Assembly == f.DeclaringType.Assembly || type.Assembly == ownerAssembly || type.IsEnum || IsPersistable(type))
					{
						object obj = f.GetValue(instance);
						if (obj == null)
							continue;
						// Defaults for a nested class come from a new instance made with its
						// parameterless constructor when there is one, otherwise from the matching
						// field of defaultInstance, so only differences from that baseline are
						// written.
						object strippedDefaultObj = null;
						if (type.IsClass)
						{
							var ctor = type.GetConstructor(new Type[0]);
							if (ctor != null)
								strippedDefaultObj = ctor.Invoke(new object[0]);
						}
						if (strippedDefaultObj == null && defaultInstance != null)
							strippedDefaultObj = f.GetValue(defaultInstance);
						SaveToRegistry(obj, key.CreateSubKey(f.Name), ownerAssembly, strippedDefaultObj);
						continue;
					}
				}
				if (type == typeof(bool))
				{
					bool val = (bool)f.GetValue(instance);
					if (defaultInstance != null && (bool)f.GetValue(defaultInstance) == val)
						key.DeleteValue(f.Name, false);
					else
						key.SetValue(f.Name, val ? 1 : 0);
				}
				else if (type == typeof(string))
				{
					string val = (string)f.GetValue(instance);
					if (val == null || (defaultInstance != null && val == (string)f.GetValue(defaultInstance)))
						key.DeleteValue(f.Name, false);
					else
						key.SetValue(f.Name, val);
				}
				else
					throw new Exception($"Cannot save field {f.Name} of unsupported type {type}");
			}
		}
	}

	public static bool IsPersistable(Type _type)
	{
		return _type.GetCustomAttributes(false).Any(p => p is PersistedSetting || p is PersistedSection);
	}
}
