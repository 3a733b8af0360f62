/*
 * Integration tests that run the client against the two real memcached processes started by the
 * MemcachedServers fixture. The first and second clients each reach a single server, and the
 * cluster client spans both, so values written through the cluster can be traced to the server
 * that got them. Some checks skip the client and send raw text-protocol commands on their own
 * connection to read stored byte counts and connection counts. The servers outlive each test, so
 * every test uses its own key prefix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Netcached.Tests
{
    [Serializable]
    public class Customer
    {
        public int Id;
        public string Name;
    }

    public class MemcachedClientTests : IClassFixture<MemcachedServers>, IDisposable
    {
        private readonly MemcachedClient first = new MemcachedClient("127.0.0.1", MemcachedServers.Port);
        private readonly MemcachedClient second = new MemcachedClient("127.0.0.2", MemcachedServers.Port);
        /// <summary>
        /// Spans both fixture addresses on the shared port.
        /// </summary>
        private readonly MemcachedClient cluster = new MemcachedClient(MemcachedServers.Addresses.Select(x => new ServerDefinition(x, MemcachedServers.Port)));

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it, so every test's three clients
        /// are closed after it.
        /// </summary>
        public void Dispose()
        {
            this.first.Dispose();
            this.second.Dispose();
            this.cluster.Dispose();
        }

        /// <summary>
        /// The key comes from the type name, so each type gets its own slot. The untyped Get must
        /// return the stored type itself, not a converted form.
        /// </summary>
        private void RoundTrip<T>(T value)
        {
            string key = "type-" + typeof(T).Name;
            Assert.True(this.first.Set(key, value));
            Assert.IsType<T>(this.first.Get(key));
            Assert.Equal(value, this.first.Get<T>(key));
        }

        [Fact]
        public void SetThenGetReturnsEachTypeAsStored()
        {
            RoundTrip(-42);
            RoundTrip(1L << 40);
            RoundTrip(3.25);
            RoundTrip(true);
            RoundTrip('x');
            RoundTrip("h\u00e9llo");
            RoundTrip(12.345m);
            RoundTrip(new DateTime(2026, 12, 13, 10, 30, 0));
            RoundTrip(new byte[] { 0, 1, 255 });

            this.first.Set("type-object", new Customer { Id = 7, Name = "Ada" });
            Customer customer = this.first.Get<Customer>("type-object");
            Assert.Equal(7, customer.Id);
            Assert.Equal("Ada", customer.Name);

            // A missing key gives null untyped and the default, 0, when typed as int.
            Assert.Null(this.first.Get("type-missing"));
            Assert.Equal(0, this.first.Get<int>("type-missing"));

            CultureInfo culture = CultureInfo.CurrentCulture;
            // The decimal is stored under de-DE, whose decimal separator is a comma, and read
            // under the invariant culture, so the stored form must not depend on the current
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            this.first.Set("type-decimal-culture", 12.345m);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(12.345m, this.first.Get("type-decimal-culture"));
            CultureInfo.CurrentCulture = culture;

            // Each 2 MiB value is over memcached's usual 1 MB item limit and must throw. Five
            // failures may add fewer than 3 connections, so a failed store does not leave a new
            // connection open each time.
            int before = CurrentConnections();
            for (int i = 0; i < 5; i++)
            {
                Assert.Throws<MemcachedException>(() => this.first.Set("too-large", new byte[2 * 1024 * 1024]));
            }
            Assert.True(CurrentConnections() - before < 3);
        }

        [Fact]
        public void AddStoresOnlyNewKeysAndReplaceOnlyExistingOnes()
        {
            // Replace fails on an absent key, Add succeeds once and then fails, and Replace then
            // succeeds, so "d" is left.
            Assert.False(this.first.Replace("add-key", "a"));
            Assert.True(this.first.Add("add-key", "b"));
            Assert.False(this.first.Add("add-key", "c"));
            Assert.True(this.first.Replace("add-key", "d"));
            Assert.Equal("d", this.first.Get("add-key"));
        }

        [Fact]
        public void AppendAndPrependJoinOntoStoredString()
        {
            this.first.Set("join-key", "middle");
            // "middle" + "-end", then "start-" in front, gives "start-middle-end".
            Assert.True(this.first.Append("join-key", "-end"));
            Assert.True(this.first.Prepend("join-key", "start-"));
            Assert.Equal("start-middle-end", this.first.Get("join-key"));
        }

        [Fact]
        public void MultiGetReturnsItemsFromEveryServer()
        {
            string[] keys = Enumerable.Range(0, 20).Select(i => i + "-multi").ToArray();
            foreach (string key in keys)
            {
                this.cluster.Set(key, key + "-value");
            }

            // The true argument is checked through CasUnique, which must be nonzero on every item.
            var items = this.cluster.Get(keys, true);
            Assert.Equal(keys.OrderBy(x => x), items.Select(x => x.Key).OrderBy(x => x));
            Assert.All(items, x => Assert.Equal(x.Key + "-value", x.Item));
            Assert.All(items, x => Assert.NotEqual(0UL, x.CasUnique));

            // Each single-server client returns only the keys its server holds. Both counts are
            // positive and add up to 20, so every key sits on exactly one server and both servers
            // got some.
            int onFirst = this.first.Get(keys).Count;
            int onSecond = this.second.Get(keys).Count;
            Assert.True(onFirst > 0 && onSecond > 0);
            Assert.Equal(keys.Length, onFirst + onSecond);
        }

        [Fact]
        public void CheckAndSetStoresOnlyWithCurrentCas()
        {
            this.first.Set("cas-key", "one");
            ulong cas;
            Assert.Equal("one", this.first.Get<string>("cas-key", out cas));
            // The first CAS succeeds and changes the CAS value, so reusing the old value reports
            // ErrorModified and "two" stays.
            Assert.Equal(CasResult.Stored, this.first.CheckAndSet("cas-key", "two", cas));
            Assert.Equal(CasResult.ErrorModified, this.first.CheckAndSet("cas-key", "three", cas));
            Assert.Equal("two", this.first.Get("cas-key"));
            Assert.Equal(CasResult.ErrorNotFound, this.first.CheckAndSet("cas-missing", "x", cas));
        }

        [Fact]
        public void DeleteRemovesOnce()
        {
            this.first.Set("delete-key", 1);
            Assert.True(this.first.Delete("delete-key"));
            Assert.False(this.first.Delete("delete-key"));
            Assert.Null(this.first.Get("delete-key"));
        }

        [Fact]
        public void CountersIncrementAndDecrement()
        {
            Assert.True(this.first.InitializeCounter("counter-key", 10));
            Assert.Equal(15UL, this.first.Increment("counter-key", 5));
            Assert.Equal(12UL, this.first.Decrement("counter-key", 3));
            // Increment does not create a missing key. It returns null.
            Assert.Null(this.first.Increment("counter-missing", 1));

            this.first.Set("counter-text", "abc");
            // A non-numeric value cannot be incremented, and the server's error surfaces as
            // MemcachedException.
            Assert.Throws<MemcachedException>(() => this.first.Increment("counter-text", 1));
        }

        [Fact]
        public void ExpiredAndTouchedItemsAreGone()
        {
            this.first.Set("expire-key", "x", 1);
            this.first.Set("touch-key", "y");
            // Touch gives the existing key a one-second expiry, but the key can still be read
            // right away.
            Assert.True(this.first.Touch("touch-key", 1));
            Assert.Equal("y", this.first.Get("touch-key"));

            // Waits well past one second so both items have expired.
            Thread.Sleep(3000);
            Assert.Null(this.first.Get("expire-key"));
            Assert.Null(this.first.Get("touch-key"));
        }

        [Fact]
        public void FlushAllEntriesEmptiesEveryServer()
        {
            string[] keys = Enumerable.Range(0, 20).Select(i => i + "-flush").ToArray();
            foreach (string key in keys)
            {
                this.cluster.Set(key, key);
            }
            Assert.NotEmpty(this.second.Get(keys));

            // One flush through the cluster must empty both servers, as each single-server client
            // then finds none of the keys.
            Assert.True(this.cluster.FlushAllEntries());
            Assert.Empty(this.first.Get(keys));
            Assert.Empty(this.second.Get(keys));
        }

        [Fact]
        public void CompressedValuesRoundTripWithEitherAlgorithm()
        {
            // 1200 characters of repeated text, which compresses well.
            string value = string.Concat(Enumerable.Repeat("compress me ", 100));
            foreach (CompressionAlgorithm algorithm in new[] { CompressionAlgorithm.Deflate, CompressionAlgorithm.GZip })
            {
                string key = "compressed-" + algorithm;
                // With a threshold of 100, this value is compressed before it is stored.
                using (var client = new MemcachedClient("127.0.0.1", MemcachedServers.Port) { CompressionThreshold = 100, CompressionAlgorithm = algorithm })
                {
                    client.Set(key, value);
                    Assert.Equal(value, client.Get(key));
                }

                // The server holds fewer bytes than the string has characters, so the value was
                // stored compressed. The first client, made without these settings, still decodes
                // it.
                Assert.True(StoredLength(key) < value.Length);
                Assert.Equal(value, this.first.Get(key));
            }
        }

        /// <summary>
        /// The number of bytes the server holds for a key, read with a plain 'get'.
        /// </summary>
        private static int StoredLength(string key)
        {
            // memcached answers "VALUE <key> <flags> <bytes>", so word 3 is the byte count.
            return int.Parse(ServerLine("get " + key, "VALUE")[3]);
        }

        private static int CurrentConnections()
        {
            // The reply line "STAT curr_connections N" holds the count in word 2. The connection
            // ServerLine opens is counted in both readings, so it cancels out.
            return int.Parse(ServerLine("stats", "STAT curr_connections ")[2]);
        }

        /// <summary>
        /// Sends a command to 127.0.0.1 on its own connection and returns the words of the first reply line that starts with the prefix.
        /// </summary>
        private static string[] ServerLine(string command, string prefix)
        {
            using (var tcp = new TcpClient("127.0.0.1", MemcachedServers.Port))
            using (var reader = new StreamReader(tcp.GetStream()))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
                tcp.GetStream().Write(bytes, 0, bytes.Length);
                string line;
                // Skips reply lines until one starts with the prefix. For "get" the VALUE line
                // comes first.
                while (!(line = reader.ReadLine()).StartsWith(prefix)) { }
                return line.Split(' ');
            }
        }

        [Fact]
        public void CreateFromConfigurationReadsTheNetcachedSection()
        {
            using (MemcachedClient client = MemcachedClient.CreateFromConfiguration())
            {
                // The test App.config sets threshold 100 and GZip. The key is then read back
                // through first, so it landed on 127.0.0.1.
                Assert.Equal(100, client.CompressionThreshold);
                Assert.Equal(CompressionAlgorithm.GZip, client.CompressionAlgorithm);

                Assert.True(client.Set("config-key", "configured"));
                Assert.Equal("configured", this.first.Get("config-key"));
            }
        }

        [Fact]
        public void BadKeysAreRejected()
        {
            // Empty, containing a space, 251 characters (memcached allows 250), and containing a
            // control character.
            foreach (string key in new[] { "", "with space", new string('k', 251), "bell\u0007" })
            {
                Assert.Throws<ArgumentException>(() => this.first.Set(key, "x"));
                // One bad key makes the whole multi-get throw, even next to a good key.
                Assert.Throws<ArgumentException>(() => this.first.Get(new[] { "good-key", key }));
            }
        }

        [Fact]
        public void KeyOnAContinuumPointDoesNotHang()
        {
            // The key is text shaped like a server address. It runs on a task with a 5-second
            // limit, so a hang fails the test instead of stalling the run.
            Task<object> task = Task.Run(() =>
            {
                this.first.Set("127.0.0.10", "x");
                return this.first.Get("127.0.0.10");
            });
            Assert.True(task.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("x", task.Result);
        }
    }
}
