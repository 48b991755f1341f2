/*
 * Writes an object graph to a binary stream and reads it back, using reflection over public,
 * writable instance fields. Serialize and Deserialize each reset the reference tables, and then
 * WriteObject and ReadObject dispatch by kind. Class objects get an ID, so shared and cyclic
 * objects are written once and come back as the same instance. Strings, IPEndPoint, primitives,
 * enums and structs are written inline. Wherever a runtime type differs from the declared type,
 * its name goes into the stream, and on reading every new name must pass IsAllowedType. The stream
 * holds no field names or tags, only marker bytes, so reader and writer must take the same steps
 * in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using UnityEngine;

namespace Serializer.NetworkSerializerInternal
{
    public class NetworkSerializerInstance
    {
        /// <summary>
        /// Shared by all instances: WriteType and ReadType both add name-to-Type entries, so a name
        /// resolved once is not looked up through reflection again.
        /// </summary>
        private static Dictionary<string, Type> TypeNames = new Dictionary<string, Type>();

        public BinaryReader Reader;
        /// <summary>
        /// Holds the reference ID of the object being read. ReadObject sets it just before
        /// dispatch, and sets it to -1 for value types so that ReadStruct does not register a
        /// struct. Readers store their container under it before reading any children, because
        /// nested reads overwrite it.
        /// </summary>
        private int CurrentlyDeserializing;

        /// <summary>
        /// The reader tests for only one value of each pair; for example, any byte other than
        /// IsCorrectType is taken to mean that a type name follows.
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

        private const byte TrueByte = 9;
        private const byte FalseByte = 10;

        /// <summary>
        /// References maps ID to object while reading, and Pointers maps object to ID while
        /// writing; IDs are handed out as 0, 1, 2 in the order objects are first seen.
        /// </summary>
        public Dictionary<int, object> References;
        public Dictionary<object, int> Pointers;
        public BinaryWriter Writer;

        public NetworkSerializerInstance()
        {
        }

        public object Deserialize(Stream str)
        {
            References = new Dictionary<int, object>();
            Pointers = new Dictionary<object, int>();

            Reader = new BinaryReader(str);

            // If it's an object, ignore the duplicate null byte
            // It acts as a null location for arrays and fields that will be present
            // And will be converted to become the first byte of an object
            if (Reader.ReadByte() == NullByte)
                return null;

            // After the type name, ReadObject reads the object's own null byte, so a top-level
            // object starts with 1, the name, then 1, just as Serialize wrote it.
            return ReadObject(ReadType());
        }

        private object ReadObject(Type type)
        {
            var nullCheck = Reader.ReadByte();
            if (nullCheck == NullByte)
                return null;

            // For a class object the writer always sends a marker and an Int32 ID, and both are
            // read before deciding, even for a back-reference.
            if (IsReferenceType(type))
            {
                var referenceCheck = Reader.ReadByte();
                var referenceID = Reader.ReadInt32();

                if (referenceCheck == IsReferenceByte)
                {
                    // A back-reference returns the instance already stored in References.
                    // Containers and class objects register themselves before their contents, so a
                    // cycle that leads back to an object still being read finds it.
                    return References[referenceID];
                }

                CurrentlyDeserializing = referenceID;
                object obj = null;

                // Arrays are tested before IList, which arrays also implement, and Type values are
                // caught before the field-by-field path.
                if (type.IsArray)
                    obj = ReadArray(type);
                else if (typeof(Type).IsAssignableFrom(type))
                    obj = References[referenceID] = ReadType();
                else if (typeof(IList).IsAssignableFrom(type))
                    obj = ReadIList(type);
                else if (typeof(IDictionary).IsAssignableFrom(type))
                    obj = ReadDictionary(type);
                else
                    obj = ReadStruct(type);

                return obj;
            }
            else
            {
                CurrentlyDeserializing = -1;
                return ReadValueType(type);
            }
        }

        private object ReadStruct(Type type)
        {
            // The instance is registered before its fields are read, so a field that points back
            // to this object resolves; for value types CurrentlyDeserializing is -1 and nothing is
            // stored.
            var instance = FastActivator.CreateInstance(type);
            if (CurrentlyDeserializing >= 0)
                References[CurrentlyDeserializing] = instance;

            const BindingFlags bindings = BindingFlags.Instance | BindingFlags.Public;

            foreach (var field in type.GetFields(bindings))
            {
                // Readonly and const fields are skipped just as WriteStruct skips them, which
                // keeps both sides on the same field sequence; each remaining field starts with
                // IsCorrectType or a type name.
                if (field.IsInitOnly || field.IsLiteral)
                    continue;
                
                var fieldType = Reader.ReadByte() == IsCorrectType ? field.FieldType : ReadType();

                var value = ReadObject(fieldType);
                // For a struct the instance is boxed, so SetValue changes the box, and that box is
                // what is returned.
                field.SetValue(instance, value);
            }

            return instance;
        }

        private Type ReadType()
        {
            string typeName = Reader.ReadString();
            if (TypeNames.ContainsKey(typeName)) return TypeNames[typeName];
            // Resolves names the same way as TypeSerializer.ReadType, but a name must also pass
            // IsAllowedType; a name that fails either test throws InvalidOperationException and is
            // not cached.
            var t = Type.GetType(typeName);
            if (t == null)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType(typeName);
                    if (t != null)
                        break;
                }
            }

            if (t == null || !IsAllowedType(t))
                throw new InvalidOperationException("Failed to load type " + typeName);

            TypeNames[typeName] = t;
            return t;
        }

        // A stream may only name the types that this writer writes for the game: primitives, strings, Type values,
        // the game's and the engine's types, and arrays and generic collections of these
        private static bool IsAllowedType(Type t)
        {
            if (t.IsArray)
                return IsAllowedType(t.GetElementType());
            // own covers this assembly and the engine assembly that holds Vector3. For example,
            // int[] checks int, which is primitive, so it passes; List<Vector3> is a generic type
            // from the core library with an allowed argument, so it passes; a generic type from
            // any other assembly fails.
            bool own = t.Assembly == typeof(NetworkSerializerInstance).Assembly || t.Assembly == typeof(Vector3).Assembly;
            if (t.IsGenericType)
                return (own || t.Assembly == typeof(object).Assembly) && Array.TrueForAll(t.GetGenericArguments(), IsAllowedType);
            // typeof(Type).IsAssignableFrom admits the runtime class that a Type value carries,
            // because writers record the value's GetType() and not Type itself.
            return own || t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(IPEndPoint) || typeof(Type).IsAssignableFrom(t);
        }

        private object ReadArray(Type type)
        {
            int length = Reader.ReadInt32();
            // Each element takes at least its null byte
            if (Reader.BaseStream.CanSeek && length > Reader.BaseStream.Length - Reader.BaseStream.Position)
                throw new EndOfStreamException();

            // With a length of 1000 and 20 bytes left, the check above throws before any
            // allocation; a non-seekable stream skips that check. The array is registered before
            // its elements so that they can refer back to it.
            var array = FastActivator.CreateArray(type, length);
            References[CurrentlyDeserializing] = array;

            var elementType = type.GetElementType();
            for (int i = 0; i < length; i++)
            {
                // Each element is a null byte, then a type marker, then ReadObject, which reads
                // WriteObject's own null byte again; null slots keep the element default.
                if (Reader.ReadByte() != NullByte)
                {
                    var currentType = elementType;
                    if (Reader.ReadByte() != IsCorrectType)
                        currentType = ReadType();

                    array.SetValue(ReadObject(currentType), i);
                }
            }

            return array;
        }

        private object ReadIList(Type type)
        {
            int length = Reader.ReadInt32();

            // CreateInstanceArgs with no arguments calls the public parameterless constructor. The
            // list type must be generic, because its first type argument is the declared element
            // type. Unlike arrays, elements have no extra null byte before the type marker.
            var list = FastActivator.CreateInstanceArgs(type) as IList;
            References[CurrentlyDeserializing] = list;

            var elementType = type.GetGenericArguments()[0];
            for (int i = 0; i < length; i++)
            {
                var currentType = elementType;
                if (Reader.ReadByte() != IsCorrectType)
                    currentType = ReadType();

                list.Add(ReadObject(currentType));
            }

            return list;
        }

        private object ReadDictionary(Type type)
        {
            IDictionary dict = FastActivator.CreateInstance(type) as IDictionary;
            References[CurrentlyDeserializing] = dict;

            Type keyType = (dict.GetType().GetGenericArguments())[0];
            Type valType = (dict.GetType().GetGenericArguments())[1];

            // Entries repeat until a byte other than NotDoneByte arrives, normally IsDoneByte, so
            // an empty dictionary is just that one byte; Add throws on a duplicate key.
            while (Reader.ReadByte() == NotDoneByte)
            {
                var currentKeyType = keyType;
                var currentValType = valType;

                if (Reader.ReadByte() != IsCorrectType)
                    currentKeyType = ReadType();

                var key = ReadObject(currentKeyType);

                if (Reader.ReadByte() != IsCorrectType)
                    currentValType = ReadType();

                var val = ReadObject(currentValType);

                dict.Add(key, val);
            }

            return dict;
        }

        private object ReadValueType(Type type)
        {
            // The order must match WriteValueType's list of types. Any non-primitive value type
            // not listed falls through to ReadStruct, and an unlisted primitive throws.
            if (type == typeof(string))
                return Reader.ReadString();
            else if (type == typeof(int))
                return Reader.ReadInt32();
            else if (type == typeof(float))
                return Reader.ReadSingle();
            else if (type == typeof(bool))
                return Reader.ReadBoolean();
            else if (type.IsEnum)
                return ReadEnum(type);
            else if (type == typeof(IPEndPoint))
                return new IPEndPoint(IPAddress.Parse(Reader.ReadString()), Reader.ReadInt32());
            else if (type == typeof(byte)) return Reader.ReadByte();
            else if (type == typeof(char)) return Reader.ReadChar();
            else if (type == typeof(decimal)) return Reader.ReadDecimal();
            else if (type == typeof(double)) return Reader.ReadDouble();
            else if (type == typeof(long)) return Reader.ReadInt64();
            else if (type == typeof(sbyte)) return Reader.ReadSByte();
            else if (type == typeof(short)) return Reader.ReadInt16();
            else if (type == typeof(uint)) return Reader.ReadUInt32();
            else if (type == typeof(ulong)) return Reader.ReadUInt64();
            else if (type == typeof(ushort)) return Reader.ReadUInt16();

            else if (!type.IsPrimitive)
                return ReadStruct(type);

            throw new NotImplementedException("Unable to serialize value type " + type);
        }

        private object ReadEnum(Type type)
        {
            // Every enum is sent as an Int16 whatever its underlying type, and Enum.ToObject maps
            // that number back to the enum.
            return Enum.ToObject(type, Reader.ReadInt16());
        }

        private bool IsReferenceType(Type type)
        {
            // These are treated as structs that have data, not have the reference bit
            if (type == typeof(string))
                return false;
            else if (type == typeof(IPEndPoint))
                return false;

            // Every other class goes through the ID path, so two fields holding the same string
            // are written twice, while the same class object is written once.
            return !type.IsValueType;
        }

        private bool IsReference(object obj)
        {
            return IsReferenceType(obj.GetType());
        }

        public void Serialize(object obj, Stream str)
        {
            References = new Dictionary<int, object>();
            Pointers = new Dictionary<object, int>();

            Writer = new BinaryWriter(str);

            // This can't be ignored when obj is null because we need the original type
            if (obj != null)
            {
                // For example, an object with one int field x = 5 becomes 1, the type name, 1, 3,
                // ID 0 as Int32, 4, 1, and 5 as Int32.
                Writer.Write(NonNullByte);
                WriteType(obj.GetType());
                WriteObject(obj);
            }
            else
            {
                Writer.Write(NullByte);
            }
        }

        public void WriteObject(object obj)
        {
            if (obj == null)
            {
                Writer.Write(NullByte);
                return;
            }

            // Engine objects are logged and written as null, so the reader gets null in that slot.
            if (obj is UnityEngine.Object)
            {
                Debug.LogError("Unity objects are not supported for serialization across the network, tried to write " +
                               obj.GetType());
                Writer.Write(NullByte);
                return;
            }

            // Needed for arrays and list fields
            Writer.Write(NonNullByte);

            Type t = obj.GetType();

            if (IsReferenceType(t))
            {
                // An object already seen in this call is written as IsReferenceByte followed by
                // its ID, and nothing more.
                if (Pointers.ContainsKey(obj))
                {
                    Writer.Write(IsReferenceByte);
                    Writer.Write(Pointers[obj]);
                    return;
                }

                // The ID is stored before the contents are written, so a cycle that leads back to
                // this object becomes a back-reference and does not recurse forever.
                int obj_ID = Pointers.Count;
                Pointers[obj] = obj_ID;

                Writer.Write(IsNotReferenceByte);
                Writer.Write(Pointers[obj]);

                if (t.IsArray)
                    WriteArray(obj);
                else if (typeof (Type).IsAssignableFrom(t))
                    WriteType((Type) obj);
                else if (typeof(IList).IsAssignableFrom(t))
                    WriteIList(Writer, obj);
                else if (typeof(IDictionary).IsAssignableFrom(t))
                    WriteDictionary(Writer, obj);
                else
                    WriteStruct(obj);
            }
            else
            {
                WriteValueType(obj);
            }
        }

        private void WriteArray(object obj)
        {
            Array instance = obj as Array;

            var elementType = (obj.GetType()).GetElementType();

            int len = instance.Length;

            Writer.Write(len);

            for (int i = 0; i < len; i++)
            {
                var arrayObj = instance.GetValue(i);

                // Check for null
                if (arrayObj == null)
                    Writer.Write(NullByte);
                else
                {
                    Writer.Write(NonNullByte);

                    // Check if correct type
                    if (arrayObj.GetType() != elementType)
                    {
                        // An element whose runtime type differs from the declared element type,
                        // such as a subclass in a base-class array, is preceded by its type name.
                        Writer.Write(IsNotCorrectType);
                        WriteType(arrayObj.GetType());
                    }
                    else
                        Writer.Write(IsCorrectType);

                    WriteObject(arrayObj);
                }
            }
        }

        private void WriteIList(BinaryWriter Writer, object obj)
        {
            IList instance = obj as IList;

            var elementType = (obj.GetType()).GetGenericArguments()[0];

            Writer.Write(instance.Count);

            for (int i = 0; i < instance.Count; i++)
            {
                // A null element is marked as the correct type and is then written by WriteObject
                // as a single null byte.
                var arrayObj = instance[i];

                // Check if correct type
                if (arrayObj != null && arrayObj.GetType() != elementType)
                {
                    Writer.Write(IsNotCorrectType);
                    WriteType(arrayObj.GetType());
                }
                else
                    Writer.Write(IsCorrectType);

                WriteObject(arrayObj);
            }
        }

        private void WriteDictionary(BinaryWriter Writer, object obj)
        {
            IDictionary instance = obj as IDictionary;

            // The key and value types come from the first two generic arguments, which are also
            // what ReadDictionary uses.
            Type keyType = (obj.GetType().GetGenericArguments())[0];
            Type valType = (obj.GetType().GetGenericArguments())[1];

            PropertyInfo keyProperty = null;
            PropertyInfo valueProperty = null;

            foreach (var item in instance)
            {
                // Every iteration prepend a value to see if we should continue
                Writer.Write(NotDoneByte);

                // Lazy load for the first object in this instance
                if (keyProperty == null)
                    keyProperty = item.GetType().GetProperty("Key");
                if (valueProperty == null)
                    valueProperty = item.GetType().GetProperty("Value");

                object dictKey = keyProperty.GetValue(item, null);
                object dictVal = valueProperty.GetValue(item, null);

                // Check if correct key type
                if (dictKey.GetType() != keyType)
                {
                    Writer.Write(IsNotCorrectType);
                    
                    WriteType(dictKey.GetType());
                }
                else
                    Writer.Write(IsCorrectType);

                // Write the key object (not nullable!)
                // Requires for clean ID parsing
                WriteObject(dictKey);

                // Check if correct value type
                if (dictVal != null && dictVal.GetType() != valType)
                {
                    Writer.Write(IsNotCorrectType);
                    WriteType(dictVal.GetType());
                }
                else
                    Writer.Write(IsCorrectType);

                // Write the val object (nullable)
                WriteObject(dictVal);
            }

            // Used during the read to stop this dictionary
            Writer.Write(IsDoneByte);
        }

        private void WriteEnum(object obj)
        {
            // Convert.ToInt16 throws OverflowException for an enum value outside the short range,
            // such as 40000.
            Writer.Write(Convert.ToInt16(obj));
        }

        private void WriteStruct(object obj)
        {
            Type t = obj.GetType();

            const BindingFlags bindings = BindingFlags.Instance | BindingFlags.Public;

            foreach (var field in t.GetFields(bindings))
            {
                if (field.IsInitOnly || field.IsLiteral)
                    continue;

                var val = field.GetValue(obj);

                // A null field counts as the declared type and is then written as a single null
                // byte.
                if (val == null || val.GetType() == field.FieldType)
                    Writer.Write(IsCorrectType);
                else
                {
                    Writer.Write(IsNotCorrectType);
                    WriteType(val.GetType());
                }

                WriteObject(val);
            }
        }

        private void WriteType(Type type)
        {
            // Only the full name is written, without its assembly, so the reader must resolve it
            // through the cache, Type.GetType, or a scan of the loaded assemblies.
            TypeNames[type.FullName] = type;
            Writer.Write(type.FullName);
        }

        private void WriteValueType(object obj, bool writeType = true)
        {
            // Each branch writes the fixed form that ReadValueType expects; for example,
            // IPEndPoint is written as its address text and then its port as Int32, and other
            // non-primitive structs go field by field.
            if (obj is string)
                Writer.Write((string) obj);
            else if (obj is int)
                Writer.Write((int) obj);
            else if (obj is float)
                Writer.Write((float) obj);
            else if (obj is bool)
                Writer.Write((bool) obj);
            else if (obj.GetType().IsEnum)
                WriteEnum(obj);
            else if (obj.GetType() == typeof (IPEndPoint))
            {
                var epObj = obj as IPEndPoint;

                Writer.Write(epObj.Address.ToString());
                Writer.Write(epObj.Port);
            }
            else if (obj is double) Writer.Write((double)obj);
            else if (obj is byte) Writer.Write((byte)obj);
            else if (obj is char) Writer.Write((char)obj);
            else if (obj is decimal) Writer.Write((decimal)obj);
            else if (obj is long) Writer.Write((long)obj);
            else if (obj is sbyte) Writer.Write((sbyte)obj);
            else if (obj is short) Writer.Write((short)obj);
            else if (obj is uint) Writer.Write((uint)obj);
            else if (obj is ulong) Writer.Write((ulong)obj);
            else if (obj is ushort) Writer.Write((ushort)obj);

            else if (!obj.GetType().IsPrimitive)
                WriteStruct(obj);

            else
                throw new NotImplementedException("Unable to serialize value type " + obj.GetType());

        }
    }
}
