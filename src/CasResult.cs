namespace Netcached
{
	/// <summary>
	/// The outcome of a check-and-set store. Zero means the value was stored.
	/// </summary>
	public enum CasResult
	{
		// Stored
		Stored = 0,

		// Not Stored Error Codes
		ErrorModified = 1,
		ErrorNotFound = 2,
	}
}
