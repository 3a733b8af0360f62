using System;
using System.Collections.Generic;
using System.Linq;
using Netcached.Hash;

namespace Netcached
{
    /// <summary>
    /// Routes keys to servers by consistent hashing and keeps one socket pool per server address.
    /// </summary>
    internal class ServerCluster : IDisposable
    {
        private IConsistentHashing consistentHashingService;
        private Dictionary<string, SocketPool> socketPoolMap;
        private bool disposed = false;

        #region Constructor

        public ServerCluster(IEnumerable<ServerDefinition> servers, int maxAliveSockets)
        {
            // Only addresses enter the hash ring, so two definitions with the same address but
            // different ports collide and Dictionary.Add throws. Addresses must be distinct.
            string[] serverAddresses = servers.Select(x => x.Address).ToArray();
            ValidateServerAddress(serverAddresses);

            // Configure the hashing service
            this.consistentHashingService = new KetamaHashing(serverAddresses);

            // Map the server address to its corresponding pool
            this.socketPoolMap = new Dictionary<string, SocketPool>();
            foreach (ServerDefinition server in servers)
            {
                SocketPool socketPool = new SocketPool(server.Address, server.Port, server.SendReceiveTimeout, maxAliveSockets);
                this.socketPoolMap.Add(server.Address, socketPool);
            }
        }

        private void ValidateServerAddress(string[] servers)
        {
            foreach (string server in servers)
            {
                // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 literals. Anything else,
                // and null, is rejected before any socket is opened.
                if (server == null || Uri.CheckHostName(server) == UriHostNameType.Unknown)
                {
                    throw new ArgumentException(string.Format("Server address '{0}' is not a valid host name or an IP address", server));
                }
            }
        }

        #endregion

        #region Socket retrieval

        /// <summary>
        /// The caller owns the returned socket until it calls ReturnToPool.
        /// </summary>
        public SocketWrapper GetSocketForKey(string objectKey)
        {
            // Get the IP:Port of the memcached server where the object is stored in
            string serverAddress = this.consistentHashingService.GetServerAddress(objectKey);
            // Get the corresponding Pool
            SocketPool socketPool = this.socketPoolMap[serverAddress];
            // Pull out a socket from the pool
            return socketPool.GetSocket();
        }
        /// <summary>
        /// Takes at most one socket per server and shares it among all keys routed there. Keys must
        /// be distinct, because a repeated key makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, SocketWrapper> GetSocketsForKeys(string[] objectKeys)
        {
            Dictionary<string, SocketWrapper> objectKeySocketMap = new Dictionary<string, SocketWrapper>();
            List<SocketWrapper> taken = new List<SocketWrapper>();

            foreach (var objectKey in objectKeys)
            {
                // Get the IP:Port of the memcached server where the object is stored in
                string serverAddress = this.consistentHashingService.GetServerAddress(objectKey);

                SocketWrapper sock = taken.FirstOrDefault(x => x.ServerAddress == serverAddress);

                if (sock == null)
                {
                    // Get the corresponding Pool
                    SocketPool socketPool = this.socketPoolMap[serverAddress];
                    // Pull out a socket from the pool
                    sock = socketPool.GetSocket();
                    taken.Add(sock);
                }

                objectKeySocketMap.Add(objectKey, sock);
            }

            return objectKeySocketMap;
        }

        /// <summary>
        /// One socket per pool, in dictionary order.
        /// </summary>
        public List<SocketWrapper> GetSocketsForAllServers()
        {
            List<SocketWrapper> sockets = new List<SocketWrapper>();

            // Pull out a socket from each pool corresponding to a memcached server
            foreach (SocketPool pool in this.socketPoolMap.Values)
            {
                sockets.Add(pool.GetSocket());
            }

            return sockets;
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            foreach (KeyValuePair<string, SocketPool> pair in this.socketPoolMap)
            {
                pair.Value.Dispose();
            }
        }

        #endregion
    }
}
