namespace Netcached
{
	/// <summary>
	/// Algorithm to use when compressing stored data on the server.
	/// </summary>
	public enum CompressionAlgorithm
	{
		/// <summary>
		/// The numeric values double as the config default, so they must not be renumbered.
		/// </summary>
		Deflate = 0,
		GZip = 1,
	}
}
