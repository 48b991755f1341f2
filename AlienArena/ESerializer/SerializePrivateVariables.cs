namespace ESerializer
{
	/// <summary>
	/// Marks a class whose private fields the serializer writes and reads as well as its public ones.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct)]
	public class SerializePrivateVariables : System.Attribute
	{
	}
}
