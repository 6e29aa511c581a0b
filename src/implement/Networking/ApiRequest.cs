/*
 * Serializable base for API requests: each names its Path and gives a short text form.
 */
namespace implement.Networking
{
	[System.Serializable]
	public abstract class ApiRequest
	{
		public abstract string Path { get; }
		public abstract string ToString_Short();
	}
}
