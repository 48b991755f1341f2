/*
 * Writes an object graph to a binary stream by reflection and reads it back, using the same null,
 * reference-index and type markers as AdvancedSerializerMetaOne. The difference is how fields are
 * stored: by position, with no names, separators or end markers. WriteObject and ReadObject
 * dispatch to array, list, dictionary, struct and value handlers. Pointers and References share
 * object identity across the graph by visit order. Reading works only if ReadStruct walks exactly
 * the same field list, in the same order and with the same skip rules, as WriteStruct did.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.IO;
using System.Collections;

namespace Serialization.Versions
{
    [SerializerVersion(Version = 2)]
    public class AdvancedSerializerOne : BaseSerializer
    {
        /// <summary>
        /// Decides which fields GetFields returns; since fields are positional, writer and reader
        /// must use the same flags.
        /// </summary>
        private BindingFlags flags;
        private readonly byte NullByte = (byte)0;
        private readonly byte NonNullByte = (byte)1;
        private readonly byte IsReferenceByte = (byte)2;
        private readonly byte IsNotReferenceByte = (byte)3;
        private readonly byte IsCorrectType = (byte)4;
        private readonly byte IsNotCorrectType = (byte)5;
        /// <summary>
        /// Ends a dictionary's entry list; each entry begins with NotDoneByte.
        /// </summary>
        private readonly byte DoneByte = (byte)6;
        private readonly byte NotDoneByte = (byte)7;
        /// <summary>
        /// Filled on read as soon as an instance is created, so nested back-references to a parent
        /// resolve.
        /// </summary>
        private Dictionary<int, object> References;
        /// <summary>
        /// Uses reference equality, so distinct objects that compare equal still get their own
        /// indices.
        /// </summary>
        private Dictionary<object, int> Pointers;
        /// <summary>
        /// Index of the reference object being read, or -1 on the value-type path so ReadStruct
        /// skips registering.
        /// </summary>
        private int CurrentlyDeserializing;
        /// <summary>
        /// Null when the root type is in the core library, so that library is not accepted
        /// wholesale by IsAllowedType.
        /// </summary>
        private Assembly readAssembly;

        public AdvancedSerializerOne()
        {

        }

        /// <summary>
        /// Cleared per call, so indices, which come from Pointers.Count, start at 0 for each
        /// stream.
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

        public override void Serialize(object obj, Stream str, BindingFlags flags)
        {
            SetupDictionaries();
            this.flags = flags;
            var writer = new BinaryWriter(str);
            WriteObject(writer, obj);
        }

        public override object Deserialize(Type t, Stream str, BindingFlags flags)
        {
            SetupDictionaries();
            this.flags = flags;
            // The root type's assembly becomes an accepted source of type names in IsAllowedType.
            readAssembly = t.Assembly == typeof(object).Assembly ? null : t.Assembly;
            var reader = new BinaryReader(str);
            return ReadObject(reader, t);
        }

        /// <summary>
        /// Strings are treated as values: always inline, never indexed.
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
        /// Null is one NullByte. A reference value writes NonNullByte, then IsReferenceByte plus
        /// its earlier index, or IsNotReferenceByte plus a new index and its body. Example: a List
        /// seen first takes index 0, and a later visit writes 1, 2 and the int 0.
        /// </summary>
        private void WriteObject(BinaryWriter writer, object obj)
        {
            if (obj == null)
            {
                writer.Write(NullByte);
                return;
            }
            else
                writer.Write(NonNullByte);
            Type type = obj.GetType();
            if (IsReferenceType(type))
            {
                if (Pointers.ContainsKey(obj))
                {
                    writer.Write(IsReferenceByte);
                    writer.Write(Pointers[obj]);
                    return;
                }
                else
                {
                    // Assigned before the body so a self-reference inside the body becomes a
                    // back-reference.
                    int index = Pointers.Count;
                    Pointers[obj] = index;
                    writer.Write(IsNotReferenceByte);
                    writer.Write(Pointers[obj]);
                }

                // Arrays implement IList too, so they are tested before lists, whose writer reads
                // a generic argument that arrays lack.
                if (type.IsArray)
                    WriteArray(writer, obj);
                else if (typeof(IList).IsAssignableFrom(type))
                    WriteIList(writer, obj);
                else if (typeof(IDictionary).IsAssignableFrom(type))
                    WriteDictionary(writer, obj);
                else
                    WriteStruct(writer, obj);
            }
            else
            {
                WriteValueType(writer, obj);
            }
        }

        /// <summary>
        /// Writes the length, then for each element IsCorrectType, or IsNotCorrectType plus the
        /// full type name when the value's exact type differs from the element type, then the
        /// element itself.
        /// </summary>
        private void WriteArray(BinaryWriter writer, object obj)
        {
            Array arr = obj as Array;
            Type base_type = obj.GetType().GetElementType();
            int L = arr.Length;
            writer.Write(L);
            for (int i = 0; i < L; i++)
            {
                var val = arr.GetValue(i);
                if (val != null && val.GetType() != base_type)
                {
                    writer.Write(IsNotCorrectType);
                    WriteType(writer, val.GetType());
                }
                else
                    writer.Write(IsCorrectType);

                WriteObject(writer, val);
            }
        }

        /// <summary>
        /// The expected type is the list's first generic argument. A null element counts as the
        /// correct type.
        /// </summary>
        private void WriteIList(BinaryWriter writer, object obj)
        {
            IList list = obj as IList;
            Type base_type = obj.GetType().GetGenericArguments()[0];
            writer.Write(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                // different type, we should write the type.
                var val = list[i];
                if (val != null && val.GetType() != base_type)
                {
                    writer.Write(IsNotCorrectType);
                    WriteType(writer, val.GetType());
                }
                else
                    writer.Write(IsCorrectType);
                WriteObject(writer, list[i]);
            }
        }

        /// <summary>
        /// Writes NotDoneByte before each entry and DoneByte at the end, with no count. Key and
        /// Value are read via reflection on the enumerated entries, with the properties cached from
        /// the first.
        /// </summary>
        private void WriteDictionary(BinaryWriter writer, object obj)
        {
            IDictionary dict = obj as IDictionary;
            var KeyType = obj.GetType().GetGenericArguments()[0];
            var ValueType = obj.GetType().GetGenericArguments()[1];
            PropertyInfo key = null, value = null;
            foreach (var kv in dict)
            {
                writer.Write(NotDoneByte);
                if (key == null)
                    key = kv.GetType().GetProperty("Key");
                if (value == null)
                    value = kv.GetType().GetProperty("Value");

                var K = key.GetValue(kv, null);
                var V = value.GetValue(kv, null);

                if (K.GetType() != KeyType)
                {
                    writer.Write(IsNotCorrectType);
                    WriteType(writer, K.GetType());
                }
                else
                    writer.Write(IsCorrectType);

                WriteObject(writer, K);

                if (V != null && V.GetType() != ValueType)
                {
                    writer.Write(IsNotCorrectType);
                    WriteType(writer, V.GetType());
                }
                else
                    writer.Write(IsCorrectType);
                WriteObject(writer, V);
            }
            writer.Write(DoneByte);
        }

        private void WriteEnum(BinaryWriter writer, object obj)
        {
            // a value beyond 16 bits (or short.MinValue itself) follows short.MinValue as 64 bits
            var value = Enum.GetUnderlyingType(obj.GetType()) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(obj)) : Convert.ToInt64(obj);
            // Example: 5 is written as two bytes; 70000 is written as short.MinValue and then the
            // long 70000.
            if (value > short.MinValue && value <= short.MaxValue)
                writer.Write((short)value);
            else
            {
                writer.Write(short.MinValue);
                writer.Write(value);
            }
        }

        /// <summary>
        /// Writes each eligible field's type marker and value in GetFields order, with no name or
        /// terminator. ReadStruct must enumerate the same fields with the same skip conditions, so
        /// a type whose field set or order differs between writing and reading reads every later
        /// field out of step.
        /// </summary>
        private void WriteStruct(BinaryWriter writer, object obj)
        {
            var type = obj.GetType();
            foreach (var field in type.GetFields(flags))
            {
                // Fields typed as reference types from the UnityEngine assembly or deriving from
                // UnityEngine.Object are left out; ReadStruct repeats this test.
                if (IsReferenceType(field.FieldType) && field.FieldType.Assembly == typeof(UnityEngine.Object).Assembly ||
                    typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                    continue;
                // Readonly fields and constants are not written; ReadStruct skips them the same
                // way so positions stay aligned.
                if (field.IsInitOnly || field.IsLiteral)
                    continue;
                var val = field.GetValue(obj);
                if (val == null || val.GetType() == field.FieldType)
                {
                    writer.Write(IsCorrectType);
                }
                else
                {
                    writer.Write(IsNotCorrectType);
                    WriteType(writer, val.GetType());
                }
                WriteObject(writer, val);
            }
        }

        /// <summary>
        /// Stores FullName only; ReadType resolves it by searching loaded assemblies.
        /// </summary>
        private void WriteType(BinaryWriter writer, Type type)
        {
            writer.Write(type.FullName);
        }

        /// <summary>
        /// Handles strings and value types; enums come before the integral tests, other structs go
        /// to WriteStruct, and an unlisted primitive throws.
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

        /// <summary>
        /// Registers the new instance under the current index before reading fields, so cycles
        /// through it resolve. Then it reads one marker and value per field in the same order
        /// WriteStruct wrote them.
        /// </summary>
        private object ReadStruct(BinaryReader reader, Type type)
        {
            var str = FastActivator.CreateInstance(type);
            if (CurrentlyDeserializing >= 0)
                References[CurrentlyDeserializing] = str;
            foreach (var field in type.GetFields(flags))
            {
                if (IsReferenceType(field.FieldType) && field.FieldType.Assembly == typeof(UnityEngine.Object).Assembly ||
                    typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                    continue;
                if (field.IsInitOnly || field.IsLiteral)
                    continue;

                // IsCorrectType means the declared field type; otherwise a type name precedes the
                // value.
                var correctType = reader.ReadByte() == IsCorrectType;
                object obj;
                if (correctType)
                    obj = ReadObject(reader, field.FieldType);
                else
                    obj = ReadObject(reader, ReadType(reader));
                field.SetValue(str, obj);
            }
            return str;
        }

        /// <summary>
        /// Looks the name up with Type.GetType first, then in each loaded assembly until one
        /// defines it. Unknown or disallowed names throw InvalidOperationException.
        /// </summary>
        private Type ReadType(BinaryReader read)
        {
            var typeString = read.ReadString();
            var t = Type.GetType(typeString);
            if (t == null)
            {
                var assems = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assem in assems)
                {
                    t = assem.GetType(typeString);
                    if (t != null)
                        break;
                }
            }
            if (t == null || !IsAllowedType(t))
                throw new InvalidOperationException("Failed to load type " + typeString);
            return t;
        }

        // a stream may name only what the game, the engine or the read type's assembly define, plain values,
        // and arrays and generic collections of those
        private bool IsAllowedType(Type t)
        {
            // Example: int[] is allowed because int is primitive. A generic type from the core
            // library is allowed only when every type argument is.
            if (t.IsArray)
                return IsAllowedType(t.GetElementType());
            if (t.IsGenericType)
            {
                foreach (var arg in t.GetGenericArguments())
                    if (!IsAllowedType(arg))
                        return false;
                if (t.Assembly == typeof(object).Assembly)
                    return true;
            }
            return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t.IsEnum || t.Assembly == GetType().Assembly ||
                t.Assembly == typeof(UnityEngine.Object).Assembly || t.Assembly == readAssembly;
        }

        /// <summary>
        /// Registers the array before reading its elements so self-references inside it resolve.
        /// </summary>
        private object ReadArray(BinaryReader reader, Type type)
        {
            int L = reader.ReadInt32();
            var inst = FastActivator.CreateArray(type, L);
            References[CurrentlyDeserializing] = inst;
            // base type. If it's different, we should have stored that value.
            Type base_type = type.GetElementType();
            for (int i = 0; i < L; i++)
            {
                var ty = base_type;
                var correctType = reader.ReadByte() == IsCorrectType;
                if (!correctType)
                    ty = ReadType(reader);
                inst.SetValue(ReadObject(reader, ty), i);
            }
            return inst;
        }

        private object ReadIList(BinaryReader reader, Type type)
        {
            int L = reader.ReadInt32();
            // The list is created with no arguments and filled with Add in stream order.
            IList inst = FastActivator.CreateInstanceArgs(type, new object[] { }) as IList;
            References[CurrentlyDeserializing] = inst;
            Type base_type = type.GetGenericArguments()[0];
            for (int i = 0; i < L; i++)
            {
                var ty = base_type;
                var correctType = reader.ReadByte() == IsCorrectType;
                if (!correctType)
                    ty = ReadType(reader);
                inst.Add(ReadObject(reader, ty));
            }
            return inst;
        }

        /// <summary>
        /// Reads key and value pairs while the next byte is NotDoneByte, each with its own type
        /// marker as written by WriteDictionary.
        /// </summary>
        private object ReadDictionary(BinaryReader reader, Type type)
        {
            IDictionary inst = FastActivator.CreateInstance(type) as IDictionary;
            References[CurrentlyDeserializing] = inst;
            var KeyType = inst.GetType().GetGenericArguments()[0];
            var ValueType = inst.GetType().GetGenericArguments()[1];
            while (reader.ReadByte() == NotDoneByte)
            {
                var Ktype = KeyType;
                var Vtype = ValueType;

                var correctType = reader.ReadByte() == IsCorrectType;
                if (!correctType)
                    Ktype = ReadType(reader);
                var K = ReadObject(reader, Ktype);

                correctType = reader.ReadByte() == IsCorrectType;
                if (!correctType)
                    Vtype = ReadType(reader);
                var V = ReadObject(reader, Vtype);
                inst.Add(K, V);
            }
            return inst;
        }

        /// <summary>
        /// The expected type, not the stream, decides the branch, so it must match what the writer
        /// used. An unknown back-reference index throws KeyNotFoundException.
        /// </summary>
        private object ReadObject(BinaryReader reader, Type type)
        {
            // initial check for it being a non-null obj.
            var b = reader.ReadByte();
            if (b == NullByte)
                return null;
            if (IsReferenceType(type))
            {
                var reference = reader.ReadByte() == IsReferenceByte;
                var index = reader.ReadInt32();
                if (reference)
                {
                    // we have seen this refernece before, just pull it out of the dict.
                    return References[index];
                }
                else
                {
                    // Picked up by the array, list, dictionary and struct readers to register
                    // their new instance.
                    CurrentlyDeserializing = index;
                    object inst = null;
                    if (type.IsArray)
                        inst = ReadArray(reader, type);
                    else if (typeof(IList).IsAssignableFrom(type))
                        inst = ReadIList(reader, type);
                    else if (typeof(IDictionary).IsAssignableFrom(type))
                        inst = ReadDictionary(reader, type);
                    else
                        inst = ReadStruct(reader, type);
                    return inst;
                }

            }
            else
            {
                // -1 keeps a struct read by value from replacing the enclosing object's entry in
                // References.
                CurrentlyDeserializing = -1;
                return ReadValueType(reader, type);
            }
        }

        /// <summary>
        /// Each case reads the encoding WriteValueType used for that type; non-primitive structs
        /// are read field by field.
        /// </summary>
        private object ReadValueType(BinaryReader reader, Type type)
        {
            if (type == typeof(string))
                return reader.ReadString();
            else if (type == typeof(int))
                return reader.ReadInt32();
            else if (type == typeof(float))
                return reader.ReadSingle();
            else if (type == typeof(bool))
                return reader.ReadBoolean();
            else if (type.IsEnum)
                return ReadEnum(reader, type);
            else if (type == typeof(byte))
                return reader.ReadByte();
            else if (type == typeof(char))
                return reader.ReadChar();
            else if (type == typeof(decimal))
                return reader.ReadDecimal();
            else if (type == typeof(double))
                return reader.ReadDouble();
            else if (type == typeof(long))
                return reader.ReadInt64();
            else if (type == typeof(sbyte))
                return reader.ReadSByte();
            else if (type == typeof(short))
                return reader.ReadInt16();
            else if (type == typeof(uint))
                return reader.ReadUInt32();
            else if (type == typeof(ulong))
                return reader.ReadUInt64();
            else if (type == typeof(ushort))
                return reader.ReadUInt16();
            else if (!type.IsPrimitive)
                return ReadStruct(reader, type);
            else
                throw new NotImplementedException("Unable to serialize value type " + type);
        }

        /// <summary>
        /// A leading short.MinValue signals that the value follows as a long.
        /// </summary>
        private object ReadEnum(BinaryReader read, Type type)
        {
            var value = read.ReadInt16();
            return value == short.MinValue ? Enum.ToObject(type, read.ReadInt64()) : Enum.ToObject(type, value);
        }
    }
}
