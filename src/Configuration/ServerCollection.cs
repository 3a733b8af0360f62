using System.Configuration;

namespace Netcached.Configuration
{
	/// <summary>
	/// Members of the configuration.
	/// </summary>
	internal class ServerCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Constructs default ServerCollection.
		/// </summary>
		public ServerCollection()
		{
		}

		/// <summary>
		/// Creates new ServerEntry.
		/// </summary>
		/// <returns>ServerEntry</returns>
		protected override ConfigurationElement CreateNewElement()
		{
			return new ServerEntry();
		}

		/// <summary>
		/// Gets ServerEntry key element.
		/// </summary>
		/// <param name="element">Element</param>
		/// <returns>Server address</returns>
		protected override object GetElementKey(ConfigurationElement element)
		{
			// The address alone is the key, so two entries with the same address and different
			// ports collide, and the later one replaces the earlier one or is rejected.
			return ((ServerEntry)element).Address;
		}
	}
}
