namespace Netcached
{
	/// <summary>
	/// Zero means the value was stored. Every other value is a reason it was not stored.
	/// </summary>
	internal enum StoreResult
	{
		// Stored
		Stored = 0,

		// Not Stored Error Codes
		NotStored = 1,
		CASModified = 2,
		CASNotFound = 3
	}
}
