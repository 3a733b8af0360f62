/*
 * Signals error or unrecognised replies from a memcached server, carrying the message.
 */
using System;

namespace Netcached
{
    public class MemcachedException : Exception
    {
        public MemcachedException(string message)
            : base(message) { }
    }
}
