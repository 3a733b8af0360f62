/*
 * A class fixture that starts one real memcached for each address on a shared port. It waits until
 * each accepts a TCP connection before starting the next, and kills both in Dispose. The assembly
 * attribute turns off test parallelization, so tests that share these servers and change
 * CurrentCulture never overlap.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Netcached.Tests
{
    /// <summary>
    /// Starts the real memcached on 127.0.0.1 and 127.0.0.2 (the client keys servers by address alone)
    /// and ends both processes when the tests are done.
    /// </summary>
    public class MemcachedServers : IDisposable
    {
        /// <summary>
        /// Kept apart from memcached's usual 11211.
        /// </summary>
        public const int Port = 11311;
        public static readonly string[] Addresses = { "127.0.0.1", "127.0.0.2" };

        private readonly Process[] processes;

        public MemcachedServers()
        {
            this.processes = new Process[Addresses.Length];
            for (int i = 0; i < Addresses.Length; i++)
            {
                // -l binds the process to one address, -p sets the port, and -u nobody sets the
                // user it runs as.
                this.processes[i] = Process.Start(new ProcessStartInfo("memcached", string.Format("-u nobody -l {0} -p {1}", Addresses[i], Port)) { UseShellExecute = false });
                WaitUntilListening(Addresses[i]);
            }
        }

        private static void WaitUntilListening(string address)
        {
            // Tries 51 times, 100 ms apart, about five seconds in all, then rethrows the last
            // SocketException.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient(address, Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (attempt == 50)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            foreach (Process process in this.processes)
            {
                process.Kill();
                // Waits for each process to exit, so it is gone before the fixture finishes.
                process.WaitForExit();
            }
        }
    }
}
