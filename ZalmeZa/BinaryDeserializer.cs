/*
 * Reads values back from a byte blob and advances an offset as each field is consumed. ReadValue
 * builds an object with its parameterless constructor and fills its public instance fields one
 * after another. DeserializeSingleValue decodes each field by its type: length-prefixed UTF-8
 * strings, 4- and 8-byte integers, single bytes for bool and byte, count-prefixed arrays and
 * nested structured types. Every read checks the remaining length first and throws
 * CorruptBlockException when the blob ends too early.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

public static class BinaryDeserializer
{
	/// <summary>
	/// The offset is taken by value, so the caller does not learn where reading stopped.
	/// </summary>
	public static T ReadValue<T>(byte[] blob, int offset = 0, 
        BinarySerializer.SerializerFlags serializabilityMode = BinarySerializer.SerializerFlags.None)
	{
		return (T)ReadValue(blob, typeof(T), ref offset, serializabilityMode);
	}


	public static string ReadString(byte[] blob, ref int offset)
	{
		// Example on a little-endian machine: 03 00 00 00 61 62 63 yields "abc" and moves the
		// offset by 7. A count larger than the bytes left throws.
		if(offset + 4 > blob.Length)
			throw new CorruptBlockException();

		int count = BitConverter.ToInt32(blob, offset);
		offset += 4;
		if(count < 0 || count > blob.Length - offset)
			throw new CorruptBlockException();
		string result = Encoding.UTF8.GetString(blob, offset, count);
		offset += count;
		return result;
	}

	public static int ReadInt32(byte[] blob, ref int offset)
	{
		if(offset + 4 > blob.Length)
			throw new CorruptBlockException();
		int result = BitConverter.ToInt32(blob, offset);
		offset += 4;
		return result;
	}

	public static long ReadInt64(byte[] blob, ref int offset)
	{
		if (offset + 8 > blob.Length)
			throw new CorruptBlockException();
		long result = BitConverter.ToInt64(blob, offset);
		offset += 8;
		return result;
	}


	static object ReadValue(byte[] blob, Type type, ref int offset,
		BinarySerializer.SerializerFlags serializabilityMode)
	{
		if (type.IsArray)
			return DeserializeSingleValue(blob, type, ref offset, type.Assembly, serializabilityMode);
		object result = Activator.CreateInstance(type);
		// Fields are read in the order GetFields returns them, so that order has to match the
		// order in which they were written.
		foreach(FieldInfo field in type.GetFields())
		{
			if(field.IsStatic)
				continue;
			field.SetValue(result, DeserializeSingleValue(blob, field.FieldType, ref offset, type.Assembly, serializabilityMode));
		}
		return result;
	}

	static object DeserializeSingleValue(byte[] blob, Type type, ref int offset, Assembly boundedAssembly, BinarySerializer.SerializerFlags serializabilityMode)
	{
		// A nullable value starts with one marker byte; zero means null, and nothing more is read
		// for it.
		if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if(offset >= blob.Length)
				throw new CorruptBlockException();

			bool isNotNull = (blob[offset++] != 0);
			if(!isNotNull)
				return null;
			return DeserializeSingleValue(blob, Nullable.GetUnderlyingType(type), ref offset, boundedAssembly, serializabilityMode);
		}

		// Reference types carry the same marker byte only when the WriteNullMarker flag is set.
		if(type.IsClass && (serializabilityMode & BinarySerializer.SerializerFlags.WriteNullMarker) != 0)
		{
			if (offset >= blob.Length)
				throw new CorruptBlockException();

			bool isNotNull = (blob[offset++] != 0);
			if (!isNotNull)
				return null;
		}


		if (type == typeof(String))
			return ReadString(blob, ref offset);
		if (type == typeof(Int32))
			return ReadInt32(blob, ref offset);
		if (type == typeof(UInt32))
			return (UInt32)ReadInt32(blob, ref offset);
		if(type == typeof(UInt64))
			return (UInt64)ReadInt64(blob, ref offset);
		if(type == typeof(Int64))
			return ReadInt64(blob, ref offset);
		if(type == typeof(bool))
		{
			if(offset >= blob.Length)
				throw new CorruptBlockException();
			return (blob[offset++] != 0);
		}
		if(type == typeof(byte))
		{
			if(offset >= blob.Length)
				throw new CorruptBlockException();
			return (blob[offset++]);
		}
		if (type.IsEnum)
			return ReadInt32(blob, ref offset);
		if (type.IsArray)
		{
			int count = ReadInt32(blob, ref offset);
			// The count is rejected when it exceeds the bytes left. For example, a count of 1000
			// with 10 bytes remaining throws before any allocation.
			if (count < 0 || count > blob.Length - offset)
				throw new CorruptBlockException();
			var arr = (Array)type.GetConstructor(new Type[] { typeof(int) }).Invoke(new object[] { count });
			if (type == typeof(byte[]))
			{
				Array.Copy(blob, offset, arr, 0, count);
				offset += count;
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					object value = DeserializeSingleValue(blob, type.GetElementType(), ref offset, boundedAssembly, serializabilityMode);
					arr.SetValue(value, i);
				}
			}
			return arr;
		}

        // Other types are read field by field only when they come from the same assembly as the
        // enclosing type or carry [Serializable]. The nested call then uses the nested type's own
        // assembly as the bound.
        if (boundedAssembly == type.Assembly || type.GetCustomAttributes(typeof(System.SerializableAttribute), false).FirstOrDefault() != null)
            return ReadValue(blob, type, ref offset, serializabilityMode);

		throw new Exception("Unsupported type: " + type);
	}

	public class CorruptBlockException : Exception
	{
		public CorruptBlockException() : base("Raw block corrupt")
		{ }
	}
}
