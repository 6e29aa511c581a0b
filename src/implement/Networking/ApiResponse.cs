/*
 * Serializable base for API responses; it declares no members.
 */
namespace implement.Networking
{
	[System.Serializable]
	public abstract class ApiResponse
	{
	}
}
