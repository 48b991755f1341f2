/*
 * Lists the feature options, numbered 0 to 6, that serializer versions declare and check.
 */
using Serialization.Versions;

namespace Serialization
{
	public enum SerializerFeatures
	{
		References = 0,
		UnityObjects = 1,
		MetaData = 2,
		PublicFields = 3,
		PublicProperties = 4,
		PrivateFields = 5,
		PrivateProperties = 6,
	}
}
