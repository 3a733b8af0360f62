/*
 * Holds one TCP connection to a memcached server together with the pool that lends it out.
 * Commands go through a buffered stream that is flushed after each write. Replies are read either
 * as CRLF-terminated text lines, which raise MemcachedException for empty or error replies, or as
 * a fixed-size data block followed by its CRLF. A caller hands the wrapper back with ReturnToPool
 * once the reply is consumed, and a Dispose requested while IsWorking is true waits until that
 * return.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Netcached
{
    internal class SocketWrapper : IDisposable
    {
        /// <summary>
        /// Set when Dispose is called while IsWorking is true; the next ReturnToPool then disposes
        /// instead of handing the socket back.
        /// </summary>
        private bool markedForDisposal = false;
        private Stream stream;
        private Socket socket;
        private SocketPool parentPool;
        private bool disposed = false;
        private Guid identifier;

        public string ServerAddress { get; private set; }

        public bool IsWorking { get; set; }

        public Guid Identifier
        {
            get
            {
                // Created on first read and kept afterwards, so the value is stable for the
                // wrapper's lifetime.
                if (this.identifier == Guid.Empty)
                {
                    this.identifier = Guid.NewGuid();
                }

                return this.identifier;
            }
        }

        public bool IsAlive
        {
            // Connected only reflects the last operation, so a 100-microsecond write poll also
            // checks that the socket is currently writable.
            get { return !this.disposed && this.socket != null && this.socket.Connected && (this.socket.Poll(100, SelectMode.SelectWrite)); }
        }

        public SocketWrapper(string serverAddress, int port, int sendReceiveTimeout, SocketPool parentPool)
        {
            // Init socket
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Turns off Nagle's algorithm so each short command line goes out at once instead of
            // waiting to be combined.
            this.socket.NoDelay = true;

            // Init timeouts
            this.socket.ReceiveTimeout = sendReceiveTimeout;
            // Both timeouts are in milliseconds; 0 means wait indefinitely.
            this.socket.SendTimeout = sendReceiveTimeout;

            // Init other stuff
            this.parentPool = parentPool;
            this.ServerAddress = serverAddress;

            // Connect
            try
            {
                this.socket.Connect(serverAddress, port);
            }
            catch
            {
                // The socket is closed before rethrowing so a failed connect holds no handle,
                // since the wrapper is never built.
                this.socket.Close();
                throw;
            }

            // Create stream
            this.stream = new BufferedStream(new NetworkStream(this.socket));
        }

        public void Send(string content)
        {
            byte[] serialized = Encoding.UTF8.GetBytes(content);
            Send(serialized);
        }

        public void Send(byte[] content)
        {
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads byte by byte until CRLF; a \r not followed by \n is kept, so a\rb\r\n returns
        /// a\rb, and a bare \n is kept as data. End of stream stops the loop, and an empty result
        /// throws.
        /// </summary>
        public string ReadTextLine()
        {
            string result = null;

            int next_char_data;
            bool foundCr = false;

            var mem_stream = new MemoryStream();

            while ((next_char_data = stream.ReadByte()) != -1)
            {
                // Each byte passes through unchanged, so multibyte UTF-8 sequences are decoded
                // only once the whole line is collected.
                char next_char = (char)next_char_data;

                // \r\n means end of line
                if (next_char == '\n')
                {
                    if (foundCr)
                        break;
                }

                // found \r, could be end of line or could be \r\n for '\r' char
                if (next_char == '\r')
                {
                    foundCr = true;
                    continue;
                }
                else
                {
                    if (foundCr)
                    {
                        mem_stream.WriteByte((byte)'\r');
                        foundCr = false;
                    }
                    mem_stream.WriteByte((byte)next_char);
                }
            }

            result = Encoding.UTF8.GetString(mem_stream.ToArray());
            mem_stream.Close();

            ParseErrors(result);
            return result;
        }

        /// <summary>
        /// ERROR, CLIENT_ERROR and SERVER_ERROR replies return the socket before throwing, so
        /// callers catching this MemcachedException must not return it again.
        /// </summary>
        private void ParseErrors(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                throw new MemcachedException("Received empty response from the server");
            }
            else if (line.StartsWith("ERROR"))
            {
                // An error line ends the reply, so the socket is free for the next command
                this.ReturnToPool();
                throw new MemcachedException("Client sent a nonexistent command name.");
            }
            else if (line.StartsWith("CLIENT_ERROR") || line.StartsWith("SERVER_ERROR"))
            {
                this.ReturnToPool();
                throw new MemcachedException(line);
            }
        }

        /// <summary>
        /// Read in a string by reading a specific number of bytes from the network stream
        /// </summary>
        /// <param name="expectedBytes">Number of bytes to read from the socket's network stream</param>
        /// <returns>The result in bytes</returns>
        public byte[] ReadData(int expectedBytes)
        {
            byte[] result = new byte[expectedBytes];
            int offset = 0;
            while (offset < expectedBytes)
            {
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // until the block is complete or the connection ends.
                int read = stream.Read(result, offset, expectedBytes - offset);
                if (read <= 0)
                {
                    throw new MemcachedException("The connection closed before the whole value was received");
                }
                offset += read;
            }

            // There's an additional \r\n byte which is apparently appended to the actual data
            stream.ReadByte();
            stream.ReadByte();

            return result;
        }

        public void ReturnToPool()
        {
            this.IsWorking = false;
            if (this.markedForDisposal)
            {
                // A disposal deferred by Dispose happens now, and the socket is not put back.
                Dispose();
                return;
            }

            this.parentPool.ReturnSocketToPool(this);
        }

        public void Dispose()
        {
            // While a command is in progress, closing is postponed to ReturnToPool so the current
            // reply can still be read.
            if (!this.IsWorking)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            else
            {
                this.markedForDisposal = true;
            }
        }

        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    stream.Close();
                    socket.Close();
                }
                this.disposed = true;
            }
        }
    }
}
