/*
 * Writes and reads a plain binary form driven by declared types: a null flag, then for arrays an
 * Int32 length and elements, for other reference types their public fields, and for values their
 * BinaryWriter form. No type names or ids are written, so the reader must be given the type the
 * writer walked, a subclass instance in a field or array is written as its declared type, and an
 * object reached twice comes back as two copies. ActiveFeatures and the flags argument are not
 * used.
 */
using System;
using System.IO;
using System.Reflection;

namespace Serialization.Versions
{
	[SerializerVersion(Version=1)]
	public class SimpleSerializerVersionOne : BaseSerializer
	{
		/// <summary>
		/// Left at the byte default of 0, so null is marked 0 and non-null 1, the same tags the
		/// versioned serializer uses.
		/// </summary>
		private readonly byte NullByte;
		private readonly byte NonNullByte = 1;
		private int depth;

		#region Ouput
		public override void Serialize(object obj, Stream str, BindingFlags flags)
		{
			WriteObject(new BinaryWriter(str), obj);
		}

		public override object Deserialize(Type t, Stream str, BindingFlags flags)
		{
			BinaryReader read = new BinaryReader(str);
			return ReadObject(read, t);
		}

		private bool IsReferenceType(Type type)
		{
			return type != typeof(string) && !type.IsValueType;
		}

		private bool IsReference(object obj)
		{
			return IsReferenceType(obj.GetType());
		}

		// Written as the reader reads it: by the declared type, as the format names no types
		private void WriteObject(BinaryWriter writer, object obj, Type type = null)
		{
			if (obj == null)
			{
				writer.Write(NullByte);
				return;
			}
			writer.Write(NonNullByte);

			// The root has no declared type and is written by its runtime type.
			Type objType = type ?? obj.GetType();
			if (IsReferenceType(objType))
			{
				// Lists and dictionaries are not special-cased: like any other non-array reference
				// type they are written as their public fields.
				if (objType.IsArray)
				{
					WriteArray(writer, obj, objType);
				}
				else
				{
					WriteStruct(writer, obj, objType);
				}
			}
			else
			{
				WriteValueType(writer, obj);
			}
		}

		/// <summary>
		/// Int32 length, then each element under the array's element type.
		/// </summary>
		private void WriteArray(BinaryWriter writer, object obj, Type type)
		{
			Array list = obj as Array;
			int len = list.Length;
			writer.Write(len);

			for (int i = 0; i < len; i++)
			{
				WriteObject(writer, list.GetValue(i), type.GetElementType());
			}
		}

		private void WriteEnum(BinaryWriter writer, object obj)
		{
			// a value beyond 16 bits (or short.MinValue itself) follows short.MinValue as 64 bits
			var value = Enum.GetUnderlyingType(obj.GetType()) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(obj)) : Convert.ToInt64(obj);
			if (value > short.MinValue && value <= short.MaxValue)
				writer.Write((short)value);
			else
			{
				writer.Write(short.MinValue);
				writer.Write(value);
			}
		}

		/// <summary>
		/// Public instance fields only, in the order GetFields returns them; ReadStruct must see
		/// the same list to stay aligned.
		/// </summary>
		private void WriteStruct(BinaryWriter writer, object obj, Type type = null)
		{
			Type t = type ?? obj.GetType();
			foreach (FieldInfo field in t.GetFields())
			{
				if (field.IsInitOnly || field.IsLiteral) //skip if readonly or const (also constants)
					continue;

				WriteObject(writer, field.GetValue(obj), field.FieldType);
			}
		}

		/// <summary>
		/// Same dispatch as ReadValueType; a non-primitive struct is walked by its runtime type.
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
		/// Reads one ReadObject per field under its declared type, in WriteStruct's order; for a
		/// struct the box is filled and returned.
		/// </summary>
		private object ReadStruct(BinaryReader reader, Type type)
		{
			object returnable = FastActivator.CreateInstance(type);

			foreach (FieldInfo field in type.GetFields())
			{
				if (field.IsInitOnly || field.IsLiteral)
					continue;

				field.SetValue(returnable, ReadObject(reader, field.FieldType));
			}

			return returnable;
		}

		private object ReadArray(BinaryReader reader, Type type)
		{
			int len = reader.ReadInt32();
			Array returnable = FastActivator.CreateArray(type, len);
			Type elemType = type.GetElementType();

			for (int i = 0; i < len; i++)
			{
				returnable.SetValue(ReadObject(reader, elemType), i);
			}

			return returnable;
		}

		/// <summary>
		/// Any non-array reference type, including lists and dictionaries, is read as public
		/// fields, matching how WriteObject wrote it.
		/// </summary>
		private object ReadObject(BinaryReader reader, Type type)
		{
			byte nullOrNonNull = reader.ReadByte();
			if (nullOrNonNull == NullByte)
				return null;

			if (IsReferenceType(type))
			{
				if (type.IsArray)
					return ReadArray(reader, type);
				else
					return ReadStruct(reader, type);
			}

			return ReadValueType(reader, type);
		}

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
			// short.MinValue marks that an Int64 value follows, matching WriteEnum.
			var value = read.ReadInt16();
			return value == short.MinValue ? Enum.ToObject(type, read.ReadInt64()) : Enum.ToObject(type, value);
		}
		#endregion
	}
}
