using System;
using System.Collections.Generic;
using System.Linq;

namespace Netcached
{
	/// <summary>
	/// Maintains a pool of <see cref="SocketWrapper"/> objects and handles dequeuing and queueing of the objects. Because each worker thread needs it's own socket instance this class allows for those to be reused.
	/// </summary>
	internal class SocketPool : IDisposable
	{
		#region Declarations
		private object socketLock;
		private Queue<SocketWrapper> socketQueue;
		/// <summary>
		/// Every socket ever created is tracked here, whether it is idle or checked out. Dispose
		/// walks this list, not the queue.
		/// </summary>
		private List<SocketWrapper> socketList;		// In case we need to kill all sockets

		private string serverAddress;
		private int port;
		private int sendReceiveTimeout;
		private bool disposed;

		public int MaxSockets { get; set; }
		public int UsedBy { get; set; }
		#endregion

		/// <summary>
		/// Creates a new instance of the <see cref="SocketPool"/>
		/// </summary>
		/// <param name="serverAddress">IP Address or hostname of the server to connect to.</param>
		/// <param name="port">The port to connect to.</param>
		/// <param name="sendReceiveTimeout">The time in milliseconds to wait for timeout on send/receive data operations.</param>
		/// <param name="maxSockets">Maximum number of sockets kept in the pool for reuse.</param>
		public SocketPool(string serverAddress, int port, int sendReceiveTimeout, int maxSockets)
		{
			this.serverAddress = serverAddress;
			this.port = port;
			this.sendReceiveTimeout = sendReceiveTimeout;
			this.MaxSockets = maxSockets;

			socketLock = new object();
			socketQueue = new Queue<SocketWrapper>();
			socketList = new List<SocketWrapper>();
		}

		/// <summary>
		/// Dequeues one SocketWrapper.
		/// </summary>
		/// <returns>SocketWrapper</returns>
		public SocketWrapper GetSocket()
		{
			SocketWrapper socket = null;

			lock (socketLock)
			{
				// Deqeueue socket from queue
				while (socketQueue.Count > 0 && socket == null)
				{
					socket = socketQueue.Dequeue();

					// Make sure it's still alive
					if (socket != null)
					{
						if (!socket.IsAlive)
						{
							RemoveSocketFromPool(socket);
							socket = null;
						}
						else if (socket.IsWorking)
							throw new InvalidOperationException("Can not dequeue a socket which is currently in use.");
					}
				}

				if (socket != null)
					socket.IsWorking = true;
			}	// End dequeue from queue

			// If we didn't get a socket then create one.
			if (socket == null)
				socket = CreateSocket();

			return socket;
		}

		/// <summary>
		/// Creates a socket.
		/// </summary>
		/// <returns>SocketWrapper</returns>
		private SocketWrapper CreateSocket()
		{
			SocketWrapper socket = new SocketWrapper(serverAddress, port, sendReceiveTimeout, this);
			socket.IsWorking = true;
			// List<T>.Add is not thread-safe, so it runs under socketLock.
			lock (socketLock)
			{
				socketList.Add(socket);
			}
			return socket;
		}

		/// <summary>
		/// Returns SocketWrapper to the pool for reuse.
		/// </summary>
		/// <param name="socket">SocketWrapper to return.</param>
		public void ReturnSocketToPool(SocketWrapper socket)
		{
			if (socket != null)
			{
				// A dead socket is discarded. A live one is also discarded once MaxSockets idle
				// sockets are already queued, so a MaxSockets of zero or less, including the
				// config default of -1, means nothing is ever pooled. The queue is touched under
				// socketLock, and IsWorking is not cleared here.
				lock (socketLock)
				{
					if (socketQueue.Count < this.MaxSockets && socket.IsAlive)
					{
						socketQueue.Enqueue(socket);
						return;
					}
				}

				this.RemoveSocketFromPool(socket);
			}
		}

		/// <summary>
		/// Removes SocketWrapper from list and disposes of it.
		/// </summary>
		/// <param name="socket">SocketWrapper to remove.</param>
		public void RemoveSocketFromPool(SocketWrapper socket)
		{
			lock (socketLock)
			{
				socketList.Remove(socket);
			}
			socket.Dispose();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Dispose of all sockets that were ever created.
					while (this.socketList.Count > 0)
					{
						SocketWrapper sock = socketList[0];
						if (sock != null)
						{
							lock (socketLock)
							{
								sock.Dispose();
							}
						}	// End we're able to get a socket

						this.socketList.RemoveAt(0);
					}
				}	// End deterministic cleanup

				// Dispose runs only once, so later calls do nothing.
				this.disposed = true;
			}
		}
	}
}
