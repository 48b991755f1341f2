/*
 * Tags a serializer class with its version number and feature set; one per class, not inherited.
 */
using System;

namespace Serialization.Versions
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class SerializerVersionAttribute : Attribute
	{
		public int Version = -1;
		public SerializerFeatures Features;
	}
}
