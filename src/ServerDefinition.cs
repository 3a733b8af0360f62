using System;

namespace Netcached
{
	/// <summary>
	/// Server definition object with port and send/receive timeout.
	/// </summary>
	[Serializable]
	public class ServerDefinition
	{
		/// <summary>
		/// Address of server. Can be IP address or hostname.
		/// </summary>
		public string Address { get; set; }

		/// <summary>
		/// Port number. Defaults to 11211.
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Send/receive timeout. Defaults to 2000 milliseconds.
		/// </summary>
		public int SendReceiveTimeout { get; set; }

		/// <summary>
		/// Constructor with just the server address. Sets port to 11211 and default timeout to 2000 milliseconds.
		/// </summary>
		/// <param name="address">Address of server</param>
		public ServerDefinition(string address)
			: this(address, 11211)
		{
		}

		/// <summary>
		/// Constructor with server address and port. Sets default timeout to 2000 milliseconds.
		/// </summary>
		/// <param name="address">Address of server</param>
		/// <param name="port">Port number</param>
		public ServerDefinition(string address, int port)
			: this(address, port, 2000)
		{
		}

		/// <summary>
		/// Constructor with all parameters.
		/// </summary>
		/// <param name="address">Address of server</param>
		/// <param name="port">Port number</param>
		/// <param name="sendReceiveTimeout">Send/receive timeout</param>
		public ServerDefinition(string address, int port, int sendReceiveTimeout)
		{
			// No validation happens here, so an empty address, a port outside 1 to 65535 or a
			// negative timeout is stored as given. The shorter constructors chain into this one,
			// so the defaults of 11211 and 2000 are set only in their initializers.
			this.Address = address;
			this.Port = port;
			this.SendReceiveTimeout = sendReceiveTimeout;
		}
	}
}
