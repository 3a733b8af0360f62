namespace Netcached
{
	/// <summary>
	/// Used by flags to indicate data type used in serialization.
	/// </summary>
	internal enum SerializedType
	{
		/// <summary>
		/// Flags carry these numbers to identify stored types, so existing values must not change,
		/// or data stored earlier will be read back as the wrong type.
		/// </summary>
		UNDEF = 0,
		BYTEARRAY = 1,
		SBYTE = 2,
		INT = 3,
		UINT = 4,
		SHORT = 5,
		USHORT = 6,
		LONG = 7,
		ULONG = 8,
		FLOAT = 9,
		DOUBLE = 10,
		CHAR = 11,
		BOOL = 12,
		STRING = 13,
		DECIMAL = 14,
		DATETIME = 15,
		OBJECT = 16
	}
}
