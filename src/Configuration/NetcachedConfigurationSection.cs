using System;
using System.Configuration;

namespace Netcached.Configuration
{
	/// <summary>
	/// Configuration section for netcached
	/// </summary>
	internal class NetcachedConfigurationSection : ConfigurationSection
	{
		/// <summary>
		/// Constructs default NetcachedConfigurationSection
		/// </summary>
		public NetcachedConfigurationSection()
		{
		}

		#region Attributes

		/// <summary>
		/// Maximum number of sockets open to each server.
		/// </summary>
		[ConfigurationProperty("maxSocketsPerServer", IsRequired = false, DefaultValue = -1)]
		public int MaxSocketsPerServer
		{
			get
			{
				int prop;
				// The property is parsed through ToString rather than cast, so a value that will
				// not parse falls back to -1 instead of throwing.
				bool IsNumeric = int.TryParse(this["maxSocketsPerServer"].ToString(), out prop);
				if (!IsNumeric)
					return -1;
				return prop;
			}
		}

		/// <summary>
		/// Threshold after which data will be compressed upon storing it to server. Zero or less indicates no compression will occur.
		/// </summary>
		[ConfigurationProperty("compressionThreshold", IsRequired = false, DefaultValue = 0)]
		public int CompressionThreshold
		{
			get
			{
				int prop;
				// A value that will not parse falls back to 0, which turns compression off. It
				// does not throw.
				bool IsNumeric = int.TryParse(this["compressionThreshold"].ToString(), out prop);
				if (!IsNumeric)
					return 0;
				return prop;
			}
		}

		/// <summary>
		/// The algorithm to use for compression and decompression.
		/// </summary>
		[ConfigurationProperty("compressionAlgorithm", IsRequired = false, DefaultValue = CompressionAlgorithm.Deflate)]
		public CompressionAlgorithm CompressionAlgorithm
		{
			get
			{
				CompressionAlgorithm compressionAlgorithm;
				// Matching ignores case, so "gzip" selects GZip. An unknown name falls back to
				// Deflate. Enum.TryParse also accepts numeric strings, including numbers that
				// match no defined member.
				bool IsParsed = Enum.TryParse<CompressionAlgorithm>(this["compressionAlgorithm"].ToString(), true, out compressionAlgorithm);
				if (!IsParsed)
					return CompressionAlgorithm.Deflate;
				return compressionAlgorithm;
			}
		}
		#endregion

		#region Collections
		/// <summary>
		/// Each entry in the servers element is an add, remove or clear child element, and every
		/// add creates a ServerEntry.
		/// </summary>
		[ConfigurationProperty("servers", IsDefaultCollection = false)]
		[ConfigurationCollection(typeof(ServerCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
		public ServerCollection Servers
		{
			get
			{
				return (ServerCollection)this["servers"];
			}
		}
		#endregion
	}
}
