/*
 * Exposes the memcached text protocol as typed calls. Each operation validates its key and formats
 * a command line. It then takes a pooled socket from the ServerCluster, which picks the server by
 * hashing the key, sends the command, reads the reply and hands the socket back with ReturnToPool.
 * Stored values pass through one shared Serializer whose flags travel with the item, so a later
 * get can rebuild the same .NET type. Multi-key gets and flush_all send to every server involved
 * before reading any reply, then drain each server in turn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Netcached.Configuration;
using Netcached.Hash;

namespace Netcached
{
    /// <summary>
    /// Client implementation of the Memcached protocol
    /// </summary>
    public class MemcachedClient : IDisposable
    {
        #region Class variables

        /// <summary>
        /// Chooses the server for each key and lends out sockets from per-server pools; it is
        /// disposed together with this client.
        /// </summary>
        private ServerCluster serverCluster;
        /// <summary>
        /// Shared by every store and get, so the compression settings below apply to all commands
        /// this client issues.
        /// </summary>
        private Serializer serializer;
        private bool disposed = false;

        /// <summary>
        /// Only items larger than the given threshold (in bytes) will be compressed.
        /// </summary>
        public int CompressionThreshold
        {
            // Compression happens only when this is above zero and the serialized value is longer
            // than it. For example, 1024 compresses a 2000-byte value but not a 1024-byte one.
            get { return this.serializer.CompressionThreshold; }
            set { this.serializer.CompressionThreshold = value; }
        }

        /// <summary>
        /// Gets and sets the compression algorithm to use when compressing large data
        /// </summary>
        public CompressionAlgorithm CompressionAlgorithm
        {
            // Also sets bit 7 of each stored item's flags. Reads decompress with the algorithm
            // recorded there, so changing this leaves earlier items readable.
            get { return this.serializer.CompressionAlgorithm; }
            set { this.serializer.CompressionAlgorithm = value; }
        }

        #endregion

        #region Constructor and static factory methods

        /// <summary>
        /// These overloads all end in the constructor that takes a server list and a socket count;
        /// the ones that give no count use 5 sockets per server.
        /// </summary>
        public MemcachedClient(string serverAddress)
            : this(new ServerDefinition(serverAddress)) { }

        public MemcachedClient(string serverAddress, int port)
            : this(new ServerDefinition(serverAddress, port)) { }

        public MemcachedClient(string serverAddress, int port, int sendReceiveTimeout, int maxSocketsPerServer)
            : this(new ServerDefinition(serverAddress, port, sendReceiveTimeout), maxSocketsPerServer) { }

        public MemcachedClient(ServerDefinition server)
            : this(new ServerDefinition[] { server }) { }

        public MemcachedClient(ServerDefinition server, int maxSocketsPerServer)
            : this(new ServerDefinition[] { server }, maxSocketsPerServer) { }

        public MemcachedClient(IEnumerable<ServerDefinition> servers)
            : this(servers, 5) { }

        /// <summary>
        /// The cluster throws ArgumentException here if any address is null or is not a valid host
        /// name or IP address.
        /// </summary>
        public MemcachedClient(IEnumerable<ServerDefinition> servers, int maxSocketsPerServer)
        {
            this.serverCluster = new ServerCluster(servers, maxSocketsPerServer);
            this.serializer = new Serializer();
        }

        /// <summary>
        /// Static factory method to create a client based on the configuration in the config file.
        /// </summary>
        /// <returns>The configured client</returns>
        public static MemcachedClient CreateFromConfiguration()
        {
            // Every failure in this block reaches the caller wrapped in a
            // ConfigurationErrorsException. That includes a missing 'netcached' section, which
            // leaves config null, and the explicit no-servers error.
            try
            {
                NetcachedConfigurationSection config = ConfigurationManager.GetSection("netcached") as NetcachedConfigurationSection;

                if (config.Servers == null || config.Servers.Count == 0)
                {
                    throw new ConfigurationErrorsException("At least one server must be defined in the configuration file.");
                }

                // Setup the servers
                List<ServerDefinition> servers = new List<ServerDefinition>();
                foreach (var entry in config.Servers)
                {
                    ServerEntry server = entry as ServerEntry;

                    ServerDefinition serverDef = new ServerDefinition(server.Address);
                    // A value of -1 means the entry left the port or timeout unset, so whatever
                    // ServerDefinition set from the address alone is kept.
                    if (server.Port != -1)
                    {
                        serverDef.Port = server.Port;
                    }
                    if (server.SendReceiveTimeout != -1)
                    {
                        serverDef.SendReceiveTimeout = server.SendReceiveTimeout;
                    }

                    servers.Add(serverDef);
                }

                int maxSocketsPerServer = config.MaxSocketsPerServer;
                // A zero or negative count from the config falls back to 5, the same default the
                // code-level constructors use.
                MemcachedClient client = new MemcachedClient(servers, maxSocketsPerServer > 0 ? maxSocketsPerServer : 5)
                {
                    // Set up compression
                    CompressionAlgorithm = config.CompressionAlgorithm,
                    CompressionThreshold = config.CompressionThreshold
                };

                return client;
            }
            catch (Exception ex)
            {
                // Wrap configuration exceptions
                throw new ConfigurationErrorsException("An error occurred while attempting to configure the client", ex);
            }
        }

        #endregion

        #region 'set' command (set/add/replace/append/prepend)

        public bool Set(string key, object objectToStore)
        {
            // An expiration time of 0 is sent as is, which memcached treats as never expiring.
            return this.Set(key, objectToStore, 0);
        }

        public bool Set(string key, object objectToStore, int expirationTime)
        {
            StoreResult result = SendStorageCommand("set", key, expirationTime, objectToStore);
            // NOT_STORED gives false; a reply that matches none of the known words throws
            // MemcachedException instead.
            return result == StoreResult.Stored;
        }

        public bool Add(string key, object objectToStore)
        {
            return this.Add(key, objectToStore, 0);
        }

        public bool Add(string key, object objectToStore, int expirationTime)
        {
            // memcached stores this only if the key is absent, so an existing key gives NOT_STORED
            // and false.
            StoreResult result = SendStorageCommand("add", key, expirationTime, objectToStore);
            return result == StoreResult.Stored;
        }

        public bool Replace(string key, object objectToStore)
        {
            return this.Replace(key, objectToStore, 0);
        }

        public bool Replace(string key, object objectToStore, int expirationTime)
        {
            StoreResult result = SendStorageCommand("replace", key, expirationTime, objectToStore);
            return result == StoreResult.Stored;
        }

        public bool Append(string key, object objectToStore)
        {
            return this.Append(key, objectToStore, 0);
        }

        public bool Append(string key, object objectToStore, int expirationTime)
        {
            // The server joins these bytes onto the existing data but keeps the item's original
            // flags. The result is therefore decoded with the first value's type and compression,
            // so plain strings and byte arrays join cleanly.
            StoreResult result = SendStorageCommand("append", key, expirationTime, objectToStore);
            return result == StoreResult.Stored;
        }

        public bool Prepend(string key, object objectToStore)
        {
            return this.Prepend(key, objectToStore, 0);
        }

        public bool Prepend(string key, object objectToStore, int expirationTime)
        {
            StoreResult result = SendStorageCommand("prepend", key, expirationTime, objectToStore);
            return result == StoreResult.Stored;
        }

        public CasResult CheckAndSet(string key, object objectToStore, ulong casUnique)
        {
            return this.CheckAndSet(key, objectToStore, 0, casUnique);
        }

        public CasResult CheckAndSet(string key, object objectToStore, int expirationTime, ulong casUnique)
        {
            // casUnique is the token returned by a gets, for example from Get<T>(key, out
            // casUnique). The store succeeds only if the item has not changed since then.
            StoreResult result = SendStorageCommand("cas", key, expirationTime, objectToStore, casUnique);

            // NOT_STORED has no case below, so it falls through to this starting value,
            // ErrorNotFound.
            CasResult casResult = CasResult.ErrorNotFound;
            switch (result)
            {
                case StoreResult.Stored: casResult = CasResult.Stored; break;
                case StoreResult.CASModified: casResult = CasResult.ErrorModified; break;
                case StoreResult.CASNotFound: casResult = CasResult.ErrorNotFound; break;
            }

            return casResult;
        }

        private StoreResult SendStorageCommand(string command, string key, int expirationTime, object objectToStore, ulong? casUnique = null)
        {
            // 0 command , 1 key, 2 flags, 3 exp, 4 bytes [casunique]
            string commandTemplate = "{0} {1} {2} {3} {4}";

            SerializationResult serialized = this.serializer.Serialize(objectToStore);

            ValidateKey(key);

            // Example: Set("user1", "hi", 60) formats as set user1 <flags> 60 2, where 2 is the
            // UTF-8 byte count of "hi" and <flags> holds the type and compression bits.
            commandTemplate = string.Format(commandTemplate,
                    command,
                    key,
                    serialized.SerializationFlags,
                    expirationTime,
                    serialized.Bytes.Length);

            // Append 'cas unique identifier' only for the 'cas' command
            if (command == "cas")
            {
                // Only the cas path passes casUnique, so Value is set here; it becomes the sixth
                // field, after the byte count.
                commandTemplate += " " + casUnique.Value;
            }

            commandTemplate += "\r\n";

            // Get the object's socket to communicate with the corresponding server
            SocketWrapper socket = GetSocket(key);

            // Header, data block and trailing CRLF are written separately and each write flushes.
            // The server may see them in separate packets, but always in this order.
            socket.Send(commandTemplate);
            socket.Send(serialized.Bytes);
            socket.Send("\r\n");

            string resultLine = socket.ReadTextLine().Replace("\0", "");

            StoreResult result;
            switch (resultLine)
            {
                case "STORED": result = StoreResult.Stored; break;
                case "NOT_STORED": result = StoreResult.NotStored; break;
                // EXISTS and NOT_FOUND come only from cas: the item changed after it was read, or
                // it no longer exists.
                case "EXISTS": result = StoreResult.CASModified; break;
                case "NOT_FOUND": result = StoreResult.CASNotFound; break;
                default:
                    throw new MemcachedException("Received a malformed response after a store command was issued. Response: " + resultLine);
            }

            // The socket goes back only after its reply is fully read, so the next borrower starts
            // reading at its own reply.
            socket.ReturnToPool();

            return result;
        }

        #endregion

        #region 'get' command

        public T Get<T>(string key)
        {
            ulong casUnique = 0;
            // This overload still goes through the gets path, because Get<T>(key, out casUnique)
            // always asks for the token.
            return this.Get<T>(key, out casUnique);
        }

        public T Get<T>(string key, out ulong casUnique)
        {
            object result = Get(key, true, out casUnique);

            // A miss yields null, and unboxing null into a value type would throw, so an int miss
            // becomes 0. A stored value of another type, such as an int read as long, still throws
            // InvalidCastException.
            if (result == null && typeof(T).IsValueType)
            {
                return default(T);
            }
            return (T)result;
        }

        public object Get(string key)
        {
            ulong casUnique = 0;
            return Get(key, false, out casUnique);
        }

        public object Get(string key, bool getCasUnique, out ulong casUnique)
        {
            ValidateKey(key);

            object resultObject = null;
            casUnique = 0;

            string command = string.Format("{0} {1}\r\n", getCasUnique ? "gets" : "get", key);

            // Get the object's socket to communicate with the corresponding server
            SocketWrapper socket = GetSocket(key);

            // Single get command
            socket.Send(command);

            List<RetrievedItem> items = this.ParseGetResult(socket);
            // A hit gives one VALUE block before END; a miss gives only END, leaving null and a
            // casUnique of 0.
            if (items != null && items.Count == 1)
            {
                resultObject = items[0].Item;
                casUnique = items[0].CasUnique;
            }

            socket.ReturnToPool();

            return resultObject;
        }

        public List<RetrievedItem> Get(string[] keys)
        {
            return this.Get(keys, false);
        }

        public List<RetrievedItem> Get(string[] keys, bool getCasUnique)
        {
            List<RetrievedItem> items = new List<RetrievedItem>();

            string templCommand = getCasUnique ? "gets" : "get";

            // Each key is then checked on its own, so a null or empty entry in the array throws
            // ArgumentException before anything is sent.
            if (keys == null)
            {
                throw new ArgumentNullException("Key(s) for the 'get' command are null");
            }

            foreach (string key in keys)
            {
                ValidateKey(key);
            }

            // Multi-get across the given memcached servers
            // Distribute objects according to the server where each is located
            Dictionary<string, SocketWrapper> objectKeySocketMap = GetSocketsForKeys(keys);
            // GetSocketsForKeys hands the same socket to every key on one server, so keying
            // commands by socket groups the keys per server. A key listed twice throws
            // ArgumentException inside that call.
            Dictionary<SocketWrapper, string> socketGetCommandMap = new Dictionary<SocketWrapper, string>();
            
            foreach (KeyValuePair<string, SocketWrapper> kv in objectKeySocketMap)
            {
                if (!socketGetCommandMap.ContainsKey(kv.Value))
                    socketGetCommandMap[kv.Value] = templCommand;

                string getCommand = socketGetCommandMap[kv.Value];
                // Example: keys a and b on server X and c on server Y build get a b for X's socket
                // and get c for Y's.
                getCommand += " " + kv.Key;
                socketGetCommandMap[kv.Value] = getCommand;
            }

            // All commands are sent before any reply is read, letting the servers work on them at
            // the same time.
            foreach (KeyValuePair<SocketWrapper, string> kv in socketGetCommandMap)
            {
                SocketWrapper socket = kv.Key;
                string getCommand = kv.Value + "\r\n";
                socket.Send(getCommand);
            }

            foreach (KeyValuePair<SocketWrapper, string> kv in socketGetCommandMap)
            {
                SocketWrapper socket = kv.Key;
                // Each server's reply is read through to END before its socket returns. Items come
                // back in server order rather than key order, and misses are simply absent.
                List<RetrievedItem> resultFromServer = this.ParseGetResult(socket);
                items.AddRange(resultFromServer);
                socket.ReturnToPool();
            }

            return items;
        }

        /// <summary>
        /// Reads the lines of one get reply until END, taking each VALUE header and the data block
        /// that follows it; lines that start with neither word are passed over.
        /// </summary>
        private List<RetrievedItem> ParseGetResult(SocketWrapper socket)
        {
            List<RetrievedItem> items = new List<RetrievedItem>();
            bool stop = false;
            while (!stop)
            {
                // Read the first response line
                string response = socket.ReadTextLine();

                if (response.StartsWith("VALUE"))
                {
                    // Example: VALUE foo 3 5 42 gives key foo, flags 3, a 5-byte block and
                    // casUnique 42. A plain get sends only four tokens, so casUnique stays 0.
                    string[] tokens = response.Split(' ');
                    string key = tokens[1];
                    int flags = int.Parse(tokens[2]);
                    int bytesToRead = int.Parse(tokens[3]);
                    ulong casUnique = tokens.Length == 5 ? ulong.Parse(tokens[4]) : 0;

                    // Receive the promised bytes from the socket
                    byte[] buffer = socket.ReadData(bytesToRead);

                    // Deserialize the bytes to the object
                    object resultObject = this.serializer.Deserialize(buffer, flags);

                    items.Add(new RetrievedItem(key, resultObject, casUnique));
                }
                else if (response.StartsWith("END"))
                {
                    stop = true;
                }
            }

            return items;
        }

        #endregion

        #region 'delete' command

        public bool Delete(string key)
        {
            bool deleted = false;

            // delete <key>\r\n
            ValidateKey(key);
            string command = string.Format("delete {0}\r\n", key);

            // Get the object's socket to communicate with the corresponding server
            SocketWrapper socket = GetSocket(key);

            socket.Send(command);
            string resultLine = socket.ReadTextLine();

            // Any reply other than DELETED, including NOT_FOUND, gives false; error replies throw
            // from ReadTextLine.
            deleted = resultLine == "DELETED"; // At this point, the result should either be DELETED or NOT_FOUND only

            socket.ReturnToPool();

            return deleted;
        }

        #endregion

        #region 'flush_all' command

        public bool FlushAllEntries()
        {
            return this.FlushAllEntries(0);
        }

        public bool FlushAllEntries(int expirationTime)
        {
            // Get a socket for each memcached server in the cluster
            List<SocketWrapper> sockets = this.GetSocketsForAllServers();

            string command = "flush_all";
            // An expiration of 0 or less omits the delay argument, so the servers flush at once; a
            // positive value is passed on as the delay.
            if (expirationTime > 0)
            {
                command += " " + expirationTime;
            }
            command += "\r\n";

            // Send the 'flush_all' command to all servers
            foreach (SocketWrapper socket in sockets)
            {
                socket.Send(command);
            }

            // Read the result of the 'flush_all' command from each server
            bool result = true;
            foreach (SocketWrapper socket in sockets)
            {
                string commandResult = socket.ReadTextLine();

                // ReadTextLine runs before the && test, so even after one server fails, every
                // remaining reply is still read and every socket returned.
                result = result && !string.IsNullOrEmpty(commandResult) && commandResult.StartsWith("OK");
                socket.ReturnToPool();
            }

            return result;
        }

        #endregion

        #region 'incr' and 'decr' command

        public bool InitializeCounter(string key, ulong value)
        {
            return this.InitializeCounter(key, value, 0);
        }

        public bool InitializeCounter(string key, ulong value, int expirationTime)
        {
            // The count is stored as decimal text, for example 10 as the bytes of "10", because
            // incr and decr work on the digits in the item's data.
            return this.Set(key, value.ToString(), expirationTime);
        }

        public ulong? Increment(string key, ulong value)
        {
            return IncrementDecrement("incr", key, value);
        }

        public ulong? Decrement(string key, ulong value)
        {
            return IncrementDecrement("decr", key, value);
        }

        /// <summary>
        /// Returns the new value the server reports, or null when the reply is not a number, which
        /// covers NOT_FOUND. For example, a counter at 10 incremented by 5 yields 15.
        /// </summary>
        private ulong? IncrementDecrement(string command, string key, ulong value)
        {
            ulong? result = null;

            ValidateKey(key);
            command = string.Format("{0} {1} {2}\r\n", command, key, value);

            // Get the socket to communicate with the corresponding server
            SocketWrapper socket = GetSocket(key);

            socket.Send(command);
            string commandResult = socket.ReadTextLine();

            ulong parsedResult = 0;
            if (ulong.TryParse(commandResult, out parsedResult))
            {
                result = parsedResult;
            }

            socket.ReturnToPool();

            return result;
        }

        #endregion

        #region 'touch' command

        public bool Touch(string key, int expirationTime)
        {
            ValidateKey(key);
            string command = string.Format("touch {0} {1}\r\n", key, expirationTime);

            // Get the object's socket to communicate with the corresponding server
            SocketWrapper socket = GetSocket(key);

            socket.Send(command);
            string commandResult = socket.ReadTextLine();

            socket.ReturnToPool();

            // TOUCHED is the reply for a found item; any other non-error reply, such as NOT_FOUND,
            // gives false.
            return commandResult != null && (commandResult.StartsWith("TOUCHED") || commandResult.StartsWith("STORED"));
        }

        #endregion

        #region Helper methods

        private static ulong ComputeHashForObject(byte[] bytes)
        {
            return HashAlgorithm.HashFNV1a64bits(bytes);
        }

        /// <summary>
        /// Keys must be 1 to 250 characters, each between '!' and '~', that is, printable ASCII
        /// without spaces, so the length also equals the byte count on the wire.
        /// </summary>
        private void ValidateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Key is null or empty.");
            }

            if (key.Length > 250)
            {
                throw new ArgumentException("Key is longer than 250 characters.");
            }

            if (key.Contains(" "))
            {
                throw new ArgumentException("Key contains whitespace characters.");
            }

            foreach (char c in key)
            {
                if (c < '!' || c > '~')
                {
                    throw new ArgumentException("Key contains control characters.");
                }
            }
        }

        private SocketWrapper GetSocket(string objectKey)
        {
            return this.serverCluster.GetSocketForKey(objectKey);
        }

        private List<SocketWrapper> GetSocketsForAllServers()
        {
            return this.serverCluster.GetSocketsForAllServers();
        }

        private Dictionary<string, SocketWrapper> GetSocketsForKeys(string[] keys)
        {
            return this.serverCluster.GetSocketsForKeys(keys);
        }

        #endregion

        #region IDisposable implementation

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call disposes the cluster; later calls do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.serverCluster.Dispose();
                }
                this.disposed = true;
            }
        }

        #endregion
    }
}
