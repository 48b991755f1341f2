/*
 * Picks a serializer class by version number and writes a small header before the body that
 * serializer produces. Versions are found lazily by scanning this assembly for
 * SerializerVersionAttribute. Writing uses the newest version unless one is forced, and reading
 * takes the version from the stream. The header is the version as Int32, followed by the active
 * features as Int32 for versions above 3. The Stream overloads do the work; the path and
 * byte-array overloads only open a stream and delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SimpleSerializer
{
	public class Serializer
	{
		public const Serialization.SerializerFeatures DefaultFeatures = Serialization.SerializerFeatures.UnityObjects;
		private static Dictionary<int, Type> _types;
		private static int m_SerVersionNumber = 0;
		private static Type m_SerVersion;

		private static Dictionary<Type, Serialization.SerializerFeatures> TypeFeatures = new Dictionary<Type, Serialization.SerializerFeatures>();

		/// <summary>
		/// Built once, on first use. A type counts only if it has a non-public static _version
		/// field, or a base class has a non-public instance one; otherwise an error is logged and
		/// the type is skipped. Only the first attribute on a type is used, and a later type with
		/// the same Version replaces an earlier one.
		/// </summary>
		private static Dictionary<int, Type> Types
		{
			get
			{
				if (_types == null)
				{
					_types = new Dictionary<int, Type>();
					foreach (var t in typeof(Serializer).Assembly.GetTypes())
					{
						foreach (var obj in t.GetCustomAttributes(typeof(Serialization.Versions.SerializerVersionAttribute), false))
						{
							var att = obj as Serialization.Versions.SerializerVersionAttribute;

							var find = t;
							var field = find.GetField("_version", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

							while (find != null && field == null)
							{
								find = find.BaseType;
								field = find.GetField("_version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
							}

							if (field == null)
							{
								Debug.LogError("Unable to find _version field");
								continue;
							}

							_types[att.Version] = t;
							TypeFeatures[t] = att.Features;

							break;
						}
					}
				}
				return _types;
			}
		}

		private static Type SerializerVersion
		{
			get
			{
				// Computed once: the largest registered version wins, so keys 2, 5 and 4 give 5,
				// and m_SerVersionNumber is set as a side effect.
				if (m_SerVersion == null)
				{
					int index = -1;

					foreach (var version in Types)
					{
						if (version.Key > index || m_SerVersion == null)
						{
							index = version.Key;
							m_SerVersionNumber = index;
							m_SerVersion = version.Value;
						}
					}
				}

				return m_SerVersion;
			}
		}

		private static Serialization.Versions.BaseSerializer GetSerializer(Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects)
		{
			// Whether or not a registered version lists exactly these features, the result is a
			// new instance of the newest version with ActiveFeatures set to features.
			foreach(var record in TypeFeatures)
			{
				if(record.Value == features)
				{
					var ser = (Serialization.Versions.BaseSerializer) FastActivator.CreateInstance(SerializerVersion);
					ser.ActiveFeatures = features;
					return ser;
				}
			}

			var serializer = (Serialization.Versions.BaseSerializer)FastActivator.CreateInstance(SerializerVersion);
			serializer.ActiveFeatures = features;

			return serializer;
		}

		private static Serialization.Versions.BaseSerializer GetSerializer(int version, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects)
		{
			// Types[version] throws KeyNotFoundException for an unregistered version, which is how
			// an unknown stream version fails in Deserialize.
			var ser = (Serialization.Versions.BaseSerializer)FastActivator.CreateInstance(Types[version]);
			ser.ActiveFeatures = features;

			return ser;
		}

		public static void Serialize(object obj, Stream str, int forceVersion, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			var ser = GetSerializer(forceVersion, features);
			BinaryWriter Writer = new BinaryWriter(str);

			// Deserialize reads a features int only when the stored version is above 3, and this
			// header decides that by the forced version number.
			Writer.Write(ser.Version);

			if(forceVersion > 3)
				Writer.Write((int) ser.ActiveFeatures);

			ser.Serialize(obj, str, flags);
		}

		public static void Serialize(object obj, Stream str, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects,
		System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			var ser = GetSerializer(features);
			BinaryWriter Writer = new BinaryWriter(str);

			// Here the test uses the instance's own Version; for example, version 3 writes a
			// 4-byte header and version 5 an 8-byte one.
			Writer.Write(ser.Version);

			if(ser.Version > 3)
				Writer.Write((int)ser.ActiveFeatures);

			ser.Serialize(obj, str, flags);
		}

		public static void Serialize(object obj, string path, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects,
		System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			// FileMode.Create truncates any existing file at path before writing.
			using(var f = System.IO.File.Open(path, FileMode.Create))
			{
				Serialize(obj, f, features, flags);
			}
		}

		public static void Serialize(object obj, string path, int forceVersion, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects, 
		System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			using(var f = System.IO.File.Open(path, FileMode.Create))
			{
				Serialize(obj, f, forceVersion, features, flags);
			}
		}

		public static byte[] Serialize(object obj, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects, 
		System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			using(var m = new System.IO.MemoryStream())
			{
				Serialize(obj, m, features, flags);

				return m.ToArray();
			}
		}

		public static byte[] Serialize(object obj, int forceVersion, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.UnityObjects, 
		System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			using(var m = new System.IO.MemoryStream())
			{
				Serialize(obj, m, forceVersion, features, flags);

				return m.ToArray();
			}
		}

		public static void Serialize(int forceVersion, object obj, Stream str, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			// Features default to UnityObjects through GetSerializer's optional parameter.
			var ser = GetSerializer(forceVersion);
			BinaryWriter Writer = new BinaryWriter(str);

			Writer.Write(ser.Version);

			if(forceVersion > 3)
				Writer.Write((int)ser.ActiveFeatures);

			ser.Serialize(obj, str, flags);
		}

		public static void Serialize(object obj, Stream str, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			var ser = GetSerializer();
			BinaryWriter Writer = new BinaryWriter(str);

			// m_SerVersionNumber is current here only because GetSerializer() has just read
			// SerializerVersion, which sets it; swapping these steps could test a stale value or
			// its initial 0.
			Writer.Write(ser.Version);

			if(m_SerVersionNumber > 3)
				Writer.Write((int)ser.ActiveFeatures);

			ser.Serialize(obj, str, flags);
		}

		public static object Deserialize(Type t, Stream str, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			BinaryReader Reader = new BinaryReader(str);

			// The stored version chooses the serializer class, so data is read by the code of the
			// version that wrote it; for versions above 3, the stored features replace the default
			// UnityObjects.
			var ver = Reader.ReadInt32();

			var ser = GetSerializer(ver);

			if(ver > 3)
				ser.ActiveFeatures = (Serialization.SerializerFeatures)Reader.ReadInt32();

			return ser.Deserialize(t, str, flags);
		}

		public static object Deserialize(Type t, byte[] bytes, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			using(System.IO.MemoryStream m = new System.IO.MemoryStream(bytes))
			{
				return Deserialize(t, m, flags);
			}
		}

		public static object Deserialize(Type t, string path, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			using(var f = new FileStream(path, FileMode.Open))
			{
				return Deserialize(t, f, flags);
			}
		}

		public static T Deserialize<T>(Stream str, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			return (T) Deserialize(typeof(T), str, flags);
		}

		public static T Deserialize<T>(string path, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			return (T) Deserialize(typeof(T), path, flags);
		}

		public static T Deserialize<T>(byte[] data, System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
		{
			return (T) Deserialize(typeof(T), data, flags);
		}

		public static object Clone(object obj, Serialization.SerializerFeatures features = Serialization.SerializerFeatures.PublicFields)
		{
			using(var m = new System.IO.MemoryStream())
			{
				// Writes with the newest version and the given features, then rewinds and reads
				// back as obj's own type; obj must not be null, because GetType is called on it.
				Serialize(obj, m, features, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

				m.Position = 0;

				return Deserialize(obj.GetType(), m, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			}
		}
	}
}
