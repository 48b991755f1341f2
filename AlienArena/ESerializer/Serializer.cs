/*
 * Writes object graphs to a binary stream through reflection and rebuilds them, giving every
 * reachable reference object an integer index. Serialize first runs ReferencePass to index the
 * graph, writes the root record, then writes one record per remaining indexed object. A reference
 * met inside a record is written in full only if it was not indexed yet; otherwise it is written
 * as a placeholder carrying its index and type. On reading, GetOrCreateReference maps each index
 * to one instance, so a placeholder and the later full record for that index fill the same object,
 * keeping shared and cyclic references intact. The maps _refs, References and DeserializeObjects
 * are shared by every call on an instance and cleared at the start of each entry point.
 */
namespace ESerializer
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.IO;
	using System.Collections;
	using UnityEngine;

	/// <summary>
	/// Each record starts with a type full name written by BinaryWriter.Write(string). Object,
	/// array, list and dictionary records follow it with a 32-bit index and end with a SeperatorID
	/// byte; value types follow it with their raw bytes.
	/// </summary>
	public class Serializer
	{
		/// <summary>
		/// Bookkeeping entry for one object during a pass: its runtime type, its index and the
		/// object itself. Its own full type name also tags a placeholder on the wire, which
		/// ReadObject and ReadReference recognise by comparing against typeof(Reference).
		/// </summary>
		private class Reference
		{
			public Type type;
			public int index;
			public object obj;
			bool _isNew;
			/// <summary>
			/// Read-once flag: the getter returns true only on the first read after being set, then
			/// resets. The first WriteReference of a newly registered object therefore writes it in
			/// full, and later ones write placeholders.
			/// </summary>
			public bool IsNew
			{
				get
				{
					if (_isNew == true)
					{
						_isNew = false;
						return true;
					}
					return false;
				}
				set
				{
					_isNew = value;
				}
			}
		}

		private List<Reference> References = new List<Reference>();

		/// <summary>
		/// Maps each object to its Reference using the objects' own Equals and GetHashCode, so
		/// objects that compare equal share one entry. Entries are never removed within a pass, so
		/// an index taken from Count is unique, and the root gets 0 when it is a reference type.
		/// </summary>
		private Dictionary<object, Reference> _refs = new Dictionary<object, Reference>();
		/// <summary>
		/// When either flag is set, ReferencePass also follows public static fields. Only
		/// IncludeStatic makes WriteReferenceType write the type's public static fields into every
		/// object record.
		/// </summary>
		public bool IncludeStatic = false;
		public bool OnlyStatic = false;

		/// <summary>
		/// Tag bytes: 0 ends a member list, array, list or dictionary, and WriteObject also writes
		/// it alone for null. 1 precedes a field record, and 2 precedes a property record for the
		/// readers. WriteStatic writes all three in a row as its marker.
		/// </summary>
		static byte SeperatorID = (byte)0x0;
		static byte FieldID = 		(byte)0x1;
		static byte PropertyID = 	(byte)0x2;
		public Serializer()
		{

		}


		/// <summary>
		/// Serialize an object to a stream
		/// </summary>
		public void Serialize(object obj, Stream stream)
		{
			// Cleared so indexes from an earlier call cannot carry into this stream; they are
			// cleared again at the end.
			References.Clear();
			_refs.Clear();
			// Indexes everything reachable through public fields and collection elements before
			// writing, so objects met while writing already sit in _refs and go out as
			// placeholders.
			ReferencePass(obj);
			BinaryWriter primaryStream = new BinaryWriter(stream);

			// The root is written first, and Deserialize takes the first record as its result.
			if (IsReference(obj))
				WriteReferenceType(primaryStream, obj);
			else
				WriteValueType(primaryStream, obj);


			// Write all values
			Dictionary<object, Reference> written = new Dictionary<object, Reference>();
			// The root has just been written, so the loop below skips it.
			if (IsReference(obj))
				written.Add(obj, _refs[obj]);
			// Iterates a copy because WriteReferenceType can add newly met objects to _refs, and
			// changing a Dictionary while enumerating it throws.
			foreach(var keyval in new Dictionary<object, Reference>(_refs))
			{
				object key = keyval.Key;
				if (written.ContainsKey(key))
					continue;
				else
				{
					WriteReferenceType(primaryStream, key);
					written.Add(key, keyval.Value);
				}
			}
			_refs.Clear();
			References.Clear();
		}

		/// <summary>
		/// FileMode.Create replaces any existing file.
		/// </summary>
		public void Serialize(object obj, string file)
		{
			using (FileStream str = new FileStream(file, FileMode.Create))
				Serialize(obj, str);
		}


		/// <summary>
		/// Maps index to instance while reading; it is reused across calls and cleared at each
		/// start.
		/// </summary>
		Dictionary<int, object> DeserializeObjects;
		public object Deserialize(Stream str)
		{
			_refs.Clear();
			if (DeserializeObjects == null)
				DeserializeObjects = new Dictionary<int, object>();
			else
				DeserializeObjects.Clear();
			// Read all objects



			object root = null;
			BinaryReader primaryStream = new BinaryReader(str);
			// Position, Length and PeekByte's rewind all need a seekable stream.
			while(str.Position < str.Length)
			{
				object read = ReadObject(primaryStream);
				// The first record is the root written by Serialize. Later records fill objects
				// already created from placeholders or add new ones.
				if (root == null)
					root = read;
			}
			return root;
		}

		public object Deserialize(byte[] arr)
		{
			using (MemoryStream str = new MemoryStream(arr))
				return Deserialize(str);
		}

		/// <summary>
		/// Fills an existing object instead of creating a new root; the data's first record must be
		/// of exactly target's type.
		/// </summary>
		public void DeserializeToObject(byte[] data, object target)
		{
			using(MemoryStream str = new MemoryStream(data, false)){
			_refs.Clear();
			if (DeserializeObjects == null)
				DeserializeObjects = new Dictionary<int, object>();
			else
				DeserializeObjects.Clear();

			// Clear target references

			// Iterate all fields to assign null to reference types
			foreach( FieldInfo fi in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				// Public instance reference fields are cleared first, so one missing from the data
				// ends up null instead of keeping its old object. String fields keep their value
				// because IsReferenceType excludes string.
				if(IsReferenceType(fi.FieldType))
					fi.SetValue(target, null);
			}


			// Iterate all properties to assign null to reference types
			foreach(PropertyInfo pi in target.GetType().GetProperties(BindingFlags.Public))
			{
				// Only properties with both a getter and a setter are considered, matching
				// ReferencePass.
				if (pi.GetSetMethod() == null || pi.GetGetMethod() == null)
					continue;
				if(IsReferenceType(pi.PropertyType))
					pi.SetValue(target, null, null);
			}



			// Read all objects
			object root = null;
			BinaryReader primaryStream = new BinaryReader(str);
			// The root's type name is read ahead so a mismatch is rejected before any object is
			// read.
			if (ReadType(primaryStream) != target.GetType())
				throw new InvalidCastException("Target type must match type of serialization root");
			// Rewinds so ReadObject sees the root record from its first byte.
			str.Position = 0;
			// Registers target under index 0, the index Serialize gives a reference-type root.
			// GetOrCreateReference then returns target for the root record and for every
			// placeholder pointing back to it.
			DeserializeUpdateReferenceInfo(0, target);
			while(str.Position < str.Length)
			{
				object read = ReadObject(primaryStream);
				if (root == null)
				{
					if (read.GetType() != target.GetType())
						throw new InvalidCastException("Target type must match type of serialization root");
					root = target;
				}
			}
			}
			GC.Collect();
		}


		public object Deserialize(string file)
		{
			using(FileStream str = new FileStream(file, FileMode.Open))
				return Deserialize(str);
		}

		/// <summary>
		/// Makes a deep copy by a round trip through memory; the stream is rewound because
		/// Serialize leaves it at the end.
		/// </summary>
		public object Clone(object obj)
		{
			using(MemoryStream outm = new MemoryStream())
			{
				Serialize(obj, outm);
				outm.Position = 0;
				return Deserialize(outm);
			}
		}


		/// <summary>
		/// MemoryStream.ToArray returns all written bytes whatever the current position.
		/// </summary>
		public byte[] ToByteArray(object obj)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				this.Serialize(obj, ms);
				return ms.ToArray();
			}
		}


		/// <summary>
		/// Saves the public static fields of type in three parts: records for every object
		/// reachable from them, then the bytes 0, 1, 2, then one field record per public static
		/// field. Both static flags are switched on for the pass and restored afterwards.
		/// </summary>
		public byte[] WriteStatic(Type type)
		{
			bool tmpI = IncludeStatic;
			bool tmpS = OnlyStatic;

			IncludeStatic = true;
			OnlyStatic = true;
			References.Clear();
			_refs.Clear();

			using (MemoryStream ms = new MemoryStream())
			{
				BinaryWriter bw = new BinaryWriter(ms);
				// With obj null and type given, ReferencePass registers nothing itself; it follows
				// the static fields and returns at its null check.
				ReferencePass(null, type);
				Dictionary<object, Reference> written = new Dictionary<object, Reference>();

				foreach (var keyval in new Dictionary<object, Reference>(_refs))
				{
					object key = keyval.Key;
					if (written.ContainsKey(key))
						continue;
					else
					{
						WriteReferenceType(bw, key);
						written.Add(key, keyval.Value);
					}
				}
				bw.Write(SeperatorID);
				bw.Write(FieldID);
				bw.Write(PropertyID);



				// Now we write all static members
				foreach(FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					// Passing null as the object works for static fields. WriteField skips null,
					// init-only, const and NonSerialized fields.
					WriteField(bw, fi, null);
				}

				IncludeStatic = tmpI;
				OnlyStatic = tmpS;
				var data = ms.ToArray();
				UnityEngine.Debug.Log("Finished writing static for type " + type + ", length = " + data.Length);
				return data;
			}
		}

		/// <summary>
		/// Mirrors WriteStatic by reading object records until it meets the 0, 1, 2 marker. Every
		/// remaining entry is then a tag byte plus a field record applied to type's statics.
		/// </summary>
		public void ReadStatic(Type type, byte[] data)
		{
			_refs.Clear();
			if (DeserializeObjects == null)
				DeserializeObjects = new Dictionary<int, object>();
			else
				DeserializeObjects.Clear();
			UnityEngine.Debug.Log("Reading static from " + type + " from " + data.Length);
			bool tmpI = IncludeStatic;
			bool tmpS = OnlyStatic;

			IncludeStatic = true;
			OnlyStatic = true;
			bool isStatic = false;
			using (MemoryStream str = new MemoryStream(data))
			{
				BinaryReader br = new BinaryReader(str);
				str.Position = 0;
				// Read all objects
				while (str.Position < str.Length)
				{
					if (isStatic)
					{
						// This is the FieldID byte written by WriteField, read only to move past
						// it.
						byte sep = br.ReadByte();
						UnityEngine.Debug.Log("Reading field...");
						this.ReadField(br, type, null);
					}
					else
					{
						// Looks ahead up to three bytes for the marker. On a partial match the
						// position moves back by the bytes consumed, so ReadObject sees the record
						// from its first byte.
						byte curId = br.ReadByte();
						if (curId == SeperatorID)
						{
							curId = br.ReadByte();
							if (curId == FieldID)
							{
								if (br.ReadByte() == PropertyID)
								{
									isStatic = true;
									continue;

								}
								else
									br.BaseStream.Position -= 3;

							}
							else
								br.BaseStream.Position -= 2;
						}
						else
							br.BaseStream.Position -= 1;
						// Records before the marker only populate DeserializeObjects, so the
						// static field records can resolve their placeholders by index.
						object read = ReadObject(br);
					}
				}
				IncludeStatic = tmpI;
				OnlyStatic = tmpS;
			}
		}


		#region ReferencePass
		/// <summary>
		/// String counts as a value here: it is written in place like a primitive and never
		/// indexed.
		/// </summary>
		bool IsReferenceType(Type type)
		{
			return type != typeof(string) && !(type.IsValueType);
		}
		bool IsReference(object obj)
		{
			return IsReferenceType(obj.GetType());
		}
		Array CreateArray(Type type, int len)
		{
			return Activator.CreateInstance(type, len) as Array;

		}
		/// <summary>
		/// Depth-first walk that assigns indexes. A reference object already in _refs stops the
		/// walk, which ends cycles and shared branches. When type is given, obj may be null and
		/// only static fields are visited.
		/// </summary>
		void ReferencePass(object obj, Type type = null)
		{
			// Type instances are never registered.
			if(type == null && obj.GetType() != typeof(Type) && IsReferenceType(obj.GetType()))
			{
				if (!_refs.ContainsKey(obj))
				{
					Reference reference = new Reference();
					reference.type = obj.GetType();
					reference.obj = obj;
					// Create new
					reference.index = this._refs.Count;
					References.Add(reference);
					_refs.Add(obj, reference);
				}
				else
					return;
			}


			if (type == null)
				type = obj.GetType();




			// Arrays are walked only through their elements, not their fields.
			if(type.IsArray)
			{
				ArrayReferenceSweep(obj as Array);
				return;
			}
			// Every generic type returns here, so only dictionary values or list elements are
			// followed, never fields of a generic class.
			if(type.IsGenericType)
			{
				Type gen = type.GetGenericTypeDefinition();
				if(obj is IDictionary)
				{
					DictionaryReferenceSweep(obj as IDictionary);

				}
				else if(gen == typeof(List<>) || gen.IsSubclassOf(typeof(ICollection<>)))
				{
					CollectionReferenceSweep(obj as ICollection);
				}
				return;
			}
			else if(type.IsSubclassOf(typeof(ICollection)))
			{
				CollectionReferenceSweep(obj as ICollection);
			}


			if(this.IncludeStatic || this.OnlyStatic)
			{
				foreach(FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					if(IsReferenceType(field.FieldType))
					{
						object fieldobj = field.GetValue(obj);
						if (fieldobj == null)
							continue;
						if(!_refs.ContainsKey(fieldobj))
							ReferencePass(fieldobj);
					}
				}
			}
			// A static-only pass, where obj is null, ends here.
			if (obj == null)
				return;



			// Type.GetFields() with no flags returns both public instance and public static
			// fields; null values are skipped.
			foreach(FieldInfo field in type.GetFields())
			{
				if(IsReferenceType(field.FieldType))
				{
					object fieldobj = field.GetValue(obj);
					if (fieldobj == null)
						continue;
					if(!_refs.ContainsKey(fieldobj))
						ReferencePass(fieldobj);
				}
			}

			foreach(PropertyInfo property in type.GetProperties(BindingFlags.Public))
			{
				if (property.GetSetMethod() == null || property.GetGetMethod() == null)
					continue;
				if(IsReferenceType(property.PropertyType))
				{
					object propobj = property.GetValue(obj, null);
					if(!_refs.ContainsKey(propobj))
						ReferencePass(propobj);
				}
			}
		}
		/// <summary>
		/// Follows only values, never keys, reading each entry's Value property through reflection.
		/// The loop stops at the first non-null value whose runtime type is a value type or string.
		/// </summary>
		void DictionaryReferenceSweep(IDictionary dict)
		{
			foreach(var obj in dict)
			{
				object valobj = obj.GetType().GetProperty("Value").GetValue(obj, null);
				if (valobj == null)
					continue;

				if(!IsReferenceType(valobj.GetType()))
					break;
				ReferencePass(valobj);
			}
		}

		/// <summary>
		/// Registers each non-null reference element; value elements need no index.
		/// </summary>
		void CollectionReferenceSweep(ICollection col)
		{
			foreach(var obj in col)
			{
				if(obj != null && IsReference(obj))
					ReferencePass(obj);
			}
		}

		void ArrayReferenceSweep(Array arr)
		{
			foreach(var obj in arr)
			{
				if(obj != null && IsReference(obj))
					ReferencePass(obj);
			}
		}

		/// <summary>
		/// Returns the existing entry for a known object. An unseen reference object is registered
		/// with IsNew set. Null gets an unregistered entry with index -1 and the given type, and
		/// value types get null.
		/// </summary>
		Reference WriterGetReference(object obj, Type nType = null)
		{
			if (obj == null)
			{
				Reference r = new Reference();
				r.IsNew = true;
				r.type = nType;
				r.obj = null;
				r.index = -1;
				return r;
			}
			if (IsReference(obj))
			{
				if (_refs.ContainsKey(obj))
					return _refs[obj];
				else
				{
					Reference reference = new Reference();
					reference.type = obj.GetType();
					reference.obj = obj;
					// Create new
					reference.index = this._refs.Count;
					reference.IsNew = true;
					References.Add(reference);
					_refs.Add(obj, reference);
					return reference;
				}
			}
			return null;
		}
		#endregion

		#region Writers
		/// <summary>
		/// writeType false omits the type name, for values whose type the reader already knows;
		/// null becomes a lone 0 byte.
		/// </summary>
		void WriteObject(BinaryWriter writer, object obj, bool writeType = true)
		{
			if (obj == null)
			{
				writer.Write(SeperatorID);
				return;
			}
			if (IsReference(obj))
				WriteReference(writer, obj);
			else
				WriteValueType(writer, obj, writeType);
		}

		/// <summary>
		/// Layout is type name, index, count of non-null values, generic argument type names,
		/// key/value pairs, then 0. Example: a Dictionary&lt;string,int&gt; holding a→1 writes its
		/// name, index, 1, System.String, System.Int32, the string a, the int 1 and a 0 byte.
		/// </summary>
		void WriteDictionary(BinaryWriter writer, object obj)
		{
			IDictionary dict = obj as IDictionary;
			WriteType(writer, dict.GetType());
			writer.Write(this.WriterGetReference(obj).index);
			// Null values are subtracted because the loop below skips them, so the count matches
			// the pairs ReadDictionary reads.
			int count = dict.Count;
			foreach (object v in dict.Values)
				if (v == null)
					count--;
			writer.Write(count);

			if(dict.GetType().IsGenericType)
			{
				Type[] genericTypes = dict.GetType().GetGenericArguments();
				foreach(Type genericType in genericTypes)
				{
					WriteType(writer, genericType);
				}
			}
			foreach (var entry in dict)
			{
				object key = entry.GetType().GetProperty("Key").GetValue(entry, null);
				object val = entry.GetType().GetProperty("Value").GetValue(entry,null);

				
				// ATTN: No support for null values in dictionaries!
				if(val == null)
					continue;

				// A type name is written only for a key or value whose declared type is a
				// reference type, since its runtime type can vary; ReadDictionary makes the same
				// choice from the generic arguments.
				this.WriteObject(writer, key, IsReferenceType(dict.GetType().GetGenericArguments()[0]));
				
				this.WriteObject(writer, val, IsReferenceType(dict.GetType().GetGenericArguments()[1]));
			}
			// Write end of dictionary
			writer.Write(SeperatorID);
		}

		/// <summary>
		/// Only List&lt;T&gt; is written: type name, index, count, then each element with its own
		/// type name, with null as a placeholder of index -1, and finally 0.
		/// </summary>
		void WriteCollection(BinaryWriter writer, ICollection coll)
		{
			Type collType = coll.GetType();
	
			bool success = true;
			if(collType.IsGenericType)
			{
				if(collType.GetGenericTypeDefinition() == typeof(List<>))
				{
					WriteType(writer, collType);
					writer.Write(this.WriterGetReference(coll).index);
					writer.Write(coll.Count);
					foreach(var obj in coll)
					{
						if (obj == null || IsReference(obj))
							WriteReference(writer, obj);
						else
							WriteValueType(writer, obj);
					}
				}
				else
					success = false;
			}
			else
				success = false;

			if(!success)
				throw new InvalidOperationException("Currently, the system can only serialize lists, arrays and dictionaries");
			writer.Write(SeperatorID);
		}

		/// <summary>
		/// Layout is type name, index, length, element type name, elements, 0. Elements of a value
		/// element type carry no type name. For example, an int[] {3, 4} writes the names, index,
		/// 2, System.Int32, then 3 and 4 as raw ints.
		/// </summary>
		void WriteArray(BinaryWriter writer, object arr)
		{
			Type type = arr.GetType();
			
			WriteType(writer, type);
			writer.Write(this.WriterGetReference(arr).index);

			Type innerType = type.GetElementType();
			Array array = arr as Array;
			writer.Write(array.Length);
			this.WriteType(writer, innerType);
			foreach(var obj in array)
			{
				if (obj == null || IsReference(obj))
					WriteReference(writer, obj);
				else
					WriteValueType(writer, obj, !innerType.IsValueType);
			}
			writer.Write(SeperatorID);
		}

		/// <summary>
		/// Writes one full record. Arrays and generic dictionaries or lists go to their own
		/// writers. Other objects get a type name, index, optional static fields, private fields
		/// marked for serialization, public instance fields and a closing 0.
		/// </summary>
		void WriteReferenceType(BinaryWriter writer, object obj)
		{
			if (obj == null)
				throw new NullReferenceException("Attempting to write null reference");

			Type type = obj.GetType();

			if (type.IsArray)
			{
				WriteArray(writer, obj);
				return;
			}
			else if(type.IsGenericType)
			{
				Type generic = type.GetGenericTypeDefinition();
				if(typeof(IDictionary).IsAssignableFrom(type))
				{
					WriteDictionary(writer, obj);
				}
				else if(generic == typeof(List<>) || generic.IsSubclassOf(typeof(ICollection<>)))
				{
					WriteCollection(writer, obj as ICollection);
				}
				// Any enumerable generic type stops here after its collection writer.
				if (obj is IEnumerable)
					return;
			}
			if(obj.GetType().IsSubclassOf(typeof(ICollection)))
			{
				WriteCollection(writer, obj as ICollection);
			}
			WriteType(writer, type);


			Reference reference = WriterGetReference(obj);
			writer.Write(reference.index);


			if(this.IncludeStatic)
			{
				// Iterate all static fields in member
				foreach(FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					foreach(object attribu in field.GetCustomAttributes(false))
					{
						if (attribu.GetType() == typeof(NonSerializedAttribute))
							continue;
					}
					if (field.GetValue(null) != null)
						WriteField(writer, field,obj);
				}
			}
			{
				// Do everything properly serialized
				bool privateSerialize = false;
				// Private instance fields are written only when the class carries Unity's
				// SerializePrivateVariables or the field carries SerializeField.
				foreach(object attribu in type.GetCustomAttributes(false))
				{
					if (attribu.GetType() == typeof(SerializePrivateVariables))
						privateSerialize = true;
				}
				foreach(FieldInfo field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
				{
					bool fieldSerialize = privateSerialize;
					if(fieldSerialize == false)
					foreach(object attribu in field.GetCustomAttributes(false))
					{
						if (attribu.GetType() == typeof(SerializeField))
							fieldSerialize = true;
					}
					if (fieldSerialize == false)
						continue;

					if(field.GetValue(obj) != null)
						WriteField(writer, field,obj);
				}
				// Static fields are skipped here because they appear among public fields but
				// belong to the static block; NonSerialized fields are dropped inside WriteField.
				foreach (FieldInfo field in type.GetFields())
				{
					if (field.IsStatic == true)
						continue;
					foreach (object attribu in field.GetCustomAttributes(false))
					{
						if (attribu.GetType() == typeof(NonSerializedAttribute))
							continue;
					}
					if (field.GetValue(obj) != null)
						WriteField(writer, field, obj);
				}
				writer.Write(SeperatorID);
			}
		}

		/// <summary>
		/// Writes the full name without an assembly; ReadType finds it by searching loaded
		/// assemblies.
		/// </summary>
		void WriteType(BinaryWriter writer, Type type)
		{
			writer.Write(type.FullName);
		}

		/// <summary>
		/// A field record is FieldID, the field name, then the value: a reference through
		/// WriteReference, anything else with its type name. Null, init-only, const and
		/// NonSerialized fields write nothing, which ReadField relies on.
		/// </summary>
		void WriteField(BinaryWriter write, FieldInfo field, object obj)
		{
			// Check if NonSerialized or obsolete
			foreach (object attrib in field.GetCustomAttributes(true))
			{
				if (attrib.GetType() == typeof(NonSerializedAttribute))
					return;
			}
			if (field.IsInitOnly || field.IsLiteral)
				return;


			object fieldVal = field.GetValue(obj);

			if (fieldVal == null)
				return;
			write.Write(FieldID);
			write.Write(field.Name);

			if (IncludeStatic && field.FieldType.IsAssignableFrom(fieldVal.GetType()) == false)
			{
				UnityEngine.Debug.Log("Writing field [" + field.FieldType + "] " + field.Name + ": " + fieldVal);
			}
			if (IsReference(fieldVal))
				WriteReference(write, fieldVal);
			else
				WriteValueType(write, fieldVal);
		}
		void WriteProperty(BinaryWriter write, PropertyInfo property, object obj)
		{
			if (property.GetGetMethod() == null || property.GetSetMethod() == null)
				return;
			write.Write(FieldID);
			write.Write(property.Name);
			if (IsReferenceType(property.PropertyType))
				WriteReference(write, obj);
			else
				WriteValueType(write, property.GetValue(obj, null));
		}

		/// <summary>
		/// Writes an object in full the first time it is met unregistered. Otherwise, or for null,
		/// it writes a placeholder: the Reference type name, the index (-1 for null), the object's
		/// type name, and for arrays their length.
		/// </summary>
		void WriteReference(BinaryWriter write, object obj)
		{
			Reference reference = WriterGetReference(obj, typeof(object));


			// obj != null is tested first, so IsNew, which resets when read, is not consumed for
			// null.
			if(obj != null && reference.IsNew)
			{
				// New reference object
				// We have to write the object
				WriteReferenceType(write, obj);
			}
			else
			{
				// Referencing object (null is written with index -1)
				WriteType(write, reference.GetType());
				write.Write(reference.index);
				WriteType(write, reference.type);

				// The length is needed because the reader may create the array from this
				// placeholder before its full record arrives.
				if(reference.type.IsArray)
				{
					write.Write((obj as Array).Length);
				}
			}
		}

		/// <summary>
		/// Writes a field record for every public field, then 0; ReadStruct reads them back into a
		/// boxed instance.
		/// </summary>
		void WriteStruct(BinaryWriter writer, object obj)
		{
			foreach(FieldInfo field in obj.GetType().GetFields())
			{
				WriteField(writer, field, obj);
			}
			writer.Write(SeperatorID);
		}

		void WriteEnum(BinaryWriter writer, object obj)
		{
			// a value beyond 16 bits (or short.MinValue itself) follows short.MinValue as 64 bits
			var value = Enum.GetUnderlyingType(obj.GetType()) == typeof(ulong) ? unchecked((long)Convert.ToUInt64(obj)) : Convert.ToInt64(obj);
			// Example: an enum value 5 takes two bytes; 70000 writes short.MinValue then the long
			// 70000, ten bytes in all.
			if (value > short.MinValue && value <= short.MaxValue)
				writer.Write((short)value);
			else
			{
				writer.Write(short.MinValue);
				writer.Write(value);
			}
		}

		/// <summary>
		/// The order of tests must match ReadValueType. Decimal is not primitive, so it is kept out
		/// of the struct branch to reach its own writer.
		/// </summary>
		void WriteValueType(BinaryWriter writer, object obj, bool writeType = true)
		{
			if (writeType)
				WriteType(writer, obj.GetType());
			if (obj is string)
				writer.Write((string)obj);
			else if (obj is int)
				writer.Write((int)obj);
			else if (obj is float)
				writer.Write((float)obj);
			else if (obj is bool)
				writer.Write((bool)obj);
			else if (obj.GetType().IsEnum)
				WriteEnum (writer, obj);
			else if (obj.GetType().IsPrimitive == false && !(obj is decimal))
				WriteStruct(writer, obj);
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
			else
				throw new NotImplementedException("Unable to serialize value type " + obj.GetType());
			
		}




		#endregion

		#region Readers
		/// <summary>
		/// Moves Position back by one, so the stream must be seekable.
		/// </summary>
		byte PeekByte(BinaryReader read)
		{
			byte val = read.ReadByte();
			read.BaseStream.Position -= 1;
			return val;
		}
		/// <summary>
		/// Creates one instance per index; a known index returns the stored object, so a
		/// placeholder and a later full record share it. Otherwise it prefers a public
		/// parameterless constructor, then the first public constructor whose parameters all have
		/// non-null defaults. It falls back to GetUninitializedObject, which runs no constructor.
		/// Arrays arrive with their length as args.
		/// </summary>
		object GetOrCreateReference(Type type, int ind, params object[] args)
		{
			if (DeserializeObjects.ContainsKey(ind))
				return DeserializeObjects[ind];
				object obj;
    		bool useUninitialized = args.Length == 0 && type.GetConstructor(Type.EmptyTypes) == null;
			if (useUninitialized)
			{
				List<object> defaultArgs = new List<object>();
				
				foreach(var con in type.GetConstructors())
				{
					var pars = con.GetParameters();
					if(pars.Length == 0)
					{
						useUninitialized = false;
						break;
					}
					bool breakEarly = false;
					foreach (ParameterInfo info in pars)
					{
						// A parameter without a default, or defaulting to null, rules this
						// constructor out. For example, Foo(int a = 3, float b = 1) yields args
						// {3, 1}.
						if (info.DefaultValue == null || !info.HasDefaultValue)
						{
							// Cannot use defaulted constructor
							breakEarly = true;
							break;
						}
						defaultArgs.Add(info.DefaultValue);
					}
					// defaultArgs is emptied so the next constructor starts from nothing.
					if(breakEarly)
						defaultArgs.Clear();
					else
					{
						args = defaultArgs.ToArray();
						useUninitialized = false;
						break;
					}
				}
			}

			if(useUninitialized)
			    obj = FormatterServices.GetUninitializedObject(type);
			else if(args.Length > 0)
				obj = Activator.CreateInstance(type, args);
			else
				obj = Activator.CreateInstance(type);
			DeserializeUpdateReferenceInfo(ind, obj);
			return obj;
		}


		/// <summary>
		/// Registers obj under both keys, so lookups by index and by object agree.
		/// </summary>
		void DeserializeUpdateReferenceInfo(int ind, object obj)
		{
			DeserializeObjects[ind] = obj;
			
			_refs[obj] = new Reference()
			{
				index = ind,
				obj = obj,
				type = obj.GetType()
			};
		}
		/// <summary>
		/// With type null, the record's type name is read first; a 0 byte there means no record and
		/// throws. A Reference type name marks a placeholder. Arrays, dictionaries and lists go to
		/// their own readers, other reference types to ReadReferenceType, and value types and
		/// string to ReadValueType.
		/// </summary>
		object ReadObject(BinaryReader read, Type type = null)
		{
			// This assumes that reference objects are the only objects that we can to deserialize.
			if (type == null && PeekByte(read) == SeperatorID)
				throw new InvalidOperationException("Failing to read object");

			if (type == null)
				type = ReadType(read);

			if (type == typeof(Reference))
				return ReadReference(read, type);

			if (IsReferenceType(type))
			{
				if (type.IsArray)
					return ReadArray(read, type);
				else if (typeof(IDictionary).IsAssignableFrom(type))
				{
					return ReadDictionary(read, type);
				}
				else if (typeof(IList).IsAssignableFrom(type))
				{
					return ReadCollection(read, type);
				}
				else if (typeof(ICollection).IsAssignableFrom(type))
				{
					return ReadCollection(read, type);
				}


				return ReadReferenceType(read, type);
			}
			else
				return ReadValueType(read, type);
		}

		/// <summary>
		/// Called after the type name was consumed; reads index, count, key and value type names,
		/// then the pairs, mirroring WriteDictionary.
		/// </summary>
		object ReadDictionary(BinaryReader read, Type type)
		{
			int reference = read.ReadInt32();
			int size = read.ReadInt32();
			
			IDictionary obj = GetOrCreateReference(type, reference) as IDictionary;

			Type keyType = ReadType(read);
			Type valType = ReadType(read);

			for (int i = 0; i < size; i++)
			{
				object key;
				if (IsReferenceType(keyType))
					key = ReadObject(read);
				else
					key = ReadObject(read, keyType);

				object val;

				if (IsReferenceType(valType))
					val = ReadObject(read);
				else
					val = ReadObject(read, valType);


				// The writer never emits pairs with null values, so this test only guards
				// placeholders that resolve to null.
				if(val != null)
					obj.Add(key,val);
			}

			byte check = read.ReadByte();
			if (check != SeperatorID)
				throw new InvalidOperationException("Failed to read array");
			return obj;
		}
		/// <summary>
		/// Each element carries its own type name or placeholder, so ReadObject runs without a
		/// type; null placeholders add null elements.
		/// </summary>
		object ReadCollection(BinaryReader read, Type type)
		{

			int reference = read.ReadInt32();
			int size = read.ReadInt32();
			IList obj = GetOrCreateReference(type, reference) as IList;

			for (int i = 0; i < size; i++)
			{
				object val;
				val = ReadObject(read);
				
				obj.Add(val);
			}



			byte check = read.ReadByte();
			if (check != SeperatorID)
				throw new InvalidOperationException("Failed to read array");
			return obj;
		}
		/// <summary>
		/// The array is created with the read length, or an existing one from an earlier
		/// placeholder is reused. For a value element type the element bytes carry no type name, so
		/// innerType is passed; otherwise each element's own name is read.
		/// </summary>
		object ReadArray(BinaryReader read, Type type)
		{
			int reference = read.ReadInt32();
			int size = read.ReadInt32();
			Type innerType = ReadType(read);
			Array ary = GetOrCreateReference(type, reference, size) as Array;



			for (int i = 0; i < size; i++)
			{
				ary.SetValue(ReadObject(read, innerType.IsValueType ? innerType : null), i);
			}

			byte check = read.ReadByte();
			if (check != SeperatorID)
			{
				foreach(var o in ary)
				{
					UnityEngine.Debug.Log(o);
				}
				throw new InvalidOperationException("Failed to read array");
			}
			return ary;
		}
		/// <summary>
		/// Fills the instance for this index from field and property records until the closing 0;
		/// other tag bytes are ignored.
		/// </summary>
		object ReadReferenceType(BinaryReader read, Type type)
		{
			int reference = read.ReadInt32();

			var obj = GetOrCreateReference(type, reference);
			if (obj == null)
				throw new InvalidOperationException("Failed to instantiate object of type " + type);

			byte testType;
			while ((testType = read.ReadByte()) != SeperatorID)
			{
				if (testType == FieldID)
					ReadField(read, type, obj);
				else if (testType == PropertyID)
					ReadProperty(read,type, obj);
			}
			return obj;
		}

		/// <summary>
		/// SetValue on the boxed copy changes that copy, which is the object returned.
		/// </summary>
		object ReadStruct(BinaryReader read, Type type)
		{
			object obj = Activator.CreateInstance(type);
			byte testType;
			while( (testType = read.ReadByte()) != SeperatorID)
			{
				if (testType == FieldID)
					ReadField(read, type, obj);
				else if (testType == PropertyID)
					ReadProperty(read, type, obj);
			}
			return obj;
		}

		/// <summary>
		/// Looks the name up across public, private, instance and static fields, so a name written
		/// from any of those groups resolves. A static field, or a null obj, sets the static value.
		/// </summary>
		void ReadField(BinaryReader read, Type type, object obj)
		{
			string name = read.ReadString();
			FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			if(field == null)
			{
				UnityEngine.Debug.Log(type + "."+ name);
				throw new InvalidOperationException("A FIELD IS MISSING ERMAGAWD");
			}
			// Reads through ReadReference, which accepts a placeholder or a full record. A field
			// declared as object holding an int gets the Int32 type name and goes on to
			// ReadValueType.
			if (IsReferenceType(field.FieldType))
			{
				if (field.IsStatic || obj == null)
				{
					UnityEngine.Debug.Log("Setting static field " + type + "." + field.Name);
					field.SetValue(null, ReadReference(read));
				}
				else
				{
					field.SetValue(obj, ReadReference(read));
				}
				if(IsCustomType(field.FieldType))
				{
					var referenced = field.GetValue(obj);
					if (_refs.ContainsKey(referenced))
					{
						PropertyFieldObject fo = new PropertyFieldObject();
						fo.field = field;
						fo.obj = obj;
						fo.index = _refs[referenced].index;
						if(!UpdateDeserializeFields.ContainsKey(field.FieldType))
						{
							UpdateDeserializeFields.Add(field.FieldType, new List<PropertyFieldObject>());
						}
						UpdateDeserializeFields[field.FieldType].Add(fo);
					}
				}
			}
			else
			{
				// Returning without reading is possible only because WriteField never writes
				// init-only fields.
				if (field.IsInitOnly)
					return;
				if (field.IsStatic)
				{
					field.SetValue(null, ReadValueType(read));
				}
				else
				{
					field.SetValue(obj, ReadValueType(read));
				}
			}
		}

		bool IsCustomType(Type type)
		{
			return false;
		}

		class PropertyFieldObject
		{
			public int index;
			public object obj;
			public FieldInfo field;
			public PropertyInfo property;
		}
		/// <summary>
		/// Assigns obj to each recorded field or property listed under obj's runtime type whose
		/// stored index equals id.
		/// </summary>
		private
		void ForceUpdateReferences(int id, object obj)
		{
			if (!UpdateDeserializeFields.ContainsKey(obj.GetType()))
				return;
			foreach (PropertyFieldObject field in UpdateDeserializeFields[obj.GetType()])
			{
				if (field.field != null)
				{
					if (field.index == id)
						field.field.SetValue(field.obj, obj);
				}
				else
				{
					if (field.index == id)
						field.property.SetValue(field.obj, obj, null);
				}
			}
		}
		private Dictionary<Type, List<PropertyFieldObject>> UpdateDeserializeFields = new Dictionary<Type, List<PropertyFieldObject>>();

		/// <summary>
		/// Finds a public property by name. Reference values go through ReadReference, and others
		/// through ReadValueType, which reads a type name first.
		/// </summary>
		void ReadProperty(BinaryReader read, Type type, object obj)
		{
			string name = read.ReadString();
			PropertyInfo property = type.GetProperty(name);
			if (IsReferenceType(property.PropertyType))
			{
				property.SetValue(obj, ReadReference(read), null);
								if(IsCustomType(property.PropertyType))
				{
					var referenced = property.GetValue(obj, null);
					if (_refs.ContainsKey(referenced))
					{
						PropertyFieldObject fo = new PropertyFieldObject();
						fo.property = property;
						fo.obj = obj;
						fo.index = _refs[referenced].index;
						if(!UpdateDeserializeFields.ContainsKey(property.PropertyType))
						{
							UpdateDeserializeFields.Add(property.PropertyType, new List<PropertyFieldObject>());
						}
						UpdateDeserializeFields[property.PropertyType].Add(fo);
					}
				}
			}
			else
			{
				property.SetValue(obj, ReadValueType(read), null);
			}
		}
		object ReadReference(BinaryReader read)
		{
			return ReadReference(read, ReadType(read));
		}
		/// <summary>
		/// For a placeholder this reads the index and type name. An index of -1 means null, arrays
		/// also read their length, and the object comes from GetOrCreateReference, possibly still
		/// empty until its full record is read. Any other type is a full record read by ReadObject.
		/// </summary>
		object ReadReference(BinaryReader read, Type confRef)
		{
			
			if (confRef == typeof(Reference))
			{
				int ind = read.ReadInt32();
				Type t = ReadType(read);
				// Null reference
				if (ind == -1)
					return null;
				
				// Array are special creatures owo
				if (t.IsArray)
				{
					int arraySize = read.ReadInt32();
					return GetOrCreateReference(t, ind, arraySize);
				}
				return GetOrCreateReference(t, ind);
			}
			return ReadObject(read, confRef);
		}

		/// <summary>
		/// Type.GetType with a bare full name searches only the calling assembly and mscorlib. On
		/// failure every loaded assembly is tried in turn, and the first match wins.
		/// </summary>
		Type ReadType(BinaryReader read)
		{
			string typeName = read.ReadString();
			Type type = Type.GetType(typeName);
			if (type == null)
			{
				// Look in all loaded assemblies if we could not get type
				foreach(Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = loaded.GetType(typeName);
					if (type == null)
						continue;
					return type;
				}
			}
			
			if (type == null)
				throw new InvalidOperationException("Failed to load type " + typeName);
			return type;
		}

		object ReadValueType(BinaryReader reader)
		{
			return ReadValueType(reader, ReadType(reader));
		}
		/// <summary>
		/// Mirrors WriteValueType's order; non-primitive value types other than decimal and enums
		/// are read as structs.
		/// </summary>
		object ReadValueType(BinaryReader reader, Type t)
		{
			if (t == typeof(string))
				return reader.ReadString();
			if (t == typeof(int))
				return reader.ReadInt32();
			if (t == typeof(float))
				return reader.ReadSingle();
			if (t == typeof(bool))
				return reader.ReadBoolean();
			if (t.IsEnum)
				return ReadEnum(reader,t);
			if (t.IsPrimitive == false && t != typeof(decimal))
				return ReadStruct(reader, t);
			if (t == typeof(byte))
				return reader.ReadByte();
			if (t == typeof(char))
				return reader.ReadChar();
			if (t == typeof(decimal))
				return reader.ReadDecimal();
			if (t == typeof(double))
				return reader.ReadDouble();
			if (t == typeof(long))
				return reader.ReadInt64();
			if (t == typeof(sbyte))
				return reader.ReadSByte();
			if (t == typeof(short))
				return reader.ReadInt16();
			if (t == typeof(uint))
				return reader.ReadUInt32();
			if (t == typeof(ulong))
				return reader.ReadUInt64();
			if (t == typeof(ushort))
				return reader.ReadUInt16();
			throw new NotImplementedException("Unable to serialize value type " + t);
		}

		/// <summary>
		/// short.MinValue marks the long form written by WriteEnum.
		/// </summary>
		object ReadEnum(BinaryReader read, Type type)
		{
			var value = read.ReadInt16();
			return value == short.MinValue ? Enum.ToObject(type, read.ReadInt64()) : Enum.ToObject(type, value);
		}
		#endregion
	}
}
