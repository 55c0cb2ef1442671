using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using JetBrains.Annotations;
using MeldeTia.Tools;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;

/// <summary>
/// Static helpers over a process-wide serializer cache; every entry point goes through
/// GetSerializer, so one type plus one extra-type list builds a serializer once.
/// </summary>
public class XmlSerializationHelper
{
	/// <summary>
	/// XmlSerializers are very slow to build, so we need to cache them.
	/// </summary>
	static Dictionary<Type, SerializerCache> serializerCache = new Dictionary<Type, SerializerCache>();

	class SerializerCache
	{
		/// <summary>
		/// Base XmlSerializer, used for standard serialization without additional types.
		/// </summary>
		public readonly XmlSerializer DefaultSerializer;
		/// <summary>
		/// Created on first request with extra types; stays null while only the default serializer
		/// is used.
		/// </summary>
		public List<SerializerWithTypes> Variants;

		public SerializerCache(Type type)
		{
			DefaultSerializer = new XmlSerializer(type);
		}

		public class SerializerWithTypes
		{
			public Type[] extraTypes;
			public XmlSerializer Serializer;

			public SerializerWithTypes(Type type, Type[] types)
			{
				// Copied so later changes to the caller's params array cannot alter what this
				// entry matches.
				extraTypes = (Type[])types.Clone();
				Serializer = new XmlSerializer(type, types);
			}

			/// <summary>
			/// Compare possibly null array of Types against a reference array using object identity.
			/// </summary>
			public bool Matches(Type[] types)
			{
				// A null array never matches, so callers pass null or empty only on the default
				// path, which returns before any lookup.
				if (types == null || extraTypes == null)
					return false;

				if (types.Length != extraTypes.Length)
					return false;

				// Order matters: {A,B} and {B,A} build two separate serializers.
				for (int i = 0; i < types.Length; i++)
					if (types[i] != extraTypes[i])
						return false;
				return true;
			}
		}
	}

	/// <summary>
	/// Returns an XmlSerializer for the given type while maintaining an essential cache.
	/// If extra types are specified, the constructed XmlSerializer is cached as well,
	/// since rebuilding it each time would lead to very large memory leaks.
	/// </summary>
	static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
	{
		// One lock covers lookup and construction, so two threads never build duplicate
		// serializers for the same key.
		lock (serializerCache)
		{
			SerializerCache cache;
			if (!serializerCache.TryGetValue(type, out cache))
				serializerCache[type] = cache = new SerializerCache(type);

			if (extraTypes == null || extraTypes.Length == 0)
				return cache.DefaultSerializer;

			if (cache.Variants == null)
				cache.Variants = new List<SerializerCache.SerializerWithTypes>();

			 SerializerCache.SerializerWithTypes tt;
			
			// Linear scan; kept short because each type usually has only a few extra-type
			// variants.
			foreach (var x in cache.Variants)
				if (x.Matches(extraTypes))
					return x.Serializer;

			tt = new SerializerCache.SerializerWithTypes(type, extraTypes);
			cache.Variants.Add(tt);
			return tt.Serializer;
		}
	}

	/// <summary>
	/// Deserializes object from XML file
	/// </summary>
	[ExposedMethod]
	public static T1 LoadFile<T1>(string fileName, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(typeof(T1), extraTypes);
		
		// A plain file is tried first; for "a.xml" the fallback is "a.xml.gz", and a name already
		// ending in ".gz" is only read compressed.
		if (!fileName.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase) && File.Exists(fileName))
			using (var v = File.OpenRead(fileName))
			{
				try
				{
					return (T1)s.Deserialize(v);
				}
				catch (XmlException e)
				{
					// The file name is added to the message because the serializer's message names
					// only the line and position.
					throw new XmlException("Error parsing " + fileName + ": " + e.Message, e);
				}
			}

		var b = fileName;
		if (!b.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase))
			b += ".gz";
		if (File.Exists(b))
		{
			using (var v = File.OpenRead(b))
			using (var z = new GZipStream(v, CompressionMode.Decompress))
			{
				try
				{
					return (T1)s.Deserialize(z);
				}
				catch (XmlException e)
				{
					throw new XmlException("Error parsing " + b + ": " + e.Message, e);
				}
			}
		}
		// Reached only when neither the plain nor the .gz file exists.
		throw new Exception(fileName + " does not exist!");
	}

	/// <summary>
	/// Deserializes an object from a byte array.
	/// </summary>
	[ExposedMethod]
	public static T1 FromBytes<T1>(byte[] data, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(typeof(T1), extraTypes);
		using (var v = new MemoryStream(data))
			return (T1)s.Deserialize(v);
	}

	/// <summary>
	/// Deserializes an object from the given stream.
	/// </summary>
	[ExposedMethod]
	public static T1 FromStream<T1>(Stream stream, params Type[] extraTypes)
	{
		var b = GetSerializer(typeof(T1), extraTypes);
		return (T1)b.Deserialize(stream);
	}

	/// <summary>
	/// Serializes object to a file
	/// </summary>
	public static void SaveFile(object obj, string fileName, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(obj.GetType(), extraTypes);
		// File.Create truncates the existing file before serialization, so a failure midway leaves
		// a partial file.
		using (var v = File.Create(fileName))
		{
			// The xsd and xsi prefixes are declared on the root so type attributes written below
			// can reuse them instead of repeating the namespace.
			var ns = new XmlSerializerNamespaces();
			ns.Add("xsd", "http://www.w3.org/2001/XMLSchema");
			ns.Add("xsi", XsiNamespace);
			s.Serialize(v, obj , ns);
		}
	}

	/// <summary>
	/// Serializes the object to the given stream.
	/// </summary>
	public static void WriteTo(object obj, Stream stream, params Type[] extraTypes)
	{
		var b = GetSerializer(obj.GetType(), extraTypes);
		b.Serialize(stream, obj);
	}

	/// <summary>
	/// Serializes object to an in-memory buffer.
	/// </summary>
	public static byte[] ToBytes(object obj, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(obj.GetType(), extraTypes);
		using (var v = new MemoryStream())
		{
			s.Serialize(v, obj);
			return v.ToArray();
		}
	}

	/// <summary>
	/// Serializes object to a file
	/// </summary>
	[ExposedMethod]
	public static void SaveFile<T1>(T1 obj, string fileName, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(typeof(T1), extraTypes);
		using (var v = File.Create(fileName))
			s.Serialize(v, obj);
	}

	/// <summary>
	/// Serializes the object to the given stream.
	/// </summary>
	[ExposedMethod]
	public static void WriteTo<T1>(T1 obj, Stream stream, params Type[] extraTypes)
	{
		XmlSerializer s = GetSerializer(typeof(T1), extraTypes);
		s.Serialize(stream, obj);
	}

	/// <summary>
	/// Serializes the object to a string
	/// </summary>
	public static string ToXmlString(object obj, params Type[] extraTypes)
	{
		// Null yields null instead of throwing, since obj.GetType() could not be called.
		if (obj == null)
			return null;
		XmlSerializer s = GetSerializer(obj.GetType(), extraTypes);
		using (var v = new StringWriter())
		{
			s.Serialize(v, obj);
			return v.ToString();
		}
	}

	/// <summary>
	/// Serializes the object to a string
	/// </summary>
	[ExposedMethod]
	public static string ToXmlStringAs<T1>(object obj)
	{
		if (obj == null)
			return null;
		// Serializes with T1's serializer, so obj must be assignable to T1 or Serialize throws.
		XmlSerializer s = GetSerializer(typeof(T1), new Type[0]);
		using (var v = new StringWriter())
		{
			s.Serialize(v, obj);
			return v.ToString();
		}
	}

	/// <summary>
	/// Deserializes object from the given string.
	/// </summary>
	[ExposedMethod]
	public static T1 FromXmlString<T1>(string xml, params Type[] extraTypes)
	{
		// Both null and empty text give default(T1), which is null for reference types.
		if (string.IsNullOrEmpty(xml))
			return default(T1);
		var b = GetSerializer(typeof(T1), extraTypes);
		using (var v = new StringReader(xml))
			return (T1)b.Deserialize(v);
	}

	/// <summary>
	/// Allows to read the object which was loaded from a file, overwrite it and save back to the file.
	/// Use with great caution since it's way too easy to overwrite the corresponding file with an 'empty' object.
	/// </summary>
	public class SerializableObjectWithFileNameTracking
	{
		[XmlIgnore]
		public string SavedFileName;
	}

	/// <summary>
	/// Saves object to a file in LOCAL_APP_DATA/subdir/<name>.extension fragment
	/// </summary>
	public static void SaveTracked<T1>(T1 obj, string subdir, string name, string extension) where T1 : SerializableObjectWithFileNameTracking
	{
		// The path is fixed on first save; later saves overwrite the same file even if name
		// changes.
		if (obj.SavedFileName == null)
		{
			var s = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			s = Path.Combine(s, subdir);
			Directory.CreateDirectory(s);
			var chars = name.ToCharArray();
			// Each listed character becomes '_', so "a.b:c" is saved as "a_b_c" plus the
			// extension.
			for (int i = 0; i < chars.Length; i++)
				if (InvalidFileNameChars.IndexOf(chars[i]) != -1)
					chars[i] = '_';
			obj.SavedFileName = Path.Combine(s, new string(chars) + extension);
		}
		SaveFile((object)obj, obj.SavedFileName);
	}

	/// <summary>
	/// Includes '.', so the extension passed in is the only dot in the file name.
	/// </summary>
	const string InvalidFileNameChars = "/\\@:<>*?[].";

	/// <summary>
	/// Reads objects from LOCAL_APP_DATA/subdir/*.extension fragment
	/// </summary>
	public static List<T1> LoadAll<T1>(string subdir, string extension) where T1 : SerializableObjectWithFileNameTracking
	{
		var a = new List<T1>();
		// Unreadable files are skipped one by one, and a failure on the folder itself gives an
		// empty list; no error is reported.
		try
		{
			// Built directly, not through the cache, so each call constructs a new serializer.
			var s = new XmlSerializer(typeof(T1));
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), subdir);
			Directory.CreateDirectory(dir);
			foreach (var file in Directory.GetFiles(dir, "*" + extension))
				try
				{
					using (var f = File.OpenRead(file))
					{
						var prof = (T1)s.Deserialize(f);
						prof.SavedFileName = file;
						a.Add(prof);
					}
				}
				catch
				{
				}
		}
		catch
		{
		}
		return a;
	}

	/// <summary>
	/// Gets XML type name for the given CLR type, if any.
	/// </summary>
	public static string GetXmlTypeName(Type type)
	{
		var x = type.GetCustomAttributes(typeof(XmlTypeAttribute), true);
		// Falls back to the CLR name when no XmlType attribute is present or it sets no TypeName.
		if (x.Length != 0 && x[0] is XmlTypeAttribute && !string.IsNullOrEmpty((x[0] as XmlTypeAttribute).TypeName))
			return (x[0] as XmlTypeAttribute).TypeName;
		return type.Name;
	}

	/// <summary>
	/// Deserializes one the given XML element into an object of the given type.
	/// </summary>
	public static object FromElement(XmlElement element, Type type, params Type[] extraTypes)
	{
		if (element == null)
			return null;

		var s = GetSerializer(type, extraTypes);

		// The children are copied under an element named for the type so the serializer sees its
		// expected root name whatever the stored element was called.
		var elem = element.OwnerDocument.CreateElement(GetXmlTypeName(type));
		foreach (var child in element.ChildNodes)
			if (child is XmlNode)
				elem.AppendChild((child as XmlNode).CloneNode(true));

		using (var r = new XmlNodeReader(elem))
			return s.Deserialize(r);
	}

	/// <summary>
	/// Deserializes one the given XML element into an object of the given type.
	/// </summary>
	[ExposedMethod]
	public static T1 FromElement<T1>(XmlElement element, params Type[] extraTypes)
	{
		var v = FromElement(element, typeof(T1), extraTypes);
		return (T1)v;
	}

	/// <summary>
	/// Serializes the given object into the given XmlElement.
	/// </summary>
	public static XmlElement ToElement(object obj, string elementName, bool includeType)
	{
		if (obj == null)
			return null;
		var dom = new XmlDocument();
		// Serializes to text and reparses, then moves the root's children under the new element;
		// the root itself is dropped.
		dom.LoadXml(ToXmlString(obj));

		var res = dom.CreateElement(elementName);

		if (includeType)
			res.SetAttribute("type", XsiNamespace, GetXmlTypeName(obj.GetType()));

		// AppendChild moves each node out of the root, so Item(0) is always the next unmoved child
		// and the loop ends when the root is empty.
		while (dom.DocumentElement.ChildNodes.Count > 0)
			res.AppendChild(dom.DocumentElement.ChildNodes.Item(0));
		return res;
	}

	public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

	/// <summary>
	/// Returns a class that allows one to cache deserialized object. It then tracks changes to the source file.
	/// </summary>
	[ExposedMethod]
	public static SerializedFileCache<T1> CreateStore<T1>(string fileName, FileBackedCacheFlags flags = FileBackedCacheFlags.Default) where T1 : new()
	{
		return new SerializedFileCache<T1>(fileName, flags);
	}

	/// <summary>
	/// Pairs a loaded value with the file's write time so callers can order or compare loads.
	/// </summary>
	public struct TimedValue<T1>
	{
		public readonly T1 Item;
		public readonly DateTime Timestamp;

		public TimedValue(T1 item, DateTime timestamp)
		{
			Item = item;
			Timestamp = timestamp;
		}
	}
}
