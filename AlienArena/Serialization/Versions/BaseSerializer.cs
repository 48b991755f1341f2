/*
 * Base class for serializer versions: carries the ActiveFeatures set, reads its version number
 * from SerializerVersionAttribute, and leaves Serialize as a no-op and Deserialize returning null.
 */
using System;
using System.Reflection;
using System.IO;

namespace Serialization.Versions
{
	public class BaseSerializer
	{
		public SerializerFeatures ActiveFeatures;
		private int _version = -1;
		/// <summary>
		/// Cached after the first read; a class without the attribute keeps -1 and rescans on each
		/// get.
		/// </summary>
		public int Version
		{
			get
			{
				if (_version == -1)
				{
					var attrs = GetType().GetCustomAttributes(typeof(SerializerVersionAttribute), false);
					foreach (var attr in attrs)
					{
						var att_attr = attr as SerializerVersionAttribute;
						if (att_attr.Version > _version)
							_version = att_attr.Version;
					}
				}
				return _version;
			}
		}

		public virtual void Serialize(object obj, Stream str, BindingFlags flags)
		{
		}
		public virtual object Deserialize(Type t, Stream str, BindingFlags flags)
		{
			return null;
		}
	}
}
