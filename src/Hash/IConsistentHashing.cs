/*
 * Declares a lookup from a cache key to a server address.
 */
namespace Netcached.Hash
{
	internal interface IConsistentHashing
	{
		string GetServerAddress(string key);
	}
}
