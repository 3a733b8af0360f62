using System.Configuration;

namespace Netcached.Configuration
{
	/// <summary>
	/// A server in the servers collection of the netcached section.
	/// </summary>
	internal class ServerEntry : ConfigurationElement
	{
		/// <summary>
		/// Address of server. Can be IP address or hostname. It is the key of the collection.
		/// </summary>
		[ConfigurationProperty("address", IsRequired = true, IsKey = true)]
		public string Address
		{
			get { return (string)this["address"]; }
		}

		/// <summary>
		/// Port number. -1 leaves the default of ServerDefinition.
		/// </summary>
		[ConfigurationProperty("port", IsRequired = false, DefaultValue = -1)]
		public int Port
		{
			get { return (int)this["port"]; }
		}

		/// <summary>
		/// Send/receive timeout in milliseconds. -1 leaves the default of ServerDefinition.
		/// </summary>
		[ConfigurationProperty("sendReceiveTimeout", IsRequired = false, DefaultValue = -1)]
		public int SendReceiveTimeout
		{
			get { return (int)this["sendReceiveTimeout"]; }
		}
	}
}
