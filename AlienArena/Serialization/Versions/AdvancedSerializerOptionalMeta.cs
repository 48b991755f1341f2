/*
 * Writes an object graph to a binary stream and reads it back into a requested type, using named,
 * separator-terminated members when ActiveFeatures has MetaData and unnamed members in reflection
 * order otherwise. Serialize and Deserialize reset the shared id maps and binding flags, then
 * WriteObject and ReadObject recurse through the array, list, dictionary, Type, struct and value
 * handlers. A reference-type object gets an integer id on first write and only that id afterwards,
 * so an object reached twice is read back as one object. Differing runtime types are written by
 * name and resolved through ReadType and IsAllowedType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Serialization.Versions
{
	/* this version is a variable versions with metadata as optional (can be made uncompatible with all previous
	 * versions of binary stream with SerializerFeatures) */
	[SerializerVersion(Version=4, Features=(SerializerFeatures.References | SerializerFeatures.UnityObjects | SerializerFeatures.PublicFields | SerializerFeatures.PublicProperties))]
	public class AdvancedSerializerOptionalMeta : BaseSerializer
	{
		/// <summary>
		/// Written after every member value in metadata mode; ReadStruct's skip loop searches for
		/// it when a stored name no longer matches any member.
		/// </summary>
		private const string FieldSeperator = "";

		/// <summary>
		/// One-byte tags placed before values: null flag, back-reference or new-object flag,
		/// exact-type or named-type flag, dictionary entry and list terminators, and member kind;
		/// writer and reader must use the same numbers.
		/// </summary>
		private const byte NullByte = 0;
		private const byte NonNullByte = 1;
		private const byte IsReferenceByte = 2;
		private const byte IsNotReferenceByte = 3;
		private const byte IsCorrectType = 4;
		private const byte IsNotCorrectType = 5;
		private const byte IsDoneByte = 6;
		private const byte NotDoneByte = 7;
		private const byte IsFieldByte = 8;
		private const byte IsPropertyByte = 9;

		/// <summary>
		/// Rebuilt at the start of every Serialize and Deserialize call and used to pick each
		/// struct's members; the unnamed layout only lines up if both sides build the same flags.
		/// </summary>
		private BindingFlags fieldFlags;
		private BindingFlags propertyFlags;
		/// <summary>
		/// Reassigned on each call, so values set on these public fields beforehand are
		/// overwritten, except the two static ones, which keep whatever they were set to.
		/// </summary>
		public bool HasMetaData = false;
		public bool HasUnityObjects = false;
		public bool HasStaticFields = false;
		public bool HasPublicFields = false;
		public bool HasPrivateFields = false;
		public bool HasStaticProperties = false;
		public bool HasPublicProperties = false;
		public bool HasPrivateProperties = false;

		/// <summary>
		/// References maps a stream id to the object built for it while reading; Pointers maps an
		/// object to its id while writing, compared by reference so two equal but distinct objects
		/// get separate ids.
		/// </summary>
		private Dictionary<int, object> References;
		private Dictionary<object, int> Pointers;
		private int depth;
		/// <summary>
		/// Id of the reference object ReadObject is about to build, read by the struct, array, list
		/// and dictionary readers to register the new object before its contents; -1 marks a value
		/// type, which is not registered.
		/// </summary>
		private int CurrentlyDeserializing;
		/// <summary>
		/// Assembly of the type passed to Deserialize, or null for a core-library type;
		/// IsAllowedType also accepts types from it.
		/// </summary>
		private Assembly readAssembly;

		#region Init
		/// <summary>
		/// Empties both maps so every call numbers objects from 0 again; ids from an earlier stream
		/// mean nothing in a new one.
		/// </summary>
		private void SetupDictionaries()
		{
			if (References == null)
				References = new Dictionary<int, object>();
			else
				References.Clear();
			if (Pointers == null)
				Pointers = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
			else
				Pointers.Clear();
		}
		#endregion
		#region Outpput
		/// <summary>
		/// The flags argument is not used; member selection comes from the Has fields set below.
		/// </summary>
		public override void Serialize(object obj, Stream str, BindingFlags flags)
		{
			SetupDictionaries();

			// Both sides must run with the same ActiveFeatures, because this setting changes the
			// struct layout and nothing in the stream records it.
			HasMetaData = ActiveFeatures.HasFlag(SerializerFeatures.MetaData);
			HasUnityObjects = Enum.IsDefined(typeof(SerializerFeatures), SerializerFeatures.UnityObjects);
			HasPublicFields = Enum.IsDefined(typeof(SerializerFeatures), SerializerFeatures.PublicFields);
			HasPrivateFields = false;
			HasPublicProperties = false;
			HasPrivateProperties = false;

			fieldFlags = BindingFlags.Instance;
			if (HasPublicFields) fieldFlags |= BindingFlags.Public;
			if (HasPrivateFields) fieldFlags |= BindingFlags.NonPublic;
			if (HasStaticFields) fieldFlags |= BindingFlags.Static;

			propertyFlags = BindingFlags.Instance;
			if (HasPublicProperties) propertyFlags |= BindingFlags.Public;
			if (HasPrivateProperties) propertyFlags |= BindingFlags.NonPublic;
			if (HasStaticProperties) propertyFlags |= BindingFlags.Static;

			// The BinaryWriter is not disposed here, so the caller's stream is left open.
			WriteObject(new BinaryWriter(str), obj);
		}

		public override object Deserialize(Type t, Stream str, BindingFlags flags)
		{
			SetupDictionaries();
			HasMetaData = ActiveFeatures.HasFlag(SerializerFeatures.MetaData);
			HasUnityObjects = Enum.IsDefined(typeof(SerializerFeatures), SerializerFeatures.UnityObjects);
			HasPublicFields = Enum.IsDefined(typeof(SerializerFeatures), SerializerFeatures.PublicFields);
			HasPrivateFields = false;
			HasPublicProperties = false;
			HasPrivateProperties = false;

			fieldFlags = BindingFlags.Instance;
			if (HasPublicFields) fieldFlags |= BindingFlags.Public;
			if (HasPrivateFields) fieldFlags |= BindingFlags.NonPublic;
			if (HasStaticFields) fieldFlags |= BindingFlags.Static;

			propertyFlags = BindingFlags.Instance;
			if (HasPublicProperties) propertyFlags |= BindingFlags.Public;
			if (HasPrivateProperties) propertyFlags |= BindingFlags.NonPublic;
			if (HasStaticProperties) propertyFlags |= BindingFlags.Static;

			// Set to null for a core-library root, so asking for, say, List<int> does not open
			// every core-library type to ReadType.
			readAssembly = t.Assembly == typeof(object).Assembly ? null : t.Assembly;
			BinaryReader read = new BinaryReader(str);
			return ReadObject(read, t);
		}

		/// <summary>
		/// Strings count as values here: they are written inline with no id, so two uses of one
		/// string become two copies.
		/// </summary>
		private bool IsReferenceType(Type type)
		{
			return type != typeof(string) && !type.IsValueType;
		}

		private bool IsReference(object obj)
		{
			return IsReferenceType(obj.GetType());
		}

		/// <summary>
		/// Layout: NullByte, or NonNullByte followed, for reference types, by IsReferenceByte and
		/// the earlier id, or IsNotReferenceByte, a new id and the body. Example: a list reached
		/// twice as the first object writes 1, 3, id 0 and its body, then later 1, 2, id 0.
		/// </summary>
		private void WriteObject(BinaryWriter writer, object obj)
		{
			if (obj == null)
			{
				writer.Write(NullByte);
				return;
			}
			writer.Write(NonNullByte);
			Type obj_type = obj.GetType();

			if (IsReferenceType(obj_type))
			{
				if (Pointers.ContainsKey(obj))
				{
					writer.Write(IsReferenceByte);
					writer.Write(Pointers[obj]);
					return;
				}
				else
				{
					// Ids follow first-write order, and the object is recorded before its body is
					// written, so a cycle back to it writes a back-reference instead of recursing
					// again.
					int pointer = Pointers.Count;
					Pointers[obj] = pointer;
					writer.Write(IsNotReferenceByte);
					writer.Write(Pointers[obj]);
				}

				// Arrays are tested before IList because arrays also implement IList; ReadObject
				// tests in the same order on the expected type.
				if (obj_type.IsArray)
				{
					WriteArray(writer, obj);
				}
				else if (typeof(IList).IsAssignableFrom(obj_type))
				{
					WriteIList(writer, obj);
				}
				else if (typeof(IDictionary).IsAssignableFrom(obj_type))
				{
					WriteDictionary(writer, obj);
				}
				else if (typeof(Type).IsAssignableFrom(obj_type))
				{
					WriteType(writer, (Type)obj);
				}
				else
				{
					// Any other reference type is written member by member like a struct.
					WriteStruct(writer, obj);
				}
			}
			else
			{
				// Value types and strings carry no id; the value follows NonNullByte directly.
				WriteValueType(writer, obj);
			}
		}

		/// <summary>
		/// Layout: Int32 length, then per element IsCorrectType, or IsNotCorrectType and a type
		/// name, then the element through WriteObject; a null element takes IsCorrectType followed
		/// by NullByte.
		/// </summary>
		private void WriteArray(BinaryWriter writer, object obj)
		{
			Array list = obj as Array;
			Type inside = obj.GetType().GetElementType();
			int len = list.Length;
			writer.Write(len);

			for (int i = 0; i < len; i++)
			{
				object element = list.GetValue(i);
				if (element != null && element.GetType() != inside)
				{
					writer.Write(IsNotCorrectType);
					WriteType(writer, element.GetType());
				}
				else
				{
					writer.Write(IsCorrectType);
				}
				WriteObject(writer, element);
			}
		}

		private void WriteIList(BinaryWriter writer, object obj)
		{
			IList list = obj as IList;
			// The expected element type is the list's first generic argument, as in List<T>.
			Type inside = obj.GetType().GetGenericArguments()[0];
			writer.Write(list.Count);

			object listvalue;
			for (int i = 0; i < list.Count; i++)
			{
				listvalue = list[i];
				if (listvalue != null && listvalue.GetType() != inside)
				{
					writer.Write(IsNotCorrectType);
					WriteType(writer, listvalue.GetType());
				}
				else
				{
					writer.Write(IsCorrectType);
				}
				WriteObject(writer, list[i]);
			}
		}

		/// <summary>
		/// No count is written: each entry starts with NotDoneByte, the map ends with IsDoneByte,
		/// and key and value each carry a type tag before their WriteObject form.
		/// </summary>
		private void WriteDictionary(BinaryWriter writer, object obj)
		{
			IDictionary list = obj as IDictionary;
			Type kType = obj.GetType().GetGenericArguments()[0];
			Type vType = obj.GetType().GetGenericArguments()[1];
			PropertyInfo KeyProp = null;
			PropertyInfo ValueProp = null;

			foreach (object item in list)
			{
				writer.Write(NotDoneByte);
				// Key and Value are looked up once, on the first entry's type, and reused for the
				// rest; an empty dictionary writes only IsDoneByte.
				if (KeyProp == null)
					KeyProp = item.GetType().GetProperty("Key");
				if (ValueProp == null)
					ValueProp = item.GetType().GetProperty("Value");

				object keyobj = KeyProp.GetValue(item, null);
				object valueobj = ValueProp.GetValue(item, null);

				if (keyobj.GetType() != kType)
				{
					writer.Write(IsNotCorrectType);
					WriteType(writer, keyobj.GetType());
				}
				else
				{
					writer.Write(IsCorrectType);
				}

				WriteObject(writer, keyobj);

				if (valueobj != null && valueobj.GetType() != vType)
				{
					writer.Write(IsNotCorrectType);
					WriteType(writer, valueobj.GetType());
				}
				else
				{
					writer.Write(IsCorrectType);
				}

				WriteObject(writer, valueobj);
			}
			writer.Write(IsDoneByte);
		}

		private void WriteEnum(BinaryWriter writer, object obj)
		{
			// a value beyond 16 bits (or short.MinValue itself) follows short.MinValue as 64 bits
			long value = Enum.GetUnderlyingType(obj.GetType()) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(obj)) : Convert.ToInt64(obj);
			// Example: 300 takes 2 bytes; 40000 takes the 2 bytes of short.MinValue plus 8 bytes
			// of value. A ulong above long.MaxValue keeps its bits through the unchecked cast and
			// is written as a negative long.
			if (value > short.MinValue && value <= short.MaxValue)
			{
				writer.Write((short)value);
			}
			else
			{
				writer.Write(short.MinValue);
				writer.Write(value);
			}
		}

		/// <summary>
		/// Metadata layout per kept field: IsFieldByte, name, type tag, value, FieldSeperator, then
		/// IsDoneByte; properties repeat this with IsPropertyByte and a second IsDoneByte. Without
		/// metadata only type tag and value are written per member.
		/// </summary>
		private void WriteStruct(BinaryWriter writer, object obj)
		{
			Type t = obj.GetType();

			if (HasMetaData)
			{
				foreach (FieldInfo field in t.GetFields(fieldFlags))
				{
					if (IsReferenceType(field.FieldType) && field.FieldType.Assembly == typeof(UnityEngine.Object).Assembly || typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) //skip unity objects
						continue;
					if (field.IsInitOnly || field.IsLiteral) //skip if readonly or const (also constants)
						continue;

					// The name lets the reader match fields by name, so reordered or removed
					// fields still load.
					writer.Write(IsFieldByte);
					writer.Write(field.Name);

					object fo = field.GetValue(obj);

					// if field has a value and that value is not of the field's type (i.e. inherited)
					if (fo != null && fo.GetType() != field.FieldType)
					{
						writer.Write(IsNotCorrectType); // field is not of the type we expect
						WriteType(writer, fo.GetType());
					}
					else
					{
						writer.Write(IsCorrectType); // its of the type we expect to get
					}

					WriteObject(writer, fo);

					writer.Write(FieldSeperator);
				}
				// Ends the field list; ReadStruct's field loop consumes this byte as its exit
				// condition.
				writer.Write(IsDoneByte);

				foreach (PropertyInfo prop in t.GetProperties(propertyFlags))
				{
					if (IsReferenceType(prop.PropertyType) && prop.PropertyType.Assembly == typeof(UnityEngine.Object).Assembly || prop.PropertyType.IsAssignableFrom(typeof(UnityEngine.Object))) //skip unity objects
						continue;

					MethodInfo getmeth = prop.GetGetMethod();
					// With HasPrivateProperties a non-public setter is accepted; the getter must
					// be public.
					MethodInfo setmeth = prop.GetSetMethod(HasPrivateProperties);

					if (getmeth == null || setmeth == null) //must have a zero set/get parameter
						continue;

					writer.Write(IsPropertyByte); //set that this is a property
					writer.Write(prop.Name);

					object po = prop.GetValue(obj, null);
					if (po != null && po.GetType() != prop.PropertyType)
					{
						writer.Write(IsNotCorrectType);
						WriteType(writer, po.GetType());
					}
					else
					{
						writer.Write(IsCorrectType);
					}

					WriteObject(writer, po);
					writer.Write(FieldSeperator);
				}
				writer.Write(IsDoneByte);
			}
			else
			{
				// No names or terminators here: ReadStruct must walk the same fields with the same
				// filters in the same order to stay aligned.
				if (HasPublicFields || HasPrivateFields)
				{
					foreach (FieldInfo field in t.GetFields(fieldFlags))
					{
						if (IsReferenceType(field.FieldType) && field.FieldType.Assembly == typeof(UnityEngine.Object).Assembly || typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) //skip unity objects
							continue;
						if (field.IsInitOnly || field.IsLiteral) //skip if readonly or const (also constants)
							continue;

						object fo = field.GetValue(obj);
						if (fo != null && fo.GetType() != field.FieldType)
						{
							writer.Write(IsNotCorrectType);
							WriteType(writer, fo.GetType());
						}
						else
						{
							writer.Write(IsCorrectType);
						}

						WriteObject(writer, fo);
					}
				}

				if (HasPublicProperties || HasPrivateProperties)
				{
					foreach (PropertyInfo prop in t.GetProperties(propertyFlags))
					{
						if (IsReferenceType(prop.PropertyType) && prop.PropertyType.Assembly == typeof(UnityEngine.Object).Assembly || prop.PropertyType.IsAssignableFrom(typeof(UnityEngine.Object))) //skip unity objects
							continue;

						MethodInfo getmeth = prop.GetGetMethod();
						MethodInfo setmeth = prop.GetSetMethod(HasPrivateProperties);

						if (getmeth == null || setmeth == null) //must have a zero set/get parameter
							continue;

						object po = prop.GetValue(obj, null);
						if (po != null && po.GetType() != prop.PropertyType)
						{
							writer.Write(IsNotCorrectType);
							WriteType(writer, po.GetType());
						}
						else
						{
							writer.Write(IsCorrectType);
						}

						WriteObject(writer, po);
					}
				}
			}
		}

		/// <summary>
		/// Only FullName is written, without an assembly name; ReadType searches the loaded
		/// assemblies for it.
		/// </summary>
		private void WriteType(BinaryWriter writer, Type type)
		{
			writer.Write(type.FullName);
		}

		/// <summary>
		/// Writes strings and primitives in their BinaryWriter form, enums through WriteEnum and
		/// other non-primitive value types member by member; ReadValueType must make the same
		/// choice from the expected type, and a primitive with no case, such as IntPtr, throws.
		/// </summary>
		private void WriteValueType(BinaryWriter writer, object obj, bool writeType = true)
		{
			if (obj is string)
				writer.Write((string)obj);
			else if (obj is int)
				writer.Write((int)obj);
			else if (obj is float)
				writer.Write((float)obj);
			else if (obj is bool)
				writer.Write((bool)obj);
			else if (obj.GetType().IsEnum)
				WriteEnum(writer, obj);
			else if (obj is double)
				writer.Write((double)obj);
			else if (obj is byte)
				writer.Write((byte)obj);
			else if (obj is char)
				writer.Write((char)obj);
			else if (obj is decimal)
				writer.Write((decimal)obj);
			else if (obj is long)
				writer.Write((long)obj);
			else if (obj is sbyte)
				writer.Write((sbyte)obj);
			else if (obj is short)
				writer.Write((short)obj);
			else if (obj is uint)
				writer.Write((uint)obj);
			else if (obj is ulong)
				writer.Write((ulong)obj);
			else if (obj is ushort)
				writer.Write((ushort)obj);
			else if (!obj.GetType().IsPrimitive)
				WriteStruct(writer, obj);
			else
				throw new NotImplementedException("Unable to serialize value type " + obj.GetType());
		}
		#endregion

		#region Input
		/// <summary>
		/// Registers the new instance under the current id before reading members so a member
		/// referring back to it resolves. For a value type returnable is a box; SetValue writes
		/// into that box, and the box is returned.
		/// </summary>
		private object ReadStruct(BinaryReader reader, Type type)
		{
			object returnable = FastActivator.CreateInstance(type);
			if (CurrentlyDeserializing >= 0)
				References[CurrentlyDeserializing] = returnable;
			
			if (HasMetaData)
			{
				// Ends on the first byte that is not IsFieldByte, which is the IsDoneByte written
				// after the fields.
				while (reader.ReadByte() == IsFieldByte) //this is a serialized field
				{
					string fieldName = reader.ReadString();
					// Looked up by name as a public instance field, independent of fieldFlags.
					FieldInfo field = type.GetField(fieldName);
					
					// usually we wont get this, we will be in here typically when a property is loaded
					if (field == null)
					{
						// store the reader position for if we fail to see the fieldseperator after reading the data
						var pos = reader.BaseStream.Position;
						// we cant identify the field, step through the data
						for (string fieldEnded = reader.ReadString(); fieldEnded != FieldSeperator && pos + 1 < reader.BaseStream.Length; pos = reader.BaseStream.Position, fieldEnded = reader.ReadString()) {
							// Each pass moves one byte past the previous start and reads a string
							// there, stopping once one equals FieldSeperator or the next offset
							// reaches the stream's end; reading then resumes with the next member
							// tag.
							reader.BaseStream.Position = pos + 1;
						}
						continue;
					}

					// read the next byte and compare it to IsCorrectType (0x04)
					bool correctType = reader.ReadByte() == IsCorrectType;
					object readReturnable;
					// A written type name replaces the declared type, for example a subclass
					// stored in a base-class field.
					if(correctType) {
						readReturnable = ReadObject(reader, field.FieldType);
					} else {
						readReturnable = ReadObject(reader, ReadType(reader));
					}
					
					// set the variables value for the type we encoded
					field.SetValue(returnable, readReturnable);

					// Reads past the separator the writer puts after each value.
					if (reader.ReadString() != FieldSeperator ) // and we should have just read the field seperator
						continue;
				}

				// Starts after the field loop consumed its IsDoneByte and ends on the second one.
				while (reader.ReadByte() == IsPropertyByte) //this is a serialized property
				{
					string propName = reader.ReadString();
					// Looked up as a public instance property; unknown names are skipped the same
					// way as unknown fields.
					PropertyInfo prop = type.GetProperty(propName);

					if (prop == null)
					{
						var pos = reader.BaseStream.Position;
						for (string fieldEnded = reader.ReadString(); fieldEnded != FieldSeperator && pos + 1 < reader.BaseStream.Length; pos = reader.BaseStream.Position, fieldEnded = reader.ReadString()) {
							reader.BaseStream.Position = pos + 1;
						}
						continue;
					}

					bool correctType = reader.ReadByte() == IsCorrectType;
					object readReturnable;
					if(correctType) {
						readReturnable = ReadObject(reader, prop.PropertyType);
					} else {
						readReturnable = ReadObject(reader, ReadType(reader));
					}
					prop.SetValue(returnable, readReturnable, null);

					if (reader.ReadString() != FieldSeperator)
						continue;
				}
			}
			else if (HasPublicFields || HasPrivateFields)
			{
				// Walks the fields with the same filters and order as WriteStruct; any difference
				// in the type definition between writing and reading shifts every later value.
				foreach (FieldInfo field in type.GetFields(fieldFlags))
				{
					if (IsReferenceType(field.FieldType) && field.FieldType.Assembly == typeof(UnityEngine.Object).Assembly || typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) //skip unity objects
						continue;
					if (field.IsInitOnly || field.IsLiteral) //skip if readonly or const (also constants)
						continue;

					Type select = reader.ReadByte() == IsCorrectType ? field.FieldType : ReadType(reader);
					field.SetValue(returnable, ReadObject(reader, select));
				}
			}

			return returnable;
		}

		/// <summary>
		/// Tries Type.GetType first, then each loaded assembly in turn, taking the first match; a
		/// name that resolves nowhere or fails IsAllowedType throws InvalidOperationException and
		/// ends the whole read.
		/// </summary>
		private Type ReadType(BinaryReader read)
		{
			string t = read.ReadString();
			Type type = Type.GetType(t);
			if (type == null)
			{
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = a.GetType(t);
					if (type != null)
						break;
				}
			}
			if (type == null || !IsAllowedType(type)) throw new InvalidOperationException("Failed to load type " + t);
			return type;
		}

		// a stream may name only what the game, the engine or the read type's assembly define, plain values,
		// arrays and generic collections of those, and Type (read back as a name, never created)
		private bool IsAllowedType(Type type)
		{
			// Example: int[][] recurses twice down to int; Dictionary<string, int> passes because
			// both arguments pass and it lives in the core library, while a generic from another
			// assembly must also pass the assembly test below.
			if (type.IsArray)
				return IsAllowedType(type.GetElementType());
			if (type.IsGenericType)
			{
				if (type.GetGenericArguments().Any(arg => !IsAllowedType(arg)))
					return false;
				if (type.Assembly == typeof(object).Assembly)
					return true;
			}
			return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type.IsEnum || typeof(Type).IsAssignableFrom(type) ||
				type.Assembly == GetType().Assembly || type.Assembly == typeof(UnityEngine.Object).Assembly || type.Assembly == readAssembly;
		}

		private object ReadArray(BinaryReader reader, Type type)
		{
			int len = reader.ReadInt32();
			Array returnable = FastActivator.CreateArray(type, len);
			// Must come before the element loop: reading a reference element overwrites
			// CurrentlyDeserializing, and an element may refer back to this array.
			References[CurrentlyDeserializing] = returnable;
			Type elemType = type.GetElementType();
			for (int i = 0; i < len; i++)
			{
				Type select = elemType;
				bool correctType = reader.ReadByte() == IsCorrectType;
				if (!correctType)
					select = ReadType(reader);
				returnable.SetValue(ReadObject(reader, select), i);
			}
			return returnable;
		}

		private object ReadIList(BinaryReader reader, Type type)
		{
			int len = reader.ReadInt32();
			// Created with an empty argument list and filled through IList.Add, one element per
			// stored length.
			IList returnable = FastActivator.CreateInstanceArgs(type, new object[0]) as IList;
			References[CurrentlyDeserializing] = returnable;
			Type insideType = type.GetGenericArguments()[0];

			for (int i = 0; i < len; i++)
			{
				Type select = insideType;
				bool correctType = reader.ReadByte() == IsCorrectType;
				if (!correctType)
					select = ReadType(reader);
				returnable.Add(ReadObject(reader, select));
			}

			return returnable;
		}

		private object ReadDictionary(BinaryReader reader, Type type)
		{
			IDictionary returnable = FastActivator.CreateInstance(type) as IDictionary;
			References[CurrentlyDeserializing] = returnable;

			// Each entry's key and value types start from these generic arguments and are replaced
			// when a type name was written.
			Type kType = returnable.GetType().GetGenericArguments()[0];
			Type vType = returnable.GetType().GetGenericArguments()[1];

			// Reads entries until a byte other than NotDoneByte, normally the IsDoneByte
			// terminator.
			while (reader.ReadByte() == NotDoneByte)
			{
				Type kSelT = kType;
				Type vSelT = vType;

				bool correctType = reader.ReadByte() == IsCorrectType;
				if (!correctType) kSelT = ReadType(reader);
				object k = ReadObject(reader, kSelT);

				correctType = reader.ReadByte() == IsCorrectType;
				if (!correctType) vSelT = ReadType(reader);
				object v = ReadObject(reader, vSelT);

				returnable.Add(k, v);
			}

			return returnable;
		}

		/// <summary>
		/// Decides by the expected type, while WriteObject decided by the runtime type; they agree
		/// because the writer names the runtime type whenever it differs. Example: an int in an
		/// object field is written with IsNotCorrectType and System.Int32, so it is read here as a
		/// value with no id.
		/// </summary>
		private object ReadObject(BinaryReader reader, Type type)
		{
			byte NullOrNonNull = reader.ReadByte();
			if (NullOrNonNull == NullByte)
				return null;

			if (IsReferenceType(type))
			{
				bool IsRef = reader.ReadByte() == IsReferenceByte;
				int Pointer = reader.ReadInt32();

				if (IsRef) //if this is a further reference to an existing variable, we will have written its pointer to the stream
					return References[Pointer];
				CurrentlyDeserializing = Pointer; //let the variable read know the pointer value so it can store it in references
				object retobj = null;
				if (type.IsArray)
				{
					retobj = ReadArray(reader, type);
				}
				else if (typeof(IList).IsAssignableFrom(type))
				{
					retobj = ReadIList(reader, type);
				}
				else if (typeof(IDictionary).IsAssignableFrom(type))
				{
					retobj = ReadDictionary(reader, type);
				}
				else if (typeof(Type).IsAssignableFrom(type))
				{
					// ReadType does not register what it returns, so the Type is stored under its
					// id here for later back-references.
					retobj = References[Pointer] = ReadType(reader);
				}
				else
				{
					retobj = ReadStruct(reader, type);
				}
				return retobj;
			}

			CurrentlyDeserializing = -1; // object was a valuetype so pointers are wasted
			return ReadValueType(reader, type);
		}

		/// <summary>
		/// Mirrors WriteValueType: strings and primitives by their BinaryReader call, enums through
		/// ReadEnum, other non-primitive value types through ReadStruct, and any other primitive
		/// throws.
		/// </summary>
		private object ReadValueType(BinaryReader reader, Type type)
		{
			if (type == typeof(string)) return reader.ReadString();
			if (type == typeof(int)) return reader.ReadInt32();
			if (type == typeof(float)) return reader.ReadSingle();
			if (type == typeof(bool)) return reader.ReadBoolean();
			if (type.IsEnum) return ReadEnum(reader, type);
			if (type == typeof(byte)) return reader.ReadByte();
			if (type == typeof(char)) return reader.ReadChar();
			if (type == typeof(decimal)) return reader.ReadDecimal();
			if (type == typeof(double)) return reader.ReadDouble();
			if (type == typeof(long)) return reader.ReadInt64();
			if (type == typeof(sbyte)) return reader.ReadSByte();
			if (type == typeof(short)) return reader.ReadInt16();
			if (type == typeof(uint)) return reader.ReadUInt32();
			if (type == typeof(ulong)) return reader.ReadUInt64();
			if (type == typeof(ushort)) return reader.ReadUInt16();
			if (!type.IsPrimitive) return ReadStruct(reader, type);
			throw new NotImplementedException("Unable to serialize value type " + type);
		}

		private object ReadEnum(BinaryReader read, Type type)
		{
			// short.MinValue marks that an Int64 value follows; any other short is the value
			// itself, so 300 reads from 2 bytes and 40000 from 10.
			short value = read.ReadInt16();
			return value == short.MinValue ? Enum.ToObject(type, read.ReadInt64()) : Enum.ToObject(type, value);
		}
		#endregion
	}
}
